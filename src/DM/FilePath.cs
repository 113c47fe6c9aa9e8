using System.IO;

namespace DM
{
  /// <summary>
  /// A path relative to a watched or loaded root folder. A struct, so equal paths compare equal.
  /// </summary>
  public struct FilePath
  {
    public FilePath(string _root, string _relative)
    {
      Root = _root;
      Relative = _relative;
    }

    public string Root { get; }
    public string Relative { get; set; }

    public string FullPath()
    {
      return Path.Combine(Root, Relative);
    }
  }
}
