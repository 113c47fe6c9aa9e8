/*
 * Holds the folders to watch and the licensed flag, unset until assigned.
 */
namespace DM
{
  public class SetupDM : ISetupDM
  {
    public IFolders FoldersToWatch { get; set; }
    public bool IsLicensed { get; set; }
  }
}
