/*
 * Checks how file system changes reach a loaded data model, both through the framework's folder
 * watcher and through a FileSystemChangeAgent fed a batch by hand. Watcher results are polled with
 * Catalogue.Until and looked up with Catalogue.ObjectAt. The watcher is followed through create,
 * overwrite, delete, file and folder rename, then DoNotWatchFolders. The batch test checks the
 * order of changes and the progress maxima, and the last test checks that watching resumes after
 * StopAsync.
 */
using BLCommon;
using DM;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BL.Tests
{
  public class WatchTests
  {
    [Fact]
    public async Task Watched_changes_reach_the_catalogue_until_the_folder_is_not_watched()
    {
      var dir = Catalogue.Write();
      var other = Catalogue.NewFolder();
      var framework = new DataFramework(new Setup { FolderRefreshTimeout = 50 }, new List<string>());
      framework.DoNotUseDatabase();
      var initialized = Catalogue.Initialized(framework);
      framework.AddDirectoriesToDataModelAsync(new[] { dir, other });
      await initialized;
      string In(string _relative) => Path.Combine(dir, _relative);

      // Written beside the watched folders, outside both, then moved in, so the watcher sees one
      // complete file appear.
      var outside = Path.Combine(other, "..", Path.GetRandomFileName());
      Catalogue.WriteDicom(outside, "3.1", "RTDOSE", "P1", "Zed^Ann");
      File.Move(outside, In("dose.dcm"));
      // Written as "3.1 " with its pad; the object is expected to report "3.1".
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, In("dose.dcm"))?.Uid == "3.1");

      // Overwriting in place gives the same path a new UID.
      Catalogue.WriteDicom(In("plan.dcm"), "1.9", "RTPLAN", "P1", "Zed^Ann");
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, In("plan.dcm"))?.Uid == "1.9");

      File.Delete(In("rs.dcm"));
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, In("rs.dcm")) == null);

      // A rename keeps the UID and leaves nothing at the old path.
      File.Move(In("dose.dcm"), In("dose2.dcm"));
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, In("dose2.dcm"))?.Uid == "3.1");
      Assert.Null(Catalogue.ObjectAt(framework, In("dose.dcm")));

      Directory.Move(In("sub"), In("sub2"));
      // The CT object's Uid is the series UID 2.1, and it keeps both slices after the folder
      // moves.
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, Path.Combine(dir, "sub2", "ct2.dcm"))?.Uid == "2.1");
      Assert.Equal(2, Catalogue.ObjectAt(framework, Path.Combine(dir, "sub2", "ct1.dcm")).DataSourceInfoInterface.Sources.Count);

      framework.DoNotWatchFolders(new[] { dir });
      Catalogue.WriteDicom(In("unwatched.dcm"), "4.1", "RTDOSE", "P1", "Zed^Ann");
      Catalogue.WriteDicom(Path.Combine(other, "watched.dcm"), "4.2", "RTDOSE", "P1", "Zed^Ann");
      // Waiting on the still-watched folder gives the watcher time; by then the unwatched file
      // must still be absent.
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, Path.Combine(other, "watched.dcm")) != null);
      Assert.Null(Catalogue.ObjectAt(framework, In("unwatched.dcm")));
      await framework.Release();
    }

    [Fact]
    public async Task ProcessChanges_applies_a_batch_in_its_order()
    {
      var (framework, dir) = await Catalogue.LoadAsync();
      var action = new RecordingAction();
      // Agent with a RecordingAction, so the progress maximum of each read is kept.
      var agent = new FileSystemChangeAgent(framework.GetDataModelPopulator(), framework.GetDataModelAbstraction, framework.ObjectQueries
        , action, framework.GetDB(), new GeneratorID(), framework.LoadingInformations, 2, 10);
      FilePath In(string _relative) => new FilePath(dir, _relative);
      var ct = Catalogue.ObjectAt(framework, Path.Combine(dir, "sub", "ct1.dcm"));
      // Only sub really moves on disk; plan and rs are renamed in the batch alone.
      Directory.Move(Path.Combine(dir, "sub"), Path.Combine(dir, "sub2"));

      agent.ProcessChanges(new List<FileSystemChange>
      {
        new FileSystemChange(FileSystemChange.ChangeType.Renamed, In("plan2.dcm"), In("plan.dcm")),
        new FileSystemChange(FileSystemChange.ChangeType.Renamed, In("sub2"), In("sub")),
        new FileSystemChange(FileSystemChange.ChangeType.Modified, In(Path.Combine("sub2", "ct1.dcm"))),
        new FileSystemChange(FileSystemChange.ChangeType.Modified, In(Path.Combine("sub2", "ct1.dcm"))),
        new FileSystemChange(FileSystemChange.ChangeType.Renamed, In("rs2.dcm"), In("rs.dcm")),
        new FileSystemChange(FileSystemChange.ChangeType.Modified, In("sub2")),
        new FileSystemChange(FileSystemChange.ChangeType.Modified, In(Path.Combine("sub2", "ct2.dcm"))),
        new FileSystemChange(FileSystemChange.ChangeType.Deleted, In("rs2.dcm")),
      });

      Assert.Equal("RTPLAN", Catalogue.ObjectAt(framework, In("plan2.dcm").FullPath()).Modality);
      Assert.Null(Catalogue.ObjectAt(framework, In("plan.dcm").FullPath()));
      // The CT object keeps its identity, and its sources now point into sub2.
      Assert.Equal(new[] { "ct1.dcm", "ct2.dcm" }.Select(file => Path.Combine(dir, "sub2", file)),
        ct.DataSourceInfoInterface.Sources.Select(source => source.Source).OrderBy(source => source));
      // One file read for ct1 reported twice, then the folder sub2 alone, ct2 being inside it.
      Assert.Equal(new[] { 1, 0, 1, 0 }, action.Maxima);
      // The structure set was renamed, then deleted, leaving plan2 and the CT object.
      Assert.Equal(2, framework.DataModel.GetObjectsWithSources().Count);
      await framework.Release();
    }

    [Fact]
    public async Task A_load_after_StopAsync_watches_again()
    {
      var (framework, dir) = await Catalogue.LoadAsync();
      // Stop ends watching; the new load must start it again.
      await framework.StopAsync();

      var initialized = Catalogue.Initialized(framework);
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await initialized;
      Catalogue.AssertLoaded(framework.DataModel, dir);
      Catalogue.WriteDicom(Path.Combine(dir, "dose.dcm"), "3.1", "RTDOSE", "P1", "Zed^Ann");
      await Catalogue.Until(() => Catalogue.ObjectAt(framework, Path.Combine(dir, "dose.dcm")) != null);
      await framework.Release();
    }
  }
}
