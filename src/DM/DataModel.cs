/*
 * Keeps the catalogue in two dictionaries under one lock: objects by Uid, and, per full source
 * path, the objects that have a source there. FindOrAddObject makes each Uid's object at most
 * once, and AddSourceObject links it to a path. GetObjectsWithSources returns only objects whose
 * source list is non-empty. Reads return copied lists, so callers can iterate while other threads
 * change the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DM
{
  public class DataModel : IDataModel
  {
    /// <summary>
    /// An object is kept once per path.
    /// </summary>
    public void AddSourceObject(string _path, IDataCommon _object)
    {
      lock (mLock)
      {
        List<IDataCommon> objects;
        if (!mSourceObjects.TryGetValue(_path, out objects))
          mSourceObjects[_path] = objects = new List<IDataCommon>();
        // DataCommon does not override Equals, so Contains compares references and the same
        // instance added twice is kept once.
        if (!objects.Contains(_object))
          objects.Add(_object);
      }
    }

    public IList<IDataCommon> GetSourceObjects(string _path)
    {
      lock (mLock)
      {
        List<IDataCommon> objects;
        return mSourceObjects.TryGetValue(_path, out objects) ? objects.ToList() : null;
      }
    }

    public IList<IDataCommon> GetSourceObjectsUnderLocation(string _location)
    {
      lock (mLock)
      {
        // StartsWith is a plain ordinal prefix test, so location /data/a also matches
        // /data/ab/file; Distinct drops an object listed under several paths.
        var objects = mSourceObjects
          .Where(pair => pair.Key.StartsWith(_location, StringComparison.Ordinal))
          .SelectMany(pair => pair.Value)
          .Distinct()
          .ToList();
        return objects.Count > 0 ? objects : null;
      }
    }

    public void RemoveSourcePath(string _path)
    {
      lock (mLock)
        mSourceObjects.Remove(_path);
    }

    /// <summary>
    /// The object of that Uid; _create makes it when there is none yet.
    /// </summary>
    public IDataCommon FindOrAddObject(string _uid, Func<IDataCommon> _create)
    {
      lock (mLock)
      {
        IDataCommon data;
        if (!mObjects.TryGetValue(_uid, out data))
          mObjects[_uid] = data = _create();
        return data;
      }
    }

    public IList<IDataCommon> GetObjectsWithSources()
    {
      lock (mLock)
        return mObjects.Values.Where(data => data.DataSourceInfoInterface.Sources.Count > 0).ToList();
    }

    private readonly object mLock = new object();
    private readonly Dictionary<string, List<IDataCommon>> mSourceObjects = new Dictionary<string, List<IDataCommon>>();
    private readonly Dictionary<string, IDataCommon> mObjects = new Dictionary<string, IDataCommon>();
  }
}
