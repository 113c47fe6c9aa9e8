/*
 * Answers which folders to watch and whether this is a server, from the ISetup and ISetupDM given
 * at construction. A predefined list set later takes the place of ISetup's folders when it has at
 * least one entry.
 */
using BLCommon;
using DM;
using System.Collections.Generic;

namespace BL
{
  public class SetupBL : ISetupBL
  {
    public SetupBL(ISetup _setup, ISetupDMFactory _setup_dm_factory, ISetupDM _setup_dm)
    {
      mSetup = _setup;
      mSetupDMFactory = _setup_dm_factory;
      mSetupDM = _setup_dm;
    }

    public void SetPredefinedFoldersToWatch(List<string> _folders)
    {
      // The list is kept by reference, so later changes by the caller affect the answers.
      mPredefinedFoldersToWatch = _folders;
    }

    public bool IsPredefinedFolderToWatch()
    {
      // A null count compares as false, so both no list and an empty list give false.
      return mPredefinedFoldersToWatch?.Count > 0;
    }

    public bool GetIsServer()
    {
      return mSetup.IsServer;
    }

    public IFolders GetFoldersToWatch()
    {
      return mSetupDM.FoldersToWatch;
    }

    /// <summary>
    /// The predefined folders when there are any, else the Setup's folders.
    /// </summary>
    public IEnumerable<string> GetFolderPathsToWatch()
    {
      return IsPredefinedFolderToWatch() ? mPredefinedFoldersToWatch : mSetup.FoldersToWatch;
    }

    private readonly ISetup mSetup;
    private readonly ISetupDMFactory mSetupDMFactory;
    private readonly ISetupDM mSetupDM;
    private List<string> mPredefinedFoldersToWatch;
  }
}
