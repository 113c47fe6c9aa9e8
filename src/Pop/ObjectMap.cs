/*
 * Maps object IDs to weak references, so an object can be found by ID without being kept alive.
 * Adding the same ID again replaces its entry. Get returns null for a collected object until
 * ReleaseEmptyReferences drops its entry.
 */
using BLCommon;
using DM;
using System;
using System.Collections.Concurrent;

namespace Pop
{
  public class ObjectMap : IObjectMap
  {
    public ObjectMap(IGeneratorID _generator_id)
    {
      mGeneratorID = _generator_id;
    }

    public void Add(IDataCommon _object)
    {
      // Only the ID is the key, so two objects with equal IDs leave only the later one.
      mObjects[_object.ID] = new WeakReference<IDataCommon>(_object);
    }

    /// <summary>
    /// Null when the object is unknown or gone.
    /// </summary>
    public IDataCommon Get(long _id)
    {
      WeakReference<IDataCommon> reference;
      IDataCommon data;
      return mObjects.TryGetValue(_id, out reference) && reference.TryGetTarget(out data) ? data : null;
    }

    public void ReleaseEmptyReferences()
    {
      IDataCommon data;
      foreach (var pair in mObjects)
        if (!pair.Value.TryGetTarget(out data))
          mObjects.TryRemove(pair.Key, out _);
    }

    private readonly IGeneratorID mGeneratorID;
    private readonly ConcurrentDictionary<long, WeakReference<IDataCommon>> mObjects = new ConcurrentDictionary<long, WeakReference<IDataCommon>>();
  }
}
