/*
 * Queues changes from any thread; TakeAll copies and empties the queue under one lock, so each
 * change is returned by exactly one TakeAll, in arrival order.
 */
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  public class FileSystemChanges : IFileSystemChanges
  {
    public void Add(FileSystemChange _change)
    {
      lock (mChanges)
        mChanges.Add(_change);
    }

    public ICollection<FileSystemChange> TakeAll()
    {
      lock (mChanges)
      {
        var changes = mChanges.ToList();
        mChanges.Clear();
        return changes;
      }
    }

    private readonly List<FileSystemChange> mChanges = new List<FileSystemChange>();
  }
}
