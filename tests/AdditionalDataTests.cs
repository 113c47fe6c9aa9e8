/*
 * Checks that populating additional data reads a plan's header into AdditionalData, with progress
 * reported as one start and one end. It also checks that cancelling and releasing a structure set
 * clears its AdditionalData.
 */
using DM;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BL.Tests
{
  public class AdditionalDataTests
  {
    [Fact]
    public async Task PopulateAdditionalData_reads_the_file_and_the_release_frees_it()
    {
      var (framework, dir) = await Catalogue.LoadAsync();
      var action = new RecordingAction();
      framework.AdditionalDataPopulatorAction = action;
      var plan = Catalogue.ObjectAt(framework, Path.Combine(dir, "plan.dcm"));

      // A null object adds no states, so only the plan's run records true and then false.
      await framework.PopulateAdditionalData(null);
      await framework.PopulateAdditionalData(plan);
      await action.Done.Task.WaitAsync(Catalogue.Timeout);
      Assert.Equal(new[] { true, false }, action.States);
      Assert.Equal("PlanA", plan.AdditionalData[Catalogue.RTPlanLabel]);
      // 0x00080060 is DicomHeaderReader.Modality.
      Assert.Equal("RTPLAN", plan.AdditionalData[0x00080060]);

      var structure_set = (IStructureSet)Catalogue.ObjectAt(framework, Path.Combine(dir, "rs.dcm"));
      await framework.PopulateAdditionalData(structure_set);
      await framework.CancelAdditionalPopulationAndRelease(structure_set);
      Assert.Null(structure_set.AdditionalData);
      // With null, the returned task is already complete.
      Assert.True(framework.CancelAdditionalPopulationAndRelease(null).IsCompleted);
      await framework.Release();
    }
  }
}
