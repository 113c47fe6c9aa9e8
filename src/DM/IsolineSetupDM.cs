/*
 * Holds one settable live isoline, which is null until assigned.
 */
namespace DM
{
  public class IsolineSetupDM : IIsolineSetupDM
  {
    public IIsolineDM LiveIsoline { get; set; }
  }
}
