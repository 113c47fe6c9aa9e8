/*
 * Checks the database side of DataFramework: connecting to a folder, how a server records files
 * from its watched folders, and how that record follows renames, deletions and files gone while no
 * framework ran. It also checks how the database is emptied or given up. Servers are built with
 * Catalogue.PopulateServerAsync, which waits for initialization, and each test releases its
 * frameworks at the end.
 */
using BLCommon;
using DM;
using NewBL;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BL.Tests
{
  public class DatabaseTests
  {
    [Fact]
    public async Task UseDatabase_connects_to_a_folder_and_refuses_a_file()
    {
      // The db folder does not yet exist; UseDatabase creates it and a database file inside.
      var db_dir = Path.Combine(Catalogue.NewFolder(), "db");
      var framework = new DataFramework(new Setup(), new List<string>());

      Assert.True(framework.UseDatabase(db_dir));
      Assert.Equal(db_dir, Path.GetDirectoryName(framework.GetFullDatabasePath()));
      Assert.True(File.Exists(framework.GetFullDatabasePath()));

      // An existing file where a folder is expected is refused, and no path is set.
      var file = Path.Combine(db_dir, "file");
      File.WriteAllText(file, "");
      var other = new DataFramework(new Setup(), new List<string>());
      Assert.False(other.UseDatabase(file));
      Assert.Null(other.GetFullDatabasePath());
      await other.Release();
      await framework.Release();
    }

    [Fact]
    public async Task A_server_records_the_files_and_lists_them_from_the_database()
    {
      var dir = Catalogue.Write();
      var db_dir = Catalogue.NewFolder();
      var setup = new Setup { IsServer = true, FoldersToWatch = new List<string> { dir } };

      var first = await Catalogue.PopulateServerAsync(setup, db_dir);
      // Four records: plan, structure set and both CT slices; notes.txt is not recorded.
      Assert.Equal(4, first.GetDB().GetRecords().Count);
      // A server records files but keeps no objects with sources in its data model.
      Assert.Empty(first.DataModel.GetObjectsWithSources());
      await first.Release();

      // Deleted while no framework runs, so only the next populate can notice it.
      File.Delete(Path.Combine(dir, "rs.dcm"));
      var second = new DataFramework(setup, new List<string>());
      Assert.True(second.UseDatabase(db_dir));
      // Read from the database before any populate: P1 still has the plan and the deleted
      // structure set, P2 one CT object with both slices.
      var patients = second.GetPatientProvider(new string[0].AsQueryable(), PatientSortRule.ID).GetPatients();
      Assert.Equal(new[] { "P1", "P2" }, patients.Select(patient => patient.ID));
      Assert.Equal(2, patients[0].Objects.Count);
      Assert.Equal(2, Assert.Single(patients[1].Objects).DataSourceInfoInterface.Sources.Count);

      var initialized = Catalogue.Initialized(second);
      second.PopulateDataModel();
      await initialized;
      // The stale record is dropped after initialization finishes, so it is polled for.
      await Catalogue.Until(() => second.GetDB().GetRecords().Count == 3);
      Assert.DoesNotContain("rs.dcm", second.GetDB().GetRecords().Select(record => record.Relative));
      await second.Release();
    }

    [Fact]
    public async Task Renames_and_deletions_reach_the_database()
    {
      var dir = Catalogue.Write();
      var setup = new Setup { IsServer = true, FoldersToWatch = new List<string> { dir } };
      var framework = await Catalogue.PopulateServerAsync(setup, Catalogue.NewFolder());
      // Agent over the server's own populator and database, with no progress action.
      var agent = new FileSystemChangeAgent(framework.GetDataModelPopulator(), framework.GetDataModelAbstraction, framework.ObjectQueries
        , null, framework.GetDB(), new GeneratorID(), framework.LoadingInformations, 2, 10);

      // Nothing moves on disk; a rename takes the new path first and the old one second, and
      // records hold paths relative to the watched folder.
      agent.ProcessChanges(new List<FileSystemChange>
      {
        new FileSystemChange(FileSystemChange.ChangeType.Renamed, new FilePath(dir, "sub2"), new FilePath(dir, "sub")),
        new FileSystemChange(FileSystemChange.ChangeType.Deleted, new FilePath(dir, "plan.dcm")),
      });

      Assert.Equal(new[] { "rs.dcm", Path.Combine("sub2", "ct1.dcm"), Path.Combine("sub2", "ct2.dcm") },
        framework.GetDB().GetRecords().Select(record => record.Relative).OrderBy(relative => relative));
      await framework.Release();
    }

    [Fact]
    public async Task ResetDatabase_empties_it_and_DoNotUseDatabase_turns_to_memory()
    {
      var dir = Catalogue.Write();
      var db_dir = Catalogue.NewFolder();
      var setup = new Setup { IsServer = true, FoldersToWatch = new List<string> { dir } };
      var framework = await Catalogue.PopulateServerAsync(setup, db_dir);

      framework.ResetDatabase();
      // Reconnecting to the same folder after the reset finds no records.
      Assert.True(framework.UseDatabase(db_dir));
      Assert.Empty(framework.GetDB().GetRecords());

      await framework.Release();
      // Release disconnects the database.
      Assert.Null(framework.GetFullDatabasePath());
      framework.DoNotUseDatabase();
      // Without a database the framework reports itself unable to use one, has no DB, and its
      // provider lists no patients.
      Assert.True(framework.UnableToUseDatabase);
      Assert.Null(framework.GetDB());
      Assert.Empty(framework.GetPatientProvider(new string[0].AsQueryable(), PatientSortRule.ID).GetPatients());
    }
  }
}
