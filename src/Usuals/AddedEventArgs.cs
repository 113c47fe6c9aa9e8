/*
 * Event arguments carrying one added object of type T, fixed at construction.
 */
using System;

namespace Usuals.EventTools
{
  public class AddedEventArgs<T> : EventArgs
  {
    public AddedEventArgs(T _object_added)
    {
      ObjectAdded = _object_added;
    }

    public T ObjectAdded { get; }
  }
}
