using System;
using System.Collections.Generic;

namespace BLCommon
{
  /// <summary>
  /// The settings the library's caller makes and hands to DataFramework.
  /// </summary>
  public class Setup : ISetup
  {
    public bool IsServer { get; set; }
    public List<string> FoldersToWatch { get; set; } = new List<string>();
    public int SourcesParallelMax { get; set; } = Environment.ProcessorCount;
    public int FilesParallelDivider { get; set; } = 10;
    /// <summary>
    /// Milliseconds between two batches of watched changes.
    /// </summary>
    public int FolderRefreshTimeout { get; set; } = 1000;

    public int GetSourcesParallelMax()
    {
      return SourcesParallelMax;
    }

    public int GetFilesParallelDivider10()
    {
      return FilesParallelDivider;
    }
  }
}
