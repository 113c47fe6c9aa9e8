/*
 * Builds and holds the application's business-logic services, and loads patient data from watched
 * folders into a data model, with an optional cached database behind it. The constructor creates
 * the setup, database and query services in a fixed order, because later services take earlier
 * ones as arguments. Each data model or data object gets one DataModelPopulator, kept in a
 * lock-guarded dictionary. RelationMap links each populator to an object-map maintenance
 * scheduler, a file-system watcher and a batch change scheduler. When folder loading finishes, its
 * handler marks initialization finished, runs database maintenance for missing files, then starts
 * the change listener. Stop, pause and release share a counter that drives IsStopping.
 */
using BLCommon;
using DataModelAbstraction;
using DM;
using Log;
using NewBL;
using Pop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Usuals;
using Usuals.EventTools;

namespace BL
{
  public partial class DataFramework : IDataFramework
  {
    /// <summary>
    /// Handed to every new-BL service. Each call builds a fresh adapter: over the database when
    /// DatabaseBL is set, otherwise over the in-memory DataModel. The services therefore pick up a
    /// database swap on their next call.
    /// </summary>
    public Func<IDataModelAbstraction> GetDataModelAbstraction;
    /// <summary>
    /// The order matters. LicenseBL initializes SetupDM before SetupBL is built from it, and the
    /// predefined-folder check needs SetupBL with its folders set. PlanDBL needs DoseDBL, and
    /// StructuresetDBL needs the ROI calculation manager. FoldersBL comes near the end because it
    /// takes DatabaseBL, and InitializeFoldersSetup reads FoldersBL.
    /// </summary>
    public DataFramework(
      ISetup _setup
    , List<string> _predefined_folders_to_watch
    , IIsolineSetupDM _isoline_setup_dm = null)
    {
      Setup = _setup;
      LicenseBL = BLClassFactory.CreateLicenseBL(Setup);
      SetupDM = SetupDMFactory.CreateSetupDM();
      // A caller-supplied isoline setup is used as is. Otherwise a new one is created and given a
      // fresh live isoline.
      if (_isoline_setup_dm != null)
        IsolineSetupDM = _isoline_setup_dm;
      else
      {
        IsolineSetupDM = IsolineSetupDMFactory.CreateIsolineSetupDM();
        IsolineSetupDM.LiveIsoline = IsolineSetupDMFactory.CreateIsolineDM();
      }

      LicenseBL.InitializeSetupDM(SetupDM);

      SetupBL = BLClassFactory.CreateSetupBL(Setup, SetupDMFactory, SetupDM);
      SetupBL.SetPredefinedFoldersToWatch(_predefined_folders_to_watch);

      ImageDBL = BLClassFactory.CreateImageDBL();
      DoseDBL = BLClassFactory.CreateDoseDBL(BLClassFactory);
      PlanDBL = BLClassFactory.CreatePlanDBL(DoseDBL, BLClassFactory);
      PatientDBL = BLClassFactory.CreatePatientDBL();
      ExportDBL = BLClassFactory.CreateExportDBL();
      SeriesDBL = BLClassFactory.CreateSeriesDBL(this);

      var roicalculationmanager = BLRoiClassFactory.CreateRoiCalculationManager(BLRoiClassFactory);
      StructuresetDBL = BLClassFactory.CreateStructureSetDBL(roicalculationmanager);

      var histogram = new Histogram();
      DoseStatiscticsBL = BLDoseStatisticsClassFactory.CreateDoseStatisticsBL(StructuresetDBL, PlanDBL, histogram);

      // A cached database is created only when no predefined folder is watched. In predefined mode
      // DatabaseBL stays null and the abstraction delegate falls back to the in-memory model. When
      // DatabaseBL is assigned here, FoldersBL, PatientBL and the populator map are still empty,
      // so DatabaseBL_Changed has nothing to update yet.
      if (!IsPredefinedFolderToWatch())
      {
        // Kept in CacheSize so that ResetDatabase can recreate the cached database with the same
        // value.
        CacheSize = 10000;
        DatabaseBL = BLClassFactory.CreateDbBLCached(this, CacheSize);
      }

      CreateNewDataModel();

      GetDataModelAbstraction = CreateDataModelAbstractionDelegate();
      if (GetDataModelAbstraction != null)
      {
        // All of these services share one delegate. ExportBL and NodeBL are built from services
        // created earlier in this block, so the creation order here is fixed.
        var newbl_classfactory = new NewBL_ClassFactory();
        PlanQueries = newbl_classfactory.CreatePlanQueries();
        PatientQueries = newbl_classfactory.CreatePatientQueries();
        PlanBL = newbl_classfactory.CreatePlanBL(GetDataModelAbstraction, PlanQueries);
        SeriesQueries = newbl_classfactory.CreateSeriesQueries();
        SeriesBL = newbl_classfactory.CreateSeriesBL(GetDataModelAbstraction, SeriesQueries);
        PatientBL = newbl_classfactory.CreatePatientBL(GetDataModelAbstraction, PlanQueries, SeriesQueries, PatientQueries);
        DoseBL = newbl_classfactory.CreateDoseBL(GetDataModelAbstraction);
        RTImageBL = newbl_classfactory.CreateRTImageBL(GetDataModelAbstraction);
        StructureSetBL = newbl_classfactory.CreateStructureSetBL(GetDataModelAbstraction);

        ObjectQueries = newbl_classfactory.CreateObjectQueries();
        ExportBL = newbl_classfactory.CreateExportBL(GetDataModelAbstraction, PlanBL, SeriesBL, PatientBL, DoseBL, RTImageBL, StructureSetBL, ObjectQueries);
        NodeBL = newbl_classfactory.CreateNodeBL(GetDataModelAbstraction, PatientBL, PatientQueries, SeriesBL);
      }

      // In predefined-folder mode FoldersBL receives a null database, because none was created
      // above.
      FoldersBL = BLClassFactory.CreateFoldersBL(SetupBL, DatabaseBL);
      DatedBL = BLClassFactory.CreateDatedBL();
      InitializeFoldersSetup();
    }

    #region Properties
    public INewBL_Patient PatientBL { get; }
    public INewBL_PatientQueries PatientQueries { get; }
    public INewBL_Plan PlanBL { get; }
    public INewBL_Export ExportBL { get; }
    public INewBL_PlanQueries PlanQueries { get; }
    public INewBL_Series SeriesBL { get; }
    public INewBL_SeriesQueries SeriesQueries { get; }
    public INewBL_StructureSet StructureSetBL { get; }
    public INewBL_RTImage RTImageBL { get; }
    public INewBL_Dose DoseBL { get; }
    public INewBL_Node NodeBL { get; }
    public INewBL_ObjectQueries ObjectQueries { get; }
    public BLCommon.ILoadingInformations LoadingInformations { get; set; } = new Pop.LoadingInformations();
    /// <summary>
    /// Starts true and is set back to true by Release.
    /// </summary>
    public bool InitializeInProgress { get; set; } = true;
    /// <summary>
    /// One concrete BLClassFactory type serves three factory interfaces, each through its own
    /// instance.
    /// </summary>
    public IBLClassFactory BLClassFactory { get; } = new BLClassFactory();
    public IBLRoiClassFactory BLRoiClassFactory { get; } = new BLClassFactory();
    public IDoseStatisticsClassFactory BLDoseStatisticsClassFactory { get; } = new BLClassFactory();
    public ISetupDMFactory SetupDMFactory { get; } = new SetupDMFactory();
    public IIsolineSetupDMFactory IsolineSetupDMFactory { get; } = new IsolineSetupDMFactory();
    public IDataFactory DataFactory { get; } = new DataFactory();
    /// <summary>
    /// Dependents are updated only when the reference actually changes. DatabaseBL_Changed then
    /// pushes the new instance to FoldersBL and to each change agent. No PropertyChanged event is
    /// raised for this property.
    /// </summary>
    public IDatabaseBL DatabaseBL
    {
      get
      {
        return mDatabaseBL;
      }
      private set
      {
        if (value != mDatabaseBL)
        {
          mDatabaseBL = value;
          DatabaseBL_Changed();
        }
      }
    }
    public IDataModel DataModel { get; private set; }
    public ISetupDM SetupDM { get; }
    public IIsolineSetupDM IsolineSetupDM { get; }
    public ISetup Setup { get; }
    public ISetupBL SetupBL { get; }
    public IPlanDBL PlanDBL { get; }
    public IDoseDBL DoseDBL { get; }
    public ISeriesDBL SeriesDBL { get; }
    public IStructuresetDBL StructuresetDBL { get; }
    public IDoseStatisticsBL DoseStatiscticsBL { get; }
    public IImageDBL ImageDBL { get; }
    public IPatientDBL PatientDBL { get; }
    public IExportDBL ExportDBL { get; }
    public IAction UpdateAction { get; set; }
    public IAction AdditionalDataPopulatorAction { get; set; }
    public IAction LoadingAction { get; set; }
    public IAction InitializingAction { get; set; }
    public ILicenseBL LicenseBL { get; }
    public IDatedBL DatedBL { get; }
    /// <summary>
    /// Raises PropertyChanged only on a real change. In this code it is set to true by
    /// DoNotUseDatabase.
    /// </summary>
    public bool UnableToUseDatabase
    {
      get
      {
        return mUnableToUseDatabase;
      }
      private set
      {
        if (value != mUnableToUseDatabase)
        {
          mUnableToUseDatabase = value;
          NotifyPropertyChanged("UnableToUseDatabase");
        }
      }
    }
    /// <summary>
    /// AddDirectoriesToDataModelAsync sets this to false before loading, and the folders-finished
    /// handler sets it to true. Observers see both transitions because the setter notifies on
    /// change.
    /// </summary>
    public bool InitializationFinished
    {
      get
      {
        return mInitializationFinished;
      }
      set
      {
        if (value != mInitializationFinished)
        {
          mInitializationFinished = value;
          NotifyPropertyChanged("InitializationFinished");
        }
      }
    }
    /// <summary>
    /// Unlike the other setters, this one raises no change notification.
    /// </summary>
    public IFoldersBL FoldersBL
    {
      get
      {
        return mFoldersBL;
      }
      private set
      {
        if (mFoldersBL != value)
          mFoldersBL = value;
      }
    }
    /// <summary>
    /// Derived from mIsStoppingCount through UpdateIsStopping. It stays true while any stop, pause
    /// or release is still under way.
    /// </summary>
    public bool IsStopping
    {
      get
      {
        return mIsStopping;
      }
      private set
      {
        if (value != mIsStopping)
        {
          mIsStopping = value;
          NotifyPropertyChanged("IsStopping");
        }
      }
    }
    /// <summary>
    /// True for the whole of ResetDatabase and UseDatabase.
    /// </summary>
    public bool IsResetting
    {
      get
      {
        return mIsResetting;
      }
      private set
      {
        if (value != mIsResetting)
        {
          mIsResetting = value;
          NotifyPropertyChanged("IsResetting");
        }
      }
    }
    #endregion

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raised with null event args, and only in predefined-folder mode.
    /// </summary>
    public event EventHandler<EventArgs> ConfiguredSourceParsingFinished;

    /// <summary>
    /// Wraps an all-patients query, sorted by the rule and narrowed by the filter words, in a
    /// provider that reads through the abstraction delegate.
    /// </summary>
    public PatientsProvider GetPatientProvider(
      IQueryable<string> _filter_words
    , PatientSortRule _sort_rule)
    {
      return new PatientsProvider(new AllPatientsProvider(PatientQueries, _sort_rule, _filter_words), GetDataModelAbstraction);
    }

    /// <summary>
    /// Returns null while there is no DataModel. Otherwise it returns the populator for the current
    /// model, creating one if needed.
    /// </summary>
    public DataModelPopulator GetDataModelPopulator()
    {
      if (DataModel == null)
        return null;
      else
        return GetDataModelPopulator(DataModel);
    }

    /// <summary>
    /// Null whenever GetDataModelPopulator returns null.
    /// </summary>
    public IObjectMap GetObjectMap()
    {
      var datamodelpopulator = GetDataModelPopulator();
      return (datamodelpopulator != null) ? datamodelpopulator.ObjectMap : null;
    }

    /// <summary>
    /// Get-or-create, keyed by the data model reference. The first request creates an object map
    /// seeded with GeneratorID and a populator over that map. It also creates a scheduler that
    /// releases empty references from the map, linked to the populator in RelationMap. Later calls
    /// with the same model return the same populator until it is released.
    /// </summary>
    public DataModelPopulator GetDataModelPopulator(IDataModel _datamodel)
    {
      DataModelPopulator datamodelpopulator;
      lock (mPopulatorsLock)
      {
        if (!mPopulators.TryGetValue(_datamodel, out datamodelpopulator))
        {
          var map = new ObjectMap(GeneratorID);
          datamodelpopulator = new DataModelPopulator(_datamodel, map);
          var scheduler = CreateObjectMapMaintainer(map);
          RelationMap.Add(datamodelpopulator, scheduler);
          mPopulators.Add(_datamodel, datamodelpopulator);
        }
      }

      return datamodelpopulator;
    }

    public void ReleaseDataModelPopulator()
    {
      ReleaseDataModelPopulator(DataModel);
    }

    /// <summary>
    /// Removes the populator under the populators lock. Then, under the watchers lock, it drops the
    /// populator's watcher link, disposes and unhooks its batch scheduler, and stops its map
    /// maintainer. If no populator was registered, only the dictionary removal happens. The next
    /// GetDataModelPopulator call builds a fresh populator, map and schedulers.
    /// </summary>
    public void ReleaseDataModelPopulator(IDataModel _datamodel)
    {
      DataModelPopulator populator = null;
      lock (mPopulatorsLock)
      {
        mPopulators.TryGetValue(_datamodel, out populator);
        mPopulators.Remove(_datamodel);
      }

      lock (mWatchersLock)
      {
        if (populator != null)
        {
          RelationMap.Remove<IFileSystemWatcher>(populator);

          BatchFileSystemChangesScheduler scheduler;
          if (RelationMap.TryGetValue(populator, out scheduler))
          {
            scheduler.Dispose();

            scheduler.Agent.ConfiguredSourceChanged -= Agent_ConfiguredSourceChanged;

            RelationMap.Remove<BatchFileSystemChangesScheduler>(populator);
          }

          ISheduler maintenance = null;
          if (RelationMap.TryGetValue(populator, out maintenance))
          {
            maintenance.Stop();
            RelationMap.Remove<ISheduler>(populator);
          }
        }
      }
    }

    private IGeneratorID GeneratorID
    {
      get
      {
        return mGeneratorID;
      }
      set
      {
        if (mGeneratorID != value)
        {
          mGeneratorID = value;
        }
      }
    }

    /// <summary>
    /// Runs inside the stopping counter and the initializing action. It cancels the current
    /// population, which stops the recorder and releases the populator. It then cancels database
    /// maintenance and awaits it, which also renews its token.
    /// </summary>
    public async Task StopAsync()
    {
      Logger.Info("Cancel population starts");
      var watch = new Stopwatch();
      watch.Start();

      SetInitializingAction(true, 0);
      IncrementIsStopping();
      await CancelCurrentPopulate();
      await CancelDbMaintenance();
      DecrementIsStopping();
      SetInitializingAction(false, 0);

      watch.Stop();
      Logger.Info("Cancel population stops; Elapsed time: ", watch.Elapsed);
    }

    /// <summary>
    /// Unlike StopAsync, this pauses the populator and keeps it registered, and it clears the
    /// record cache instead of stopping the recorder. Database maintenance is still cancelled.
    /// </summary>
    public async Task PauseAsync()
    {
      Logger.Info("Cancel population starts");
      var watch = new Stopwatch();
      watch.Start();

      SetInitializingAction(true, 0);
      IncrementIsStopping();
      await PauseCurrentPopulate();
      var populator = GetDataModelPopulator();
      // Ensures the kept populator has a watcher and batch scheduler registered, creating them if
      // they are missing.
      GetWatcher(populator);
      await CancelDbMaintenance();
      DecrementIsStopping();
      SetInitializingAction(false, 0);

      watch.Stop();
      Logger.Info("Cancel population stops; Elapsed time: ", watch.Elapsed);
    }

    /// <summary>
    /// Holds its own stopping increment around StopAsync's. Trace: Release makes the count 1,
    /// StopAsync 2 then 1, and the final decrement 0, so IsStopping stays true throughout. The
    /// database is disposed on a separately started task that is awaited. DatabaseBL stays assigned
    /// afterwards.
    /// </summary>
    public async Task Release()
    {
      IncrementIsStopping();
      InitializeInProgress = true;
      await StopAsync();

      if (DatabaseBL != null)
      {
        var task = new Task(() => { DatabaseBL.Dispose(); });
        task.Start();
        await task;
      }
      DecrementIsStopping();
    }

    /// <summary>
    /// Creating the watcher also creates the change agent and batch scheduler. The listener is
    /// started only after database maintenance has finished.
    /// </summary>
    public void StartWatcher(DataModelPopulator _populator)
    {
      GetWatcher(_populator);
    }

    public void AddFoldersToWatch(
      IEnumerable<string> _folder_paths
    , IDataModel _data_model)
    {
      // Gets or creates the populator for the given model, then gets or creates its watcher.
      var populator = GetDataModelPopulator(_data_model);
      GetWatcher(populator).AddFoldersToWatch(_folder_paths);
    }

    /// <summary>
    /// Does nothing without a DataModel. If no populator exists yet, one is created here and then
    /// released straight away. After release, the next request builds a new populator with a new
    /// object map.
    /// </summary>
    public async Task CancelCurrentPopulate()
    {
      if (DataModel != null)
      {
        var datamodelpopulator = GetDataModelPopulator();
        if (datamodelpopulator != null)
          await datamodelpopulator.CancelPopulate();

        if (DatabaseBL != null)
          await Task.Run(() =>
          {
            DatabaseBL.StopRecorder();
          });
        ReleaseDataModelPopulator();
      }
    }

    /// <summary>
    /// The populator stays registered, so its object map and watcher survive the pause.
    /// </summary>
    public async Task PauseCurrentPopulate()
    {
      if (DataModel != null)
      {
        var datamodelpopulator = GetDataModelPopulator();
        if (datamodelpopulator != null)
          await datamodelpopulator.PausePopulate();

        if (DatabaseBL != null)
          await Task.Run(() =>
          {
            DatabaseBL.ClearRecordCache();
          });
      }
    }

    /// <summary>
    /// Requires DatabaseBL to be set. It resets and disposes the current database, then installs a
    /// new cached one with the same CacheSize. That assignment fires DatabaseBL_Changed, which
    /// hands the new instance to FoldersBL, the change agents and PatientBL.
    /// </summary>
    public void ResetDatabase()
    {
      IsResetting = true;
      Logger.Info("Reset database starts");
      var timer = new Stopwatch();
      timer.Start();
      SetInitializingAction(true, 0);
      DatabaseBL.ResetDb();
      DatabaseBL.Dispose();
      DatabaseBL = BLClassFactory.CreateDbBLCached(this, CacheSize);
      SetInitializingAction(false, 0);
      timer.Stop();
      Logger.Info("Reset database stops; Elapsed time: ", timer.Elapsed);
      IsResetting = false;
    }

    /// <summary>
    /// Returns at once for an empty sequence. The roots are enumerated into a fresh data
    /// configuration, and only the roots FoldersBL reports as unlocked are watched. Every
    /// enumerated directory is marked as loading, and population then starts with UpdateAction as
    /// its progress action.
    /// </summary>
    public void AddDirectoriesToDataModelAsync(IEnumerable<string> _root_paths)
    {
      if (!_root_paths.Any())
        return;

      var populator = GetDataModelPopulator();
      SetInitializingAction(true);
      var directories = DataFactory.CreateDataConfiguration();
      IConfigurationFactory factory = new EnumerableConfigurationFactory();
      IDirectoryBrowsingBL dirbrowser = new BLCommon.DirectoryBrowsingBL();
      directories.RootDirectories = dirbrowser.EnumerateBrowseDirectory(_root_paths, factory);
      SetInitializingAction(false);

      var foldersToWatch = _root_paths.Where(folder => FoldersBL.IsFolderUnlocked(folder));
      AddFoldersToWatch(foldersToWatch, DataModel);
      StartWatcher(populator);

      // Each directory path stays in mFoldersInLoading until its single-folder finish event
      // removes it. DoNotWatchFolders relies on this set to decide whether a folder counts as
      // populated.
      FoldersPopulationStarted(directories.RootDirectories.DirectoryPaths);
      IFilePathCollector collected_files = new FilePathCollector(directories.RootDirectories.DirectoryPaths);

      // Subscribed before starting so the finish events cannot be missed. The handler sets
      // InitializationFinished back to true and unsubscribes both.
      populator.LoadingFromFoldersFinished += Populator_LoadingFromFoldersFinished;
      populator.LoadingFromSingleFolderFinished += Populator_LoadingFromSingleFolderFinished;
      // Reset before population starts, so the finish handler's later set to true is raised as a
      // change.
      InitializationFinished = false;
      populator.StartPopulateFromFolders(
        directories.RootDirectories
      , UpdateAction
      , DatabaseBL
      , GeneratorID
      , collected_files
      , LoadingInformations
      , Setup.GetSourcesParallelMax()
      , Setup.GetFilesParallelDivider10());
    }

    /// <summary>
    /// Null input is ignored. Each folder is removed from the watcher. Folders no longer in the
    /// loading set are reported to FoldersBL as populated, while folders still loading are left to
    /// their finish event. The watcher is created if the current populator has none.
    /// </summary>
    public void DoNotWatchFolders(IEnumerable<string> _root_paths)
    {
      if (_root_paths == null)
        return;

      var datamodelpopulator = GetDataModelPopulator();
      var watcher = GetWatcher(datamodelpopulator);

      foreach (var folder in _root_paths)
      {
        watcher.RemoveFolderToWatch(folder);
        if (IsFolderPopulated(folder))
          FoldersBL.FolderIsPopulated(folder);
      }
    }

    /// <summary>
    /// Null is ignored. It first awaits the latest release task, so that a pending release of the
    /// same object cannot remove the populator created here; errors from that wait are only logged.
    /// These populators are keyed by the object, share the current DataModel and have no object
    /// map, so no watcher or scheduler is linked to them. A repeat call reuses the same populator.
    /// </summary>
    public async Task PopulateAdditionalData(IDataCommon _object)
    {
      if (_object == null)
        return;

      try
      {
        if (mCancelAdditionalPopulationAndReleaseTask != null)
          await mCancelAdditionalPopulationAndReleaseTask;
      }
      catch (Exception e)
      {
        Logger?.Error(e);
      }

      var populator = default(DataModelPopulator);
      lock (mPopulatorsLock)
      {
        if (!mPopulators.TryGetValue(_object, out populator))
        {
          populator = new DataModelPopulator(DataModel, null);
          mPopulators.Add(_object, populator);
        }
      }

      if (populator != null)
      {
        populator.StartPopulateAdditionalData(_object, AdditionalDataPopulatorAction);
      }
    }

    /// <summary>
    /// Returns a completed task for null. Otherwise it starts a task that removes the object's
    /// populator and waits for its cancellation, then releases reconstruction services for
    /// structure sets. The task is stored so the next PopulateAdditionalData waits for it. Only the
    /// latest such task is kept.
    /// </summary>
    public Task CancelAdditionalPopulationAndRelease(object _object)
    {
      if (_object == null)
        return Task.CompletedTask;

      mCancelAdditionalPopulationAndReleaseTask = new Task(() =>
      {
        var populator = default(DataModelPopulator);
        lock (mPopulatorsLock)
        {
          mPopulators.TryGetValue(_object, out populator);
          mPopulators.Remove(_object);
        }
        if (populator != null)
        {
          // Wait blocks this task's thread, so a cancellation failure faults the returned task
          // with an AggregateException.
          populator.CancelPopulate().Wait();

          if (_object is IStructureSet)
            StructuresetDBL?.ReleaseReconstructionServices(_object as IStructureSet);
        }
      });

      if (mCancelAdditionalPopulationAndReleaseTask.Status == TaskStatus.Canceled)
        return new Task(() => { });

      mCancelAdditionalPopulationAndReleaseTask.Start();

      return mCancelAdditionalPopulationAndReleaseTask;
    }

    /// <summary>
    /// In server or predefined-folder mode it refreshes DataConfiguration from the not-locked
    /// watched folders, watches the unlocked ones and starts the watcher. Next, a non-predefined
    /// server loads its not-locked folders with a path collector for later maintenance. Predefined
    /// mode loads with no collector. A non-predefined client loads nothing.
    /// </summary>
    public void PopulateDataModel()
    {
      var populator = GetDataModelPopulator();

      var initializeInProgress = true;
      if (SetupBL.GetIsServer() || IsPredefinedFolderToWatch())
      {
        var folderstowatch = SetupBL.GetFoldersToWatch();
        UpdateDataConfiguration(DataConfiguration, folderstowatch);
        initializeInProgress = false;
        AddFoldersToWatch(folderstowatch.UnlockedFolderPaths, DataModel);
        StartWatcher(populator);
      }

      if (!IsPredefinedFolderToWatch())
      {
        if (SetupBL.GetIsServer())
        {
          IFilePathCollector collected_files = new FilePathCollector(SetupBL.GetFoldersToWatch()?.NotLockedFolderPaths);
          StartPopulateFromFolders(populator, collected_files);
        }
        else
          initializeInProgress = false;
      }
      else
        StartPopulateFromFolders(populator, null);

      SetInitializingAction(initializeInProgress);
    }

    /// <summary>
    /// Requires DatabaseBL. It connects the existing instance to the directory, passes whether this
    /// instance runs as a server, and returns the connection result.
    /// </summary>
    public bool UseDatabase(
      string _database_directory)
    {
      IsResetting = true;
      Logger.Info("Establishing of database connection starts");
      var timer = new Stopwatch();
      timer.Start();
      SetInitializingAction(true);
      var connected = DatabaseBL.ConnectToDb(_database_directory, SetupBL.GetIsServer());
      SetInitializingAction(false);
      timer.Stop();
      Logger.Info("Establishing of database connection stops; Elapsed time: ", timer.Elapsed);
      IsResetting = false;

      return connected;
    }

    public void InitializeFoldersSetup()
    {
      // Copies the current folder model from FoldersBL into SetupDM.
      SetupDM.FoldersToWatch = FoldersBL.GetFoldersDM();
    }

    /// <summary>
    /// Clearing DatabaseBL fires DatabaseBL_Changed, which sets FoldersBL and each change agent to
    /// null. The abstraction delegate then falls back to the in-memory adapter.
    /// DoNotUseDatabaseClient does the same without setting UnableToUseDatabase.
    /// </summary>
    public void DoNotUseDatabase()
    {
      DoNotUseDatabaseClient();
      UnableToUseDatabase = true;
    }

    public void DoNotUseDatabaseClient()
    {
      DatabaseBL = null;
      SetInitializingAction(false);
    }

    public string GetFullDatabasePath()
    {
      if (DatabaseBL != null)
        return DatabaseBL.GetFullDbPath();
      else
        return null;
    }

    public IDatabaseBL GetDB()
    {
      return DatabaseBL;
    }

    public Func<long> GenerateNewID { get; private set; }

    private IDataConfiguration DataConfiguration { get; set; }

    /// <summary>
    /// The returned scheduler runs the map's ReleaseEmptyReferences. It is stored per populator in
    /// RelationMap and stopped when that populator is released.
    /// </summary>
    private ISheduler CreateObjectMapMaintainer(IObjectMap _object_map)
    {
      return new TaskSheduler(_object_map.ReleaseEmptyReferences, 10000);
    }

    /// <summary>
    /// Walks the populators under the populators lock. Populators created for single objects have
    /// no batch scheduler, so they are skipped. PatientBL is notified last, after FoldersBL and the
    /// agents hold the new database.
    /// </summary>
    private void DatabaseBL_Changed()
    {
      if (FoldersBL != null)
        FoldersBL.DatabaseBL = DatabaseBL;

      lock (mPopulatorsLock)
      {
        foreach (var keyvalue in mPopulators)
        {
          BatchFileSystemChangesScheduler scheduler = null;
          if (RelationMap.TryGetValue(keyvalue.Value, out scheduler))
            scheduler.Agent.DatabaseBL = DatabaseBL;
        }
      }

      PatientBL?.DataModelChanged();
    }

    /// <summary>
    /// Replaces the root directories with an enumeration of the not-locked folder paths only.
    /// </summary>
    private void UpdateDataConfiguration(
      IDataConfiguration _configuration
    , IFolders _folders)
    {
      IConfigurationFactory factory = new EnumerableConfigurationFactory();
      IDirectoryBrowsingBL dirbrowser = new BLCommon.DirectoryBrowsingBL();
      _configuration.RootDirectories = dirbrowser.EnumerateBrowseDirectory(_folders.NotLockedFolderPaths, factory);
    }

    /// <summary>
    /// Get-or-create under the watchers lock. On first use it builds a changes object shared by a
    /// Windows file-system watcher and a batch scheduler, which hands batches to a change agent
    /// with the current database, generator and parallelism settings. The agent captures DatabaseBL
    /// now; later swaps reach it through DatabaseBL_Changed. The scheduler and watcher are linked
    /// to the populator by type. The agent's event is unhooked in ReleaseDataModelPopulator.
    /// </summary>
    private IFileSystemWatcher GetWatcher(DataModelPopulator _populator)
    {
      IFileSystemWatcher watcher = null;
      lock (mWatchersLock)
      {
        if (!RelationMap.TryGetValue(_populator, out watcher))
        {
          IFileSystemChanges changes = new FileSystemChanges();
          watcher = new WindowsFileSystemWatcher(changes);

          var agent = new FileSystemChangeAgent(
                _populator
              , GetDataModelAbstraction
              , ObjectQueries
              , UpdateAction
              , DatabaseBL
              , GeneratorID
              , LoadingInformations
              , Setup.GetSourcesParallelMax()
              , Setup.GetFilesParallelDivider10());
          var scheduler = new BatchFileSystemChangesScheduler(agent, changes, Setup.FolderRefreshTimeout);

          agent.ConfiguredSourceChanged += Agent_ConfiguredSourceChanged;

          RelationMap.Add(_populator, scheduler);
          RelationMap.Add(_populator, watcher);
        }
      }
      return watcher;
    }

    /// <summary>
    /// Only has an effect in predefined-folder mode.
    /// </summary>
    private void Agent_ConfiguredSourceChanged(object sender, EventArgs e)
    {
      if (IsPredefinedFolderToWatch())
        NotifyConfiguredSourceParsingFinished();
    }

    /// <summary>
    /// A one-shot handler that unsubscribes itself first, then, on a server, starts loading from
    /// the not-locked watched folders. Senders that are not a DataModelPopulator are ignored.
    /// </summary>
    private void StartLoadingFromFolders(object sender, AddedEventArgs<DataModelPopulator> e)
    {
      var populator = sender as DataModelPopulator;
      if (populator != null)
      {
        populator.InitializationFinished -= StartLoadingFromFolders;

        if (SetupBL.GetIsServer())
        {
          IFilePathCollector collected_files = new FilePathCollector(SetupBL.GetFoldersToWatch()?.NotLockedFolderPaths);
          StartPopulateFromFolders(populator, collected_files);
        }
      }
    }

    /// <summary>
    /// Requires DataConfiguration with root directories. It uses LoadingAction for progress,
    /// whereas AddDirectoriesToDataModelAsync uses UpdateAction. The dispatched wrapper is stored
    /// in a single field, so the finish handler can only remove the most recent one.
    /// </summary>
    private void StartPopulateFromFolders(
      DataModelPopulator _populator
    , IFilePathCollector   _files_collector)
    {
      _populator.LoadingFromFoldersFinished += Populator_LoadingFromFoldersFinished;
      // The single-folder handler is wrapped by Dispatched, so it runs through that dispatching
      // wrapper, which is kept for the finish handler to remove.
      mDispatchedSingleFolderFinished = new EventHandler<AddedEventArgs<string>>(Populator_LoadingFromSingleFolderFinished).Dispatched();
      _populator.LoadingFromSingleFolderFinished += mDispatchedSingleFolderFinished;

      FoldersPopulationStarted(DataConfiguration.RootDirectories.DirectoryPaths);
      _populator.StartPopulateFromFolders(
        DataConfiguration.RootDirectories
      , LoadingAction
      , DatabaseBL
      , GeneratorID
      , _files_collector
      , LoadingInformations
      , Setup.GetSourcesParallelMax()
      , Setup.GetFilesParallelDivider10());
    }

    /// <summary>
    /// Marks initialization finished and detaches both the plain and the dispatched single-folder
    /// handlers; removing a handler that is not attached has no effect. Unless maintenance is being
    /// cancelled, it runs RemoveNotExistingObjects with the collected paths on a new task. A
    /// continuation starts the populator's change listener once that task ends. While cancellation
    /// is pending, neither maintenance nor the listener is started.
    /// </summary>
    private void Populator_LoadingFromFoldersFinished(object sender, AddedEventArgs<IFilePathCollector> e)
    {
      var populator = sender as DataModelPopulator;
      if (populator != null)
      {
        InitializationFinished = true;
        var collected_paths = e.ObjectAdded;
        populator.LoadingFromFoldersFinished -= Populator_LoadingFromFoldersFinished;
        populator.LoadingFromSingleFolderFinished -= Populator_LoadingFromSingleFolderFinished;
        populator.LoadingFromSingleFolderFinished -= mDispatchedSingleFolderFinished;
        if (!RemoveNotExistingObjectsToken.IsCancellationRequested)
        {
          CancellationToken token = RemoveNotExistingObjectsToken.Token;
          RemoveNotExistingObjectsTask = new Task(() => { RemoveNotExistingObjects(collected_paths, token); }, token);
          RemoveNotExistingObjectsTask.ContinueWith(task => 
          {
            BatchFileSystemChangesScheduler scheduler = null;
            if (RelationMap.TryGetValue(populator, out scheduler))
              scheduler.ListenerStart();
          });
          RemoveNotExistingObjectsTask.Start();
        }
      }
    }

    /// <summary>
    /// In predefined mode it only raises ConfiguredSourceParsingFinished. Otherwise it reports a
    /// non-null path to FoldersBL as populated and removes it from the loading set.
    /// </summary>
    private void Populator_LoadingFromSingleFolderFinished(object sender, AddedEventArgs<string> e)
    {
      if (IsPredefinedFolderToWatch())
      {
        NotifyConfiguredSourceParsingFinished();
        return;
      }

      var path = e.ObjectAdded;
      if (path == null)
        return;

      FoldersBL.FolderIsPopulated(path);
      PopulationFinished(path);
    }

    /// <summary>
    /// Does nothing without an InitializingAction. The progress maximum is reset to 0 unless the
    /// caller gives one.
    /// </summary>
    private void SetInitializingAction(bool _state, int _progress_max = 0)
    {
      if (InitializingAction != null)
      {
        InitializingAction.TaskInProgress = _state;
        InitializingAction.ProgressMax = _progress_max;
      }
    }

    /// <summary>
    /// Returns early in predefined-folder mode, so the closing log line is skipped there. The token
    /// is checked once here and is also passed with the collected paths to
    /// DatabaseBL.ProcessNotExistingFiles, which is skipped when there is no database.
    /// </summary>
    private void RemoveNotExistingObjects(IFilePathCollector _collected_files, CancellationToken _token)
    {
      Logger.Info("Database maintenance starts");
      var timer = new Stopwatch();
      timer.Start();

      if (IsPredefinedFolderToWatch())
        return;

      if (!_token.IsCancellationRequested)
        DatabaseBL?.ProcessNotExistingFiles(_collected_files, _token);

      timer.Stop();
      Logger.Info("Database maintenance stops; Elapsed time: ", timer.Elapsed);
    }

    private Task RemoveNotExistingObjectsTask { get; set; }

    private async Task CancelDbMaintenance()
    {
      // Cancels first so a maintenance task that has not yet started never runs its body.
      // Exceptions from awaiting it are logged, not rethrown. The token is renewed after the
      // wait, so later loading passes run maintenance and start the listener again.
      RemoveNotExistingObjectsToken.Cancel();
      try
      {
        if (RemoveNotExistingObjectsTask != null)
          await RemoveNotExistingObjectsTask;
      }
      catch (Exception e) { LogManager.GetLogger().Info(e); }
      finally
      {
        RemoveNotExistingObjectsTask?.Dispose();
        RemoveNotExistingObjectsToken = new CancellationTokenSource();
      }
    }

    #region Private member
    /// <summary>
    /// Callers in this class pass the property name explicitly rather than relying on the
    /// caller-name default.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyConfiguredSourceParsingFinished()
    {
      ConfiguredSourceParsingFinished?.Invoke(this, null);
    }

    /// <summary>
    /// The bool value is never read; only whether the key is present matters.
    /// </summary>
    private void PopulationStarted(string _folder_path)
    {
      mFoldersInLoading[_folder_path] = true;
    }

    private void FoldersPopulationStarted(IEnumerable<string> _folders_paths)
    {
      foreach (var path in _folders_paths)
        PopulationStarted(path);
    }

    private void PopulationFinished(string _folder_path)
    {
      mFoldersInLoading.TryRemove(_folder_path, out _);
    }

    /// <summary>
    /// A folder counts as populated whenever it is absent from the set, including a folder that
    /// never started loading.
    /// </summary>
    private bool IsFolderPopulated(string _folder_path)
    {
      return !mFoldersInLoading.ContainsKey(_folder_path);
    }

    private bool IsPredefinedFolderToWatch()
    {
      return SetupBL.IsPredefinedFolderToWatch();
    }

    /// <summary>
    /// The lambda reads DatabaseBL and DataModel at each call, not at creation.
    /// </summary>
    private Func<IDataModelAbstraction> CreateDataModelAbstractionDelegate()
    {
      return new Func<IDataModelAbstraction>(() =>
      {
        if (DatabaseBL == null)
          return new DataModelAbstraction_DM_Adapter(DataModel, SetupDM);
        else
          return new DataModelAbstraction_DB_Adapter(DatabaseBL);
      });
    }

    /// <summary>
    /// The counter lets stop, pause and release overlap, and IsStopping stays true until every
    /// increment is matched. The lock makes each count change and its IsStopping update one step,
    /// so updates from two threads cannot be published out of order.
    /// </summary>
    private void IncrementIsStopping()
    {
      lock (mIsStoppingLock)
      {
        Interlocked.Increment(ref mIsStoppingCount);
        UpdateIsStopping();
      }
    }

    private void DecrementIsStopping()
    {
      lock (mIsStoppingLock)
      {
        Interlocked.Decrement(ref mIsStoppingCount);
        UpdateIsStopping();
      }
    }

    private void UpdateIsStopping()
    {
      if (mIsStoppingCount > 0)
        IsStopping = true;
      else
        IsStopping = false;
    }
    #endregion

    #region Private fields
    private IDatabaseBL mDatabaseBL;
    private ConcurrentDictionary<string, bool> mFoldersInLoading = new ConcurrentDictionary<string, bool>();
    /// <summary>
    /// Keys are either data models or single data objects, which all share one lock.
    /// </summary>
    private Dictionary<object, DataModelPopulator> mPopulators = new Dictionary<object, DataModelPopulator>();
    private IFoldersBL mFoldersBL;
    private bool mUnableToUseDatabase;
    private bool mInitializationFinished;
    private object mPopulatorsLock = new object();
    private IGeneratorID mGeneratorID;
    private object mWatchersLock = new object();
    private bool mIsStopping;
    private bool mIsResetting;
    private Task mCancelAdditionalPopulationAndReleaseTask;
    private EventHandler<AddedEventArgs<string>> mDispatchedSingleFolderFinished;
    /// <summary>
    /// Links each populator to its watcher, batch scheduler and map maintainer, which are looked up
    /// by the value's type.
    /// </summary>
    private ObjectRelationMap RelationMap { get; } = new ObjectRelationMap();
    private int mIsStoppingCount;
    private object mIsStoppingLock = new object();
    /// <summary>
    /// Replaced with a fresh source after each cancellation, so later loading passes can start
    /// maintenance again.
    /// </summary>
    private CancellationTokenSource RemoveNotExistingObjectsToken = new CancellationTokenSource();
    private ILogger Logger { get; } = LogManager.GetLogger();
    /// <summary>
    /// Stays 0 in predefined-folder mode, because the constructor sets it only when it creates the
    /// cached database.
    /// </summary>
    private int CacheSize { get; } 
    #endregion
  }
}
