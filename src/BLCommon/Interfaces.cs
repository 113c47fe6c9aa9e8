/*
 * Declares the contracts between the BL services, the setup the caller supplies and the catalogue
 * database, along with the factory interfaces that build the services. Many service interfaces are
 * empty and serve only as types passed between factories and constructors. IDatabaseBL is the
 * widest: it connects a file, records and buffers source files, and prunes, renames or deletes
 * their records.
 */
using BL;
using DM;
using Pop;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BLCommon
{
  public interface IDataFramework { }

  public interface ILoadingInformations { }

  /// <summary>
  /// Shows the progress of a task to the library's caller, who hands it in.
  /// </summary>
  public interface IAction
  {
    bool TaskInProgress { get; set; }
    int ProgressMax { get; set; }
  }

  public interface IGeneratorID
  {
    long GenerateNewID();
  }

  public interface ISetup
  {
    bool IsServer { get; }
    List<string> FoldersToWatch { get; }
    int FolderRefreshTimeout { get; }
    /// <summary>
    /// Setup returns SourcesParallelMax here, the processor count by default.
    /// </summary>
    int GetSourcesParallelMax();
    /// <summary>
    /// Setup returns its FilesParallelDivider here, 10 by default.
    /// </summary>
    int GetFilesParallelDivider10();
  }

  public interface ISetupBL
  {
    void SetPredefinedFoldersToWatch(List<string> _folders);
    bool IsPredefinedFolderToWatch();
    bool GetIsServer();
    IFolders GetFoldersToWatch();
    IEnumerable<string> GetFolderPathsToWatch();
  }

  public interface ILicenseBL
  {
    void InitializeSetupDM(ISetupDM _setup_dm);
  }

  public interface IFoldersBL
  {
    IDatabaseBL DatabaseBL { set; }
    IFolders GetFoldersDM();
    bool IsFolderUnlocked(string _path);
    void FolderIsPopulated(string _path);
  }

  public interface IDatabaseBL : IDisposable
  {
    /// <summary>
    /// DatabaseBL closes any open database before opening the new one, so a second call switches
    /// files.
    /// </summary>
    bool ConnectToDb(string _directory, bool _is_server);
    string GetFullDbPath();
    bool Contains(string _root, string _relative);
    /// <summary>
    /// Writes may be deferred until the buffer fills or StopRecorder runs.
    /// </summary>
    void Record(string _root, string _relative, string _uid, string _modality, string _patient_id, string _patient_name);
    void StopRecorder();
    /// <summary>
    /// Drops the buffered records without writing them.
    /// </summary>
    void ClearRecordCache();
    void ResetDb();
    /// <summary>
    /// Records whose root the collector does not list are left alone; on cancellation, deletions
    /// already made stay.
    /// </summary>
    void ProcessNotExistingFiles(IFilePathCollector _collector, CancellationToken _token);
    /// <summary>
    /// Keeps root, Uid and patient fields; only the relative path changes.
    /// </summary>
    void UpdateRelativePath(string _root, string _old_relative, string _new_relative);
    void DeleteSourceObject(string _root, string _relative);
    /// <summary>
    /// Only records already written are returned, not buffered ones.
    /// </summary>
    IList<SourceRecord> GetRecords();
  }

  public interface IDirectoryBrowsingBL
  {
    IRootDirectories EnumerateBrowseDirectory(IEnumerable<string> _roots, IConfigurationFactory _factory);
    IRootDirectories BrowseDirectory(FilePath _directory, IConfigurationFactory _factory);
  }

  public interface IBLClassFactory
  {
    ILicenseBL CreateLicenseBL(ISetup _setup);
    ISetupBL CreateSetupBL(ISetup _setup, ISetupDMFactory _setup_dm_factory, ISetupDM _setup_dm);
    IImageDBL CreateImageDBL();
    IDoseDBL CreateDoseDBL(IBLClassFactory _class_factory);
    IPlanDBL CreatePlanDBL(IDoseDBL _dose_dbl, IBLClassFactory _class_factory);
    IPatientDBL CreatePatientDBL();
    IExportDBL CreateExportDBL();
    ISeriesDBL CreateSeriesDBL(IDataFramework _data_framework);
    IStructuresetDBL CreateStructureSetDBL(IRoiCalculationManager _roi_calculation_manager);
    /// <summary>
    /// The cache size sets how many Record calls are buffered before one bulk write.
    /// </summary>
    IDatabaseBL CreateDbBLCached(IDataFramework _data_framework, int _cache_size);
    IFoldersBL CreateFoldersBL(ISetupBL _setup_bl, IDatabaseBL _database_bl);
    IDatedBL CreateDatedBL();
  }

  public interface IBLRoiClassFactory
  {
    IRoiCalculationManager CreateRoiCalculationManager(IBLRoiClassFactory _class_factory);
  }

  public interface IDoseStatisticsClassFactory
  {
    IDoseStatisticsBL CreateDoseStatisticsBL(IStructuresetDBL _structureset_dbl, IPlanDBL _plan_dbl, Histogram _histogram);
  }

  public interface IStructuresetDBL
  {
    void ReleaseReconstructionServices(IStructureSet _structure_set);
  }

  public interface IImageDBL { }

  public interface IDoseDBL { }

  public interface IPlanDBL { }

  public interface IPatientDBL { }

  public interface IExportDBL { }

  public interface ISeriesDBL { }

  public interface IDoseStatisticsBL { }

  public interface IDatedBL { }

  public interface IRoiCalculationManager { }
}
