/*
 * Builds a RootDirectory whose file list is enumerated only when Files is iterated, subfolders
 * included. Each file keeps the folder's Root and gets a path relative to that Root, so
 * /data/scans/a.dcm under Root /data yields (/data, scans/a.dcm).
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DM
{
  /// <summary>
  /// Enumerates a folder's files lazily, subfolders included.
  /// </summary>
  public class EnumerableConfigurationFactory : IConfigurationFactory
  {
    public RootDirectory CreateRootDirectory(FilePath _directory)
    {
      return new RootDirectory(_directory, GetFiles(_directory));
    }

    protected virtual IEnumerable<FilePath> GetFiles(FilePath _directory)
    {
      return Directory.EnumerateFiles(_directory.FullPath(), "*", SearchOption.AllDirectories)
        .Select(file => new FilePath(_directory.Root, Path.GetRelativePath(_directory.Root, file)));
    }
  }
}
