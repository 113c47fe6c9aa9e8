/*
 * Makes a new SetupDM with no folders and unlicensed.
 */
namespace DM
{
  public class SetupDMFactory : ISetupDMFactory
  {
    public ISetupDM CreateSetupDM()
    {
      return new SetupDM();
    }
  }
}
