/*
 * Makes a new, empty isoline setup or isoline on each call.
 */
namespace DM
{
  public class IsolineSetupDMFactory : IIsolineSetupDMFactory
  {
    public IIsolineSetupDM CreateIsolineSetupDM()
    {
      return new IsolineSetupDM();
    }

    public IIsolineDM CreateIsolineDM()
    {
      return new IsolineDM();
    }
  }
}
