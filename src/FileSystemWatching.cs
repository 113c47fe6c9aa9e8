/*
 * Declares folder watching's contracts: a watcher is told which folders to watch, a store holds
 * the changes reported until they are taken, and an agent processes a collection of taken changes.
 */
using System;
using System.Collections.Generic;

namespace BL
{
  /// <summary>
  /// The changes a watcher reports until they are taken; thread-safe.
  /// </summary>
  public interface IFileSystemChanges
  {
    void Add(FileSystemChange _change);
    /// <summary>
    /// Hands back the held changes as one collection, the type that ProcessChanges accepts.
    /// </summary>
    ICollection<FileSystemChange> TakeAll();
  }

  public interface IFileSystemWatcher
  {
    void AddFoldersToWatch(IEnumerable<string> _folder_paths);
    void RemoveFolderToWatch(string _folder_path);
  }

  public interface IFileSystemChangeAgent
  {
    event EventHandler ConfiguredSourceChanged;
    BLCommon.IDatabaseBL DatabaseBL { set; }
    void ProcessChanges(ICollection<FileSystemChange> changes);
  }
}
