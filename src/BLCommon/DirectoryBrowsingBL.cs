using DM;
using System.Collections.Generic;
using System.Linq;

namespace BLCommon
{
  public class DirectoryBrowsingBL : IDirectoryBrowsingBL
  {
    /// <summary>
    /// One root directory per root folder.
    /// </summary>
    public IRootDirectories EnumerateBrowseDirectory(IEnumerable<string> _roots, IConfigurationFactory _factory)
    {
      return new RootDirectories(_roots.Select(root => _factory.CreateRootDirectory(new FilePath(root, ""))));
    }

    /// <summary>
    /// The one folder as root directory; its files keep the watched root as Root.
    /// </summary>
    public IRootDirectories BrowseDirectory(FilePath _directory, IConfigurationFactory _factory)
    {
      return new RootDirectories(new[] { _factory.CreateRootDirectory(_directory) });
    }
  }
}
