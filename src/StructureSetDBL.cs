/*
 * Drops a structure set's AdditionalData so it no longer holds that data.
 */
using BLCommon;
using DM;

namespace BL
{
  public class StructureSetDBL : IStructuresetDBL
  {
    public StructureSetDBL(IRoiCalculationManager _roi_calculation_manager)
    {
      mRoiCalculationManager = _roi_calculation_manager;
    }

    /// <summary>
    /// Frees the structure set's additional data.
    /// </summary>
    public void ReleaseReconstructionServices(IStructureSet _structure_set)
    {
      // A null structure set throws NullReferenceException.
      _structure_set.AdditionalData = null;
    }

    private readonly IRoiCalculationManager mRoiCalculationManager;
  }
}
