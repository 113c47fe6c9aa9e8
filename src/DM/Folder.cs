/*
 * Tracks one watched path and whether it is locked or populated.
 */
namespace DM
{
  public class Folder
  {
    public string Path { get; set; }
    public bool Locked { get; set; }
    public bool Populated { get; set; }
  }
}
