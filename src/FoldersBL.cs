/*
 * Copies the setup's watched paths once at construction, so later setup changes are not seen. It
 * answers lock queries and marks folders populated by exact path match.
 */
using BLCommon;
using DM;
using System.Linq;

namespace BL
{
  public class FoldersBL : IFoldersBL
  {
    public FoldersBL(ISetupBL _setup_bl, IDatabaseBL _database_bl)
    {
      mFolders = new Folders(_setup_bl.GetFolderPathsToWatch());
      DatabaseBL = _database_bl;
    }

    public IDatabaseBL DatabaseBL { get; set; }

    public IFolders GetFoldersDM()
    {
      return mFolders;
    }

    /// <summary>
    /// An unknown path is unlocked.
    /// </summary>
    public bool IsFolderUnlocked(string _path)
    {
      return !mFolders.Items.Any(folder => folder.Path == _path && folder.Locked);
    }

    public void FolderIsPopulated(string _path)
    {
      // Every entry with that path is marked, and an unknown path changes nothing.
      foreach (var folder in mFolders.Items.Where(folder => folder.Path == _path))
        folder.Populated = true;
    }

    private readonly IFolders mFolders;
  }
}
