/*
 * Declares the population contracts. A populator fills the data model it exposes, either from root
 * directories (with a token, a collector, loading informations, a sources maximum and a files
 * divider) or from single files. An object map keeps weak references to objects by ID, and a
 * collector records the files a load found.
 */
using BLCommon;
using DM;
using System.Collections.Generic;
using System.Threading;

namespace Pop
{
  public interface IDataModelPopulator
  {
    IDataModel DataModel { get; }
    void PopulateFromFolders(
      IRootDirectories _directories
    , IAction _action
    , CancellationToken _token
    , IDatabaseBL _database_bl
    , IGeneratorID _generator_id
    , IFilePathCollector _collector
    , ILoadingInformations _loading_informations
    , int _sources_parallel_max
    , int _file_parallel_divider);
    /// <summary>
    /// Takes no cancellation token, collector or parallel limits, unlike the folder load above.
    /// </summary>
    void PopulateFromFiles(IEnumerable<FilePath> _files, IAction _action, IDatabaseBL _database_bl, IGeneratorID _generator_id);
  }

  /// <summary>
  /// Weak references to the populated objects by ID.
  /// </summary>
  public interface IObjectMap
  {
    void Add(IDataCommon _object);
    IDataCommon Get(long _id);
    void ReleaseEmptyReferences();
  }

  /// <summary>
  /// The files a load found under its roots; thread-safe.
  /// </summary>
  public interface IFilePathCollector
  {
    IEnumerable<string> Roots { get; }
    void Add(FilePath _path);
    bool Contains(FilePath _path);
  }

  public class LoadingInformations : ILoadingInformations { }
}
