using BLCommon;
using System.Collections.Generic;
using Xunit;

namespace BL.Tests
{
  public class LoadTests
  {
    [Fact]
    public void Constructs_with_the_predefined_folders_unlocked_unless_locked()
    {
      var framework = new DataFramework(new Setup(), new List<string> { "/data/a", "/data/b" });

      var folders = framework.SetupDM.FoldersToWatch;
      Assert.Equal(new[] { "/data/a", "/data/b" }, folders.UnlockedFolderPaths);
      folders.Items[1].Locked = true;
      Assert.Equal(new[] { "/data/a" }, folders.UnlockedFolderPaths);
    }
  }
}
