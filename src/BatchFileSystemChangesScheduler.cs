/*
 * Drains a shared IFileSystemChanges queue through a TaskSheduler built with the timeout, and
 * hands each non-empty batch to the agent. Agent exceptions are logged rather than rethrown, so
 * later batches still run. ListenerStart creates the sheduler at most once under a lock, and
 * Dispose stops it under the same lock. Because the field keeps its value, a ListenerStart after
 * Dispose creates no new sheduler.
 */
using Log;
using System;
using Usuals;

namespace BL
{
  /// <summary>
  /// From ListenerStart on, hands the pending changes to the agent every timeout, one batch at a time.
  /// </summary>
  public class BatchFileSystemChangesScheduler : IDisposable
  {
    public BatchFileSystemChangesScheduler(IFileSystemChangeAgent _agent, IFileSystemChanges _changes, int _timeout)
    {
      Agent = _agent;
      mChanges = _changes;
      mTimeout = _timeout;
    }

    public IFileSystemChangeAgent Agent { get; }

    public void ListenerStart()
    {
      lock (mLock)
        if (mSheduler == null)
          mSheduler = new TaskSheduler(ProcessPendingChanges, mTimeout);
    }

    public void Dispose()
    {
      lock (mLock)
        mSheduler?.Stop();
    }

    private void ProcessPendingChanges()
    {
      var changes = mChanges.TakeAll();
      if (changes.Count == 0)
        return;

      try
      {
        Agent.ProcessChanges(changes);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    private readonly IFileSystemChanges mChanges;
    private readonly int mTimeout;
    private readonly object mLock = new object();
    private ISheduler mSheduler;
    private ILogger Logger { get; } = LogManager.GetLogger();
  }
}
