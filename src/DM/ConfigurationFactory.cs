using System.Collections.Generic;
using System.Linq;

namespace DM
{
  /// <summary>
  /// Lists a folder's files at once, subfolders included.
  /// </summary>
  public class ConfigurationFactory : EnumerableConfigurationFactory
  {
    protected override IEnumerable<FilePath> GetFiles(FilePath _directory)
    {
      return base.GetFiles(_directory).ToList();
    }
  }
}
