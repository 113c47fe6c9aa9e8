/*
 * Turns file system events under watched folders into FileSystemChange entries added to an
 * IFileSystemChanges. Each folder path gets at most one watcher, kept in a dictionary guarded by a
 * lock. Removing a path disposes its watcher.
 */
using DM;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BL
{
  /// <summary>
  /// One System.IO.FileSystemWatcher per folder, subfolders included.
  /// </summary>
  public class WindowsFileSystemWatcher : IFileSystemWatcher
  {
    public WindowsFileSystemWatcher(IFileSystemChanges _changes)
    {
      mChanges = _changes;
    }

    public void AddFoldersToWatch(IEnumerable<string> _folder_paths)
    {
      lock (mWatchers)
        foreach (var folder in _folder_paths.Where(folder => !mWatchers.ContainsKey(folder)))
        {
          // A folder that does not exist makes this throw, while folders earlier in the call stay
          // watched.
          var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
          watcher.Created += Handler(FileSystemChange.ChangeType.Created, folder);
          watcher.Changed += Handler(FileSystemChange.ChangeType.Modified, folder);
          watcher.Deleted += Handler(FileSystemChange.ChangeType.Deleted, folder);
          // e.Name is relative to the watched folder, so the folder becomes the root. A rename
          // carries both the new and the old path.
          watcher.Renamed += (sender, e) => mChanges.Add(new FileSystemChange(FileSystemChange.ChangeType.Renamed, new FilePath(folder, e.Name), new FilePath(folder, e.OldName)));
          watcher.EnableRaisingEvents = true;
          mWatchers.Add(folder, watcher);
        }
    }

    public void RemoveFolderToWatch(string _folder_path)
    {
      FileSystemWatcher watcher;
      lock (mWatchers)
        if (mWatchers.Remove(_folder_path, out watcher))
          watcher.Dispose();
    }

    private FileSystemEventHandler Handler(FileSystemChange.ChangeType _change, string _folder)
    {
      // Each handler captures its own change type and folder.
      return (sender, e) => mChanges.Add(new FileSystemChange(_change, new FilePath(_folder, e.Name)));
    }

    private readonly IFileSystemChanges mChanges;
    private readonly Dictionary<string, FileSystemWatcher> mWatchers = new Dictionary<string, FileSystemWatcher>();
  }
}
