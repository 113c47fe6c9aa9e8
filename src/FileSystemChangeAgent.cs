/*
 * Keeps loaded source objects in step with a batch of file-system changes, either in the in-memory
 * data model or, when a database layer is set, in the database. ProcessChanges walks the changes
 * in order and collects created and modified paths into a pending list. That list is reparsed
 * before any delete or rename is applied, and once more at the end, so the relative order of
 * changes is kept. Reparsing first drops the old sources of each path, then repopulates folders
 * and files through the populator. ConfiguredSourceChanged is raised once per batch.
 */
using DataModelAbstraction;
using DM;
using NewBL;
using Pop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

namespace BL
{
    public class FileSystemChangeAgent : IFileSystemChangeAgent
    {
        public event EventHandler ConfiguredSourceChanged;

        /// <summary>
        /// Factory for a data-model scope; each database query calls it and disposes the result in
        /// a using block before any update runs.
        /// </summary>
        private Func<IDataModelAbstraction> GetDataModelAbstraction = null;

        public FileSystemChangeAgent(
              IDataModelPopulator _populator
            , Func <IDataModelAbstraction> _get_data_model
            , INewBL_ObjectQueries _object_queries
            , BLCommon.IAction _update_action
            , BLCommon.IDatabaseBL _databaseBL
            , BLCommon.IGeneratorID _generator_id
            , BLCommon.ILoadingInformations _loading_informations
            , int _sources_paralel_max
            , int _file_paralel_divider)
        {
            GetDataModelAbstraction = _get_data_model;
            ObjectQueries = _object_queries;
            Populator = _populator;
            UpdateAction = _update_action;
            DatabaseBL = _databaseBL;
            GeneratorID = _generator_id;
            LoadingInformations = _loading_informations;
            SourcesParalelMax = _sources_paralel_max;
            FileParalelDivider = _file_paralel_divider;
        }

        /// <summary>
        /// Its value picks the mode on every call: null means the in-memory data model is edited,
        /// otherwise the database is. The public setter can switch modes between batches.
        /// </summary>
        public BLCommon.IDatabaseBL DatabaseBL { private get; set; }
        public IDataModelPopulator Populator { get; }
        public BLCommon.IAction UpdateAction { get; }

        /// <summary>
        /// The event fires even when the collection is empty or no change applied.
        /// </summary>
        public void ProcessChanges(ICollection<FileSystemChange> changes)
        {
            var reparse_paths = new List<FilePath>();

            foreach (var _change in changes)
            {
                if (_change.Change == FileSystemChange.ChangeType.Created || _change.Change == FileSystemChange.ChangeType.Modified)
                {
                    // A path created or modified and then removed before processing is skipped,
                    // since there is nothing to parse.
                    if (!File.Exists(_change.Path.FullPath()) && !Directory.Exists(_change.Path.FullPath()))
                    {
                        continue;
                    }

                    if (_change.Change == FileSystemChange.ChangeType.Created)
                    {
                        var attributes = System.IO.File.GetAttributes(_change.Path.FullPath());
                        // New directories are skipped; only files count as created. A modified
                        // directory still reaches the reparse list.
                        if (attributes.HasFlag(FileAttributes.Directory))
                        {
                            continue;
                        }
                    }

                    // Duplicates are skipped, so several events for one path reparse it once per
                    // batch.
                    if (!reparse_paths.Contains(_change.Path))
                    {
                        reparse_paths.Add(_change.Path);
                    }
                    
                    continue;
                }

                // Pending creates and modifies are flushed before a delete or rename, so a later
                // rename does not act on sources that have not been parsed yet.
                ReparseAndClear(reparse_paths);

                switch (_change.Change)
                {
                    case FileSystemChange.ChangeType.Deleted:
                        Deleted(_change.Path);
                        break;
                    case FileSystemChange.ChangeType.Renamed:
                        Renamed(_change.Path, _change.PreviousPath);
                        break;
                }
            }

            if (reparse_paths.Count > 0)
            {
                ReparseAndClear(reparse_paths);
            }

            NotyfiConfiguredSourceChanged();
        }

        private void Renamed(FilePath _path, FilePath _previousPath)
        {
            if(DatabaseBL == null)
            {
                RenamedDM(_path, _previousPath);
            }else
            {
                RenamedDB(_path, _previousPath);
            }
        }

        private void RenamedDM(FilePath _path, FilePath _previousPath)
        {
            var ps = _previousPath;
            var pt = _path;
            var updateUnderLocation = false;

            var dataModel = Populator.DataModel;
            if(dataModel == null)
            {
                return;
            }

            // Tries an exact source match first. If nothing is found, the renamed path is treated
            // as a folder and looked up with a trailing separator.
            var objects = dataModel.GetSourceObjects(ps.FullPath());
            if(objects == null)
            {
                var prel = ps.Relative;
                var currel = pt.Relative;
                // The separator makes the prefix match whole folder names, so renaming "a" does
                // not touch sources under "ab".
                ps.Relative += System.IO.Path.DirectorySeparatorChar;
                pt.Relative += System.IO.Path.DirectorySeparatorChar;
                objects = Populator.DataModel.GetSourceObjectsUnderLocation(ps.FullPath());
                if (objects == null)
                {
                    DatabaseBL?.UpdateRelativePath(ps.Root, prel, currel);
                    return;
                }
                updateUnderLocation = true;
            }
            else
            {
                // The old key is dropped here and the same objects are added under the new full
                // path below.
                dataModel.RemoveSourcePath(ps.FullPath());
            }

            var updated = new List<string>();
            var newSources = new List<string>();

            foreach(var obj in objects)
            {
                // Cleared per object, so each object registers only its own rewritten sources.
                newSources.Clear();
                var data = obj as IDataCommon;
                if(data == null)
                {
                    continue;
                }

                foreach(var info in data.DataSourceInfoInterface.Sources)
                {
                    if (updateUnderLocation)
                    {
                        if (info.Source.Contains(ps.FullPath())
                            && info.Source.IndexOf(ps.FullPath()) == 0)
                        {
                            var src = updated.Where(pth => pth == info.Source).FirstOrDefault();
                            if(src == null)
                            dataModel.RemoveSourcePath(info.Source);
                            // Swaps the folder prefix. For example, old relative "a\", new "b\"
                            // and source under root ending "a\x.txt" give relative "b\x.txt".
                            info.RelativeSource = pt.Relative + info.Source.Remove(0, ps.FullPath().Length);
                            if (src == null)
                                newSources.Add(info.Source);
                        }
                    }
                    else
                    {
                        if (info.RootSource == ps.Root && info.RelativeSource == ps.Relative)
                        {
                            info.RelativeSource = pt.Relative;
                        }
                    }
                }

                if (updateUnderLocation)
                {
                    foreach(var _new in newSources)
                    {
                        dataModel.AddSourceObject(_new, data);
                    }
                }
                else
                {
                    dataModel.AddSourceObject(pt.FullPath(), data);
                }
            }
        }

        /// <summary>
        /// Renames all paths in database, that contains _previousPath.Relative.
        /// </summary>
        private void RenamedDB(FilePath _path, FilePath _previousPath)
        {
            var ps = _previousPath;
            var pt = _path;

            IList<Tuple<string, string>> changed = new List<Tuple<string, string>>();
            using (var data = GetDataModelAbstraction()) {
                // ToList materializes the paths before the scope is disposed, so the updates below
                // run with no open query.
                foreach (var path in ObjectQueries.GetAllRelativePathsContainingSubPath(ps.Root, ps.Relative, data).ToList()) {
                    // The first ps.Relative.Length characters are replaced. For example, old
                    // "docs", new "papers" and stored "docs\a.txt" give "papers\a.txt".
                    var newpath = pt.Relative + path.Remove(0, ps.Relative.Length);
                    changed.Add(new Tuple<string, string>(path, newpath));
                }
            }

            foreach(var change in changed)
            {
                // Updates run only after the read scope has closed.
                DatabaseBL?.UpdateRelativePath(ps.Root, change.Item1, change.Item2);
            }
        }

        private void Deleted(FilePath _path)
        {
            RemoveSources(_path);
        }

        private void Reparse(IEnumerable<FilePath> _paths)
        {
            var files = new ConcurrentBag<FilePath>();
            var directories = new ConcurrentBag<FilePath>();

            foreach(var _path in _paths)
            {
                var pth = _path.FullPath();

                // Old sources are removed before the existence check. A path that no longer exists
                // is only cleared and not repopulated.
                RemoveSources(_path);

                if (Directory.Exists(pth))
                {
                    directories.Add(_path);
                }else if (File.Exists(pth))
                {
                    files.Add(_path);
                }
            }

            if (!directories.IsEmpty)
            {
                var configuration_factory = new DM.ConfigurationFactory();
                var bl = new BLCommon.DirectoryBrowsingBL();
                foreach (var dir in directories)
                {
                    var directories_interface = bl.BrowseDirectory(dir, configuration_factory);
                    // Runs without cancellation. The configured parallelism limits are passed
                    // straight through.
                    Populator.PopulateFromFolders(
                        directories_interface,
                        UpdateAction,
                        CancellationToken.None,
                        DatabaseBL,
                        GeneratorID,
                        null,
                        LoadingInformations,
                        SourcesParalelMax,
                        FileParalelDivider);
                }
            }

            // Files that lie inside a reparsed folder are dropped, because populating the folder
            // already covers them.
            var filesl = files.ToList();
            foreach (var dir in directories)
            {
                foreach (var f in files)
                {
                    // The separator stops "ab\x.txt" from counting as inside "a". For example, a
                    // reparsed folder "a" drops file "a\b.txt".
                    if (f.Relative.StartsWith(dir.Relative + System.IO.Path.DirectorySeparatorChar))
                    {
                        // Removal happens on a list copy while the bag is enumerated, so the loop
                        // is not iterating the collection it changes.
                        filesl.Remove(f);
                    }
                }
            }

            files = new ConcurrentBag<FilePath>(filesl);
            if (!files.IsEmpty)
            {
                this.Populator.PopulateFromFiles(files, this.UpdateAction, DatabaseBL, GeneratorID);
            }
        }

        private INewBL_ObjectQueries ObjectQueries { get; }

        private void RemoveSources(FilePath _path)
        {
            if (DatabaseBL == null)
            {
                RemoveSourcesDM(_path.FullPath());
            }else
            {
                RemoveSourcesDB(_path);
            }
        }

        private void RemoveSourcesDB(FilePath _path)
        {
            var paths = new List<string>();
            // Every relative path under the given root that the query returns for this path is
            // collected, so deleting a folder deletes the objects of all files below it.
            using (var data = GetDataModelAbstraction()) {
                paths = ObjectQueries.GetAllRelativePathsContainingSubPath(_path.Root, _path.Relative, data).ToList();
            }
            foreach(var path in paths)
            {
                DatabaseBL?.DeleteSourceObject(_path.Root, path);
            }
        }

        private void RemoveSourcesDM(string _path)
        {
            var objDir = false;
            var pth = _path;
            var objects = Populator.DataModel.GetSourceObjects(pth);

            // A missing exact match falls back to a folder lookup. The appended separator then
            // limits the prefix test below to entries inside that folder.
            if (objects == null)
            {
                pth += System.IO.Path.DirectorySeparatorChar;
                objects = Populator.DataModel.GetSourceObjectsUnderLocation(pth);
                if (objects == null)
                {
                    return;
                }
                objDir = true;
            }

            foreach (var obj in objects)
            {
                var commonObj = obj as IDataCommon;
                if (commonObj != null)
                {
                    var infos = commonObj.DataSourceInfoInterface;
                    foreach (var info in infos.Sources)
                    {
                        // In folder mode a source is removed when it starts with the folder path
                        // plus separator; otherwise only an exact match is removed.
                        if ((objDir && info.Source.IndexOf(pth) == 0) || info.Source == pth)
                        {
                            // The source is marked unavailable before it leaves the object's
                            // source list.
                            info.SourceAvailable = false;
                            infos.RemoveSource(info);
                        }
                    }
                }
            }
        }

        private void ReparseAndClear(List<FilePath> _reparse_paths)
        {
            // An empty list is a no-op, so ProcessChanges can call this before every delete or
            // rename.
            if (_reparse_paths.Count() > 0)
            {
                Reparse(_reparse_paths);
                // Clearing keeps the same list instance, so ProcessChanges keeps adding to it and
                // the final flush does not reparse these paths again.
                _reparse_paths.Clear();
            }
        }

        private BLCommon.IGeneratorID GeneratorID { get; set; }

        private BLCommon.ILoadingInformations LoadingInformations { get; }

        /// <summary>
        /// Count of data scource objects processed in paralel.
        /// </summary>
        private int SourcesParalelMax { get; }

        /// <summary>
        /// If number of files to process for data source is bigger than this number, then files paths are divided to peaces processed in paralel.
        /// </summary>
        private int FileParalelDivider { get; }

        private void NotyfiConfiguredSourceChanged()
        {
            // The event carries null rather than EventArgs.Empty, so handlers must not depend on
            // the arguments.
            ConfiguredSourceChanged?.Invoke(this, null);
        }
    }
}
