/*
 * Checks how DataFramework starts and stops loading: predefined folders and their locks,
 * PopulateDataModel on those folders, AddDirectoriesToDataModelAsync for a client without
 * database, the object map, and the stopping flag around PauseAsync, StopAsync and Release. Loads
 * are awaited through Catalogue.Initialized or a RecordingAction's Done. InlineContext makes work
 * posted to the current synchronization context run at once.
 */
using BLCommon;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BL.Tests
{
  public class LoadTests
  {
    [Fact]
    public void Constructs_with_the_predefined_folders_unlocked_unless_locked()
    {
      var framework = new DataFramework(new Setup(), new List<string> { "/data/a", "/data/b" });

      var folders = framework.SetupDM.FoldersToWatch;
      Assert.Equal(new[] { "/data/a", "/data/b" }, folders.UnlockedFolderPaths);
      // Locking an item drops it from UnlockedFolderPaths at once, without other calls.
      folders.Items[1].Locked = true;
      Assert.Equal(new[] { "/data/a" }, folders.UnlockedFolderPaths);
    }

    [Fact]
    public async Task PopulateDataModel_loads_the_predefined_folders()
    {
      var dir = Catalogue.Write();
      var framework = new DataFramework(new Setup(), new List<string> { dir });
      var parsed = 0;
      // Counted with Interlocked, as the handler need not run on the test thread.
      framework.ConfiguredSourceParsingFinished += (sender, e) => Interlocked.Increment(ref parsed);
      var initialized = Catalogue.Initialized(framework);
      // Restored after each call, so the inline context surrounds only PopulateDataModel.
      var previous = SynchronizationContext.Current;

      // Under a synchronization context, a second load reports its one folder once.
      SynchronizationContext.SetSynchronizationContext(new InlineContext());
      framework.PopulateDataModel();
      SynchronizationContext.SetSynchronizationContext(previous);
      await initialized;
      Catalogue.AssertLoaded(framework.DataModel, dir);
      // No UseDatabase call was made, so there is no database.
      Assert.Null(framework.GetDB());
      var action = new RecordingAction();
      // The second load reports through this action; Done completes when it sets TaskInProgress to
      // false.
      framework.LoadingAction = action;
      SynchronizationContext.SetSynchronizationContext(new InlineContext());
      framework.PopulateDataModel();
      SynchronizationContext.SetSynchronizationContext(previous);
      await action.Done.Task.WaitAsync(Catalogue.Timeout);
      // One parsing-finished event per load: two loads, two events.
      Assert.Equal(2, parsed);
      await framework.Release();
    }

    [Fact]
    public async Task AddDirectoriesToDataModelAsync_loads_a_client_without_database()
    {
      var dir = Catalogue.Write();
      // The collection initializer adds dir to the Setup's own FoldersToWatch list.
      var framework = new DataFramework(new Setup { FoldersToWatch = { dir } }, new List<string>());
      framework.DoNotUseDatabase();
      var action = new RecordingAction();
      framework.InitializingAction = action;

      // An empty list starts nothing: the action records no state.
      framework.AddDirectoriesToDataModelAsync(new string[0]);
      Assert.Empty(action.States);

      var initialized = Catalogue.Initialized(framework);
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await initialized;
      Catalogue.AssertLoaded(framework.DataModel, dir);
      // The watched folder item for dir is marked populated.
      Assert.True(framework.SetupDM.FoldersToWatch.Items[0].Populated);
      await framework.Release();
    }

    [Fact]
    public async Task GetObjectMap_finds_each_loaded_object_by_its_ID()
    {
      var (framework, dir) = await Catalogue.LoadAsync();

      var map = framework.GetObjectMap();
      foreach (var data in framework.DataModel.GetObjectsWithSources())
        Assert.Same(data, map.Get(data.ID));
      await framework.Release();
    }

    [Fact]
    public async Task StopAsync_PauseAsync_and_Release_end_a_running_load()
    {
      var dir = Catalogue.Write();
      var framework = new DataFramework(new Setup(), new List<string>());
      framework.DoNotUseDatabase();
      var stopping = new List<bool>();
      framework.PropertyChanged += (sender, e) =>
      {
        if (e.PropertyName == "IsStopping")
          stopping.Add(framework.IsStopping);
      };

      // Loads are started without waiting, so each stop call meets a running load.
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await framework.PauseAsync();
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await framework.StopAsync();
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await framework.Release();

      Assert.False(framework.IsStopping);
      // Each of PauseAsync, StopAsync and Release raises IsStopping true and then false, giving
      // three pairs.
      Assert.Equal(new[] { true, false, true, false, true, false }, stopping);
    }
  }

  /// <summary>
  /// Runs what is posted at once, on the posting thread.
  /// </summary>
  internal class InlineContext : SynchronizationContext
  {
    public override void Post(SendOrPostCallback _callback, object _state)
    {
      // Runs the callback synchronously on the posting thread instead of queuing it.
      _callback(_state);
    }
  }
}
