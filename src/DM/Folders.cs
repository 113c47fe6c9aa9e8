/*
 * Wraps each given path in an unlocked, unpopulated Folder. Both path properties return a fresh
 * list of the paths whose Folder is unlocked when called.
 */
using System.Collections.Generic;
using System.Linq;

namespace DM
{
  public class Folders : IFolders
  {
    public Folders(IEnumerable<string> _paths)
    {
      Items = _paths.Select(path => new Folder { Path = path }).ToList();
    }

    public IList<Folder> Items { get; }
    public IEnumerable<string> UnlockedFolderPaths
    {
      get
      {
        return Items.Where(folder => !folder.Locked).Select(folder => folder.Path).ToList();
      }
    }
    public IEnumerable<string> NotLockedFolderPaths
    {
      get
      {
        return UnlockedFolderPaths;
      }
    }
  }
}
