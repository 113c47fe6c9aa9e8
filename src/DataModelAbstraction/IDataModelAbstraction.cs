using DM;
using System;
using System.Collections.Generic;

namespace DataModelAbstraction
{
  public interface IDataModelAbstraction : IDisposable
  {
    /// <summary>
    /// The catalogue's objects with their sources.
    /// </summary>
    IEnumerable<IDataCommon> Objects { get; }
  }
}
