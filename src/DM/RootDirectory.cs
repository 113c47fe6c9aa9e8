using System.Collections.Generic;

namespace DM
{
  /// <summary>
  /// A folder to load and its files, each under the folder's Root.
  /// </summary>
  public class RootDirectory
  {
    public RootDirectory(FilePath _path, IEnumerable<FilePath> _files)
    {
      Path = _path;
      Files = _files;
    }

    public FilePath Path { get; }
    public IEnumerable<FilePath> Files { get; }
  }
}
