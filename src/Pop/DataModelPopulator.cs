/*
 * Reads DICOM headers from files. Each file is either recorded in a database BL or merged into the
 * data model and object map. Folder loads run root folders in parallel and each folder's files in
 * chunks. Start runs work on a background task tied to the current cancellation token and chains
 * it into mTasks. CancelPopulate swaps the token source and returns mTasks, so callers can await
 * everything started before. An IAction gets progress state around each load, and events report
 * each finished folder and each finished folder load.
 */
using BLCommon;
using DM;
using Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Usuals.EventTools;

namespace Pop
{
  /// <summary>
  /// Loads DICOM files into the data model and object map, or records them in a given database.
  /// </summary>
  public class DataModelPopulator : IDataModelPopulator
  {
    public DataModelPopulator(IDataModel _data_model, IObjectMap _object_map)
    {
      DataModel = _data_model;
      ObjectMap = _object_map;
    }

    public IDataModel DataModel { get; }
    public IObjectMap ObjectMap { get; }

    public event EventHandler<AddedEventArgs<string>> LoadingFromSingleFolderFinished;
    public event EventHandler<AddedEventArgs<IFilePathCollector>> LoadingFromFoldersFinished;
    public event EventHandler<AddedEventArgs<DataModelPopulator>> InitializationFinished;

    /// <summary>
    /// PopulateFromFolders on a task, then LoadingFromFoldersFinished unless it was cancelled.
    /// </summary>
    public void StartPopulateFromFolders(
      IRootDirectories _directories
    , IAction _action
    , IDatabaseBL _database_bl
    , IGeneratorID _generator_id
    , IFilePathCollector _collector
    , ILoadingInformations _loading_informations
    , int _sources_parallel_max
    , int _file_parallel_divider)
    {
      Start(token =>
      {
        // A cancelled token makes Parallel.ForEach throw OperationCanceledException, which Start
        // swallows. The event on the next line is then skipped, and any other exception is logged
        // instead.
        PopulateFromFolders(_directories, _action, token, _database_bl, _generator_id, _collector, _loading_informations, _sources_parallel_max, _file_parallel_divider);
        LoadingFromFoldersFinished?.Invoke(this, new AddedEventArgs<IFilePathCollector>(_collector));
      });
    }

    /// <summary>
    /// Root folders in parallel (at most _sources_parallel_max), their files in parallel pieces.
    /// </summary>
    public void PopulateFromFolders(
      IRootDirectories _directories
    , IAction _action
    , CancellationToken _token
    , IDatabaseBL _database_bl
    , IGeneratorID _generator_id
    , IFilePathCollector _collector
    , ILoadingInformations _loading_informations
    , int _sources_parallel_max
    , int _file_parallel_divider)
    {
      // ProgressMax is the number of root folders. Directories is enumerated here and again by
      // ForEach.
      SetAction(_action, true, _directories.Directories.Count());
      try
      {
        // The same options serve both loop levels, so the inner loop is also capped at
        // _sources_parallel_max and stops on the same token.
        var options = new ParallelOptions { MaxDegreeOfParallelism = _sources_parallel_max, CancellationToken = _token };
        Parallel.ForEach(_directories.Directories, options, directory =>
        {
          // Chunk makes pieces of _file_parallel_divider files, not that many pieces. For example,
          // 10 files with 4 give pieces of 4, 4 and 2, and a value below 1 makes Chunk throw.
          Parallel.ForEach(directory.Files.Chunk(_file_parallel_divider), options, files =>
          {
            foreach (var file in files)
              PopulateFile(file, _database_bl, _generator_id, _collector);
          });
          // Raised on a worker thread once all of the folder's pieces end, so different folders
          // can raise it concurrently.
          LoadingFromSingleFolderFinished?.Invoke(this, new AddedEventArgs<string>(directory.Path.FullPath()));
        });
        // Reached only when no folder threw, while the finally still resets the action.
        _database_bl?.StopRecorder();
      }
      finally
      {
        SetAction(_action, false);
      }
    }

    /// <summary>
    /// Runs sequentially on the calling thread, with no token and no collector.
    /// </summary>
    public void PopulateFromFiles(IEnumerable<FilePath> _files, IAction _action, IDatabaseBL _database_bl, IGeneratorID _generator_id)
    {
      SetAction(_action, true, _files.Count());
      foreach (var file in _files)
        PopulateFile(file, _database_bl, _generator_id, null);
      _database_bl?.StopRecorder();
      SetAction(_action, false);
    }

    /// <summary>
    /// Reads the elements of the object's source files into its AdditionalData, on a task.
    /// </summary>
    public void StartPopulateAdditionalData(IDataCommon _object, IAction _action)
    {
      Start(token =>
      {
        SetAction(_action, true);
        try
        {
          // A later source overwrites an earlier value of the same tag, and a file that is not
          // DICOM adds nothing.
          var elements = new Dictionary<uint, string>();
          foreach (var source in _object.DataSourceInfoInterface.Sources)
          {
            // Checked between source files. On cancel, AdditionalData keeps its old value, because
            // the assignment comes after the loop.
            token.ThrowIfCancellationRequested();
            foreach (var element in DicomHeaderReader.Read(source.Source) ?? new Dictionary<uint, string>())
              elements[element.Key] = element.Value;
          }
          _object.AdditionalData = elements;
        }
        finally
        {
          SetAction(_action, false);
        }
      });
    }

    /// <summary>
    /// Cancels the running tasks and waits for them to end.
    /// </summary>
    public Task CancelPopulate()
    {
      // The lock orders this against Start. Tasks started before saw the token now cancelled and
      // are in the returned task, while later starts get the new source.
      lock (mLock)
      {
        mCancellation.Cancel();
        mCancellation = new CancellationTokenSource();
        // The wrapper in Start catches every exception, so this task completes without faulting
        // once all earlier work ends.
        return mTasks;
      }
    }

    public Task PausePopulate()
    {
      // Pausing cancels exactly as CancelPopulate does.
      return CancelPopulate();
    }

    private void Start(Action<CancellationToken> _work)
    {
      lock (mLock)
      {
        // The token is read under the lock, so the work belongs to the source that is current at
        // start.
        var token = mCancellation.Token;
        var task = Task.Run(() =>
        {
          try
          {
            _work(token);
          }
          catch (OperationCanceledException) { }
          catch (Exception e) { Logger.Error(e); }
        });
        // mTasks grows one WhenAll level per Start and completes only when all earlier tasks and
        // this one have ended.
        mTasks = Task.WhenAll(mTasks, task);
      }
    }

    /// <summary>
    /// CT, MR and PT join one object per series; a file loaded again keeps its one source.
    /// </summary>
    private void PopulateFile(FilePath _file, IDatabaseBL _database_bl, IGeneratorID _generator_id, IFilePathCollector _collector)
    {
      // Every file reached is collected, even one then skipped as known, unreadable or lacking a
      // UID.
      _collector?.Add(_file);
      // A file the database already holds is not read again.
      if (_database_bl != null && _database_bl.Contains(_file.Root, _file.Relative))
        return;

      var elements = DicomHeaderReader.Read(_file.FullPath());
      if (elements == null)
        return;

      string modality, patient_id, patient_name, uid;
      elements.TryGetValue(DicomHeaderReader.Modality, out modality);
      elements.TryGetValue(DicomHeaderReader.PatientID, out patient_id);
      elements.TryGetValue(DicomHeaderReader.PatientName, out patient_name);
      // The key is the series UID for CT, MR and PT and the SOP instance UID otherwise. For
      // example, a 100-slice CT series maps to one object, while each RTPLAN file gets its own. A
      // missing modality is null and takes the SOP instance UID.
      elements.TryGetValue(ImageModalities.Contains(modality) ? DicomHeaderReader.SeriesInstanceUid : DicomHeaderReader.SopInstanceUid, out uid);
      if (uid == null)
        return;

      // With a database, the file is only recorded, and the data model and object map stay
      // untouched.
      if (_database_bl != null)
      {
        _database_bl.Record(_file.Root, _file.Relative, uid, modality, patient_id, patient_name);
        return;
      }

      var data = DataModel.FindOrAddObject(uid, () =>
      {
        // RTSTRUCT files become StructureSet objects and all others DataCommon, each with an ID
        // from the generator.
        var created = modality == "RTSTRUCT" ? new StructureSet() : new DataCommon();
        created.ID = _generator_id.GenerateNewID();
        created.Uid = uid;
        created.Modality = modality;
        created.PatientID = patient_id;
        created.PatientName = patient_name;
        return created;
      });
      var path = _file.FullPath();
      // Sources are compared by full path, so a file loaded again is not added twice.
      // AddSourceObject and ObjectMap.Add still run.
      if (!data.DataSourceInfoInterface.Sources.Any(source => source.Source == path))
        data.DataSourceInfoInterface.AddSource(new DataSourceInfo(_file.Root, _file.Relative));
      DataModel.AddSourceObject(path, data);
      ObjectMap?.Add(data);
    }

    /// <summary>
    /// Ending passes 0, so ProgressMax resets together with TaskInProgress going false.
    /// </summary>
    private static void SetAction(IAction _action, bool _state, int _progress_max = 0)
    {
      if (_action != null)
      {
        _action.TaskInProgress = _state;
        _action.ProgressMax = _progress_max;
      }
    }

    private static readonly HashSet<string> ImageModalities = new HashSet<string> { "CT", "MR", "PT" };
    private readonly object mLock = new object();
    private CancellationTokenSource mCancellation = new CancellationTokenSource();
    /// <summary>
    /// Starts completed, so the first WhenAll and an early CancelPopulate have a task to use.
    /// </summary>
    private Task mTasks = Task.CompletedTask;
    private ILogger Logger { get; } = LogManager.GetLogger();
  }
}
