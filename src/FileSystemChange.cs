/*
 * Describes one file change as a kind and a path; for anything but a rename, PreviousPath is the
 * default FilePath, whose Root and Relative are null.
 */
using DM;

namespace BL
{
  public class FileSystemChange
  {
    public enum ChangeType
    {
      Created,
      Modified,
      Deleted,
      Renamed
    }

    public FileSystemChange(ChangeType _change, FilePath _path, FilePath _previous_path = default(FilePath))
    {
      Change = _change;
      Path = _path;
      PreviousPath = _previous_path;
    }

    public ChangeType Change { get; }
    public FilePath Path { get; }
    /// <summary>
    /// The path before a rename.
    /// </summary>
    public FilePath PreviousPath { get; }
  }
}
