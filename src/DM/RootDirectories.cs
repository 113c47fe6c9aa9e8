/*
 * Copies the directories into a list at once, while each directory's file list stays as given.
 * DirectoryPaths joins each directory's Root and Relative.
 */
using System.Collections.Generic;
using System.Linq;

namespace DM
{
  public class RootDirectories : IRootDirectories
  {
    public RootDirectories(IEnumerable<RootDirectory> _directories)
    {
      Directories = _directories.ToList();
    }

    public IEnumerable<string> DirectoryPaths
    {
      get
      {
        return Directories.Select(directory => directory.Path.FullPath());
      }
    }
    public IEnumerable<RootDirectory> Directories { get; }
  }
}
