/*
 * A thread-safe store keyed by the pair of key object and value type, so one key can hold, for
 * example, a string and an int side by side.
 */
using System;
using System.Collections.Concurrent;

namespace Usuals
{
  /// <summary>
  /// Holds one value per key object and value type.
  /// </summary>
  public class ObjectRelationMap
  {
    public void Add<T>(object _key, T _value)
    {
      // Overwrites any earlier value of the same type under an equal key.
      mValues[(_key, typeof(T))] = _value;
    }

    public bool TryGetValue<T>(object _key, out T _value)
    {
      object value;
      var found = mValues.TryGetValue((_key, typeof(T)), out value);
      // The cast cannot fail, since Add stored the value under typeof(T). A missing entry yields
      // default(T).
      _value = found ? (T)value : default(T);
      return found;
    }

    public void Remove<T>(object _key)
    {
      mValues.TryRemove((_key, typeof(T)), out _);
    }

    private readonly ConcurrentDictionary<(object, Type), object> mValues = new ConcurrentDictionary<(object, Type), object>();
  }
}
