/*
 * Lists each distinct relative path, among all sources of all objects, whose root equals _root and
 * whose relative path starts with _relative, compared case-sensitively.
 */
using DataModelAbstraction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NewBL
{
  public class NewBL_ObjectQueries : INewBL_ObjectQueries
  {
    public IEnumerable<string> GetAllRelativePathsContainingSubPath(string _root, string _relative, IDataModelAbstraction _data)
    {
      // The query is lazy and runs only when enumerated, so _data must still be open then.
      return _data.Objects
        .SelectMany(data => data.DataSourceInfoInterface.Sources)
        .Where(source => source.RootSource == _root && source.RelativeSource.StartsWith(_relative, StringComparison.Ordinal))
        .Select(source => source.RelativeSource)
        .Distinct();
    }
  }
}
