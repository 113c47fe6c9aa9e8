/*
 * Describes one source file of an object by its root and relative path. Source joins them with
 * Path.Combine, so a rooted relative path replaces the root.
 */
using System.IO;

namespace DM
{
  public class DataSourceInfo : IDataSourceInfo
  {
    public DataSourceInfo(string _root_source, string _relative_source)
    {
      RootSource = _root_source;
      RelativeSource = _relative_source;
    }

    public string RootSource { get; }
    public string RelativeSource { get; set; }
    public string Source
    {
      get
      {
        return Path.Combine(RootSource, RelativeSource);
      }
    }
    public bool SourceAvailable { get; set; } = true;
  }
}
