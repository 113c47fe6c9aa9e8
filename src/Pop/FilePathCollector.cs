/*
 * A thread-safe set of full file paths reached during a load, together with the root folders it
 * was created for. A ConcurrentDictionary whose bool value is ignored serves as the set.
 */
using DM;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Pop
{
  public class FilePathCollector : IFilePathCollector
  {
    /// <summary>
    /// Null roots: no roots.
    /// </summary>
    public FilePathCollector(IEnumerable<string> _roots)
    {
      // Copied to a list, so later changes to the caller's sequence do not show.
      Roots = _roots?.ToList() ?? new List<string>();
    }

    public IEnumerable<string> Roots { get; }

    public void Add(FilePath _path)
    {
      // Adding a path twice is harmless and keeps one entry.
      mPaths[_path.FullPath()] = true;
    }

    public bool Contains(FilePath _path)
    {
      return mPaths.ContainsKey(_path.FullPath());
    }

    private readonly ConcurrentDictionary<string, bool> mPaths = new ConcurrentDictionary<string, bool>();
  }
}
