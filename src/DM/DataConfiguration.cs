/*
 * Holds the root directories set on it, with no other state.
 */
namespace DM
{
  public class DataConfiguration : IDataConfiguration
  {
    public IRootDirectories RootDirectories { get; set; }
  }
}
