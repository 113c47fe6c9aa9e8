using System;
using System.Collections.Generic;

namespace DM
{
  public interface IDataSourceInfo
  {
    string RootSource { get; }
    string RelativeSource { get; set; }
    string Source { get; }
    bool SourceAvailable { get; set; }
  }

  public interface IDataSources
  {
    /// <summary>
    /// A copy, so callers may remove sources while they loop over it.
    /// </summary>
    IList<IDataSourceInfo> Sources { get; }
    void AddSource(IDataSourceInfo _source);
    void RemoveSource(IDataSourceInfo _source);
  }

  public interface IDataCommon
  {
    long ID { get; }
    string Uid { get; }
    string Modality { get; }
    string PatientID { get; }
    string PatientName { get; }
    IDataSources DataSourceInfoInterface { get; }
    /// <summary>
    /// The elements read from the object's source files, by tag.
    /// </summary>
    IDictionary<uint, string> AdditionalData { get; set; }
  }

  public interface IStructureSet : IDataCommon { }

  public class StructureSet : DataCommon, IStructureSet { }

  /// <summary>
  /// The catalogue's objects by the full paths of their sources; thread-safe.
  /// </summary>
  public interface IDataModel
  {
    void AddSourceObject(string _path, IDataCommon _object);
    /// <summary>
    /// Null when no object has that source.
    /// </summary>
    IList<IDataCommon> GetSourceObjects(string _path);
    /// <summary>
    /// Null when no object has a source under that location.
    /// </summary>
    IList<IDataCommon> GetSourceObjectsUnderLocation(string _location);
    void RemoveSourcePath(string _path);
    IDataCommon FindOrAddObject(string _uid, Func<IDataCommon> _create);
    IList<IDataCommon> GetObjectsWithSources();
  }

  public interface ISetupDM
  {
    IFolders FoldersToWatch { get; set; }
    bool IsLicensed { get; set; }
  }

  public interface ISetupDMFactory
  {
    ISetupDM CreateSetupDM();
  }

  public interface IIsolineDM { }

  public class IsolineDM : IIsolineDM { }

  public interface IIsolineSetupDM
  {
    IIsolineDM LiveIsoline { get; set; }
  }

  public interface IIsolineSetupDMFactory
  {
    IIsolineSetupDM CreateIsolineSetupDM();
    IIsolineDM CreateIsolineDM();
  }

  public interface IFolders
  {
    IList<Folder> Items { get; }
    IEnumerable<string> UnlockedFolderPaths { get; }
    IEnumerable<string> NotLockedFolderPaths { get; }
  }

  public interface IDataFactory
  {
    IDataModel CreateDataModel();
    IDataConfiguration CreateDataConfiguration();
  }

  public interface IDataConfiguration
  {
    IRootDirectories RootDirectories { get; set; }
  }

  public interface IRootDirectories
  {
    /// <summary>
    /// The folders' full paths as given.
    /// </summary>
    IEnumerable<string> DirectoryPaths { get; }
    IEnumerable<RootDirectory> Directories { get; }
  }

  public interface IConfigurationFactory
  {
    RootDirectory CreateRootDirectory(FilePath _directory);
  }
}
