/*
 * Keeps an object's source list behind a lock on the list itself. Sources returns a snapshot.
 * RemoveSource drops the first equal entry, compared by reference for DataSourceInfo.
 */
using System.Collections.Generic;
using System.Linq;

namespace DM
{
  public class DataSources : IDataSources
  {
    public IList<IDataSourceInfo> Sources
    {
      get
      {
        lock (mSources)
          return mSources.ToList();
      }
    }

    public void AddSource(IDataSourceInfo _source)
    {
      lock (mSources)
        mSources.Add(_source);
    }

    public void RemoveSource(IDataSourceInfo _source)
    {
      lock (mSources)
        mSources.Remove(_source);
    }

    private readonly List<IDataSourceInfo> mSources = new List<IDataSourceInfo>();
  }
}
