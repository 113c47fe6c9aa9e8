// Stand-in for the product's licence check, whose scheme these files do not hold: it grants no
// licence, and nothing may grant one.
using BLCommon;
using DM;

namespace BL
{
  public class LicenseBL : ILicenseBL
  {
    public LicenseBL(ISetup _setup)
    {
      mSetup = _setup;
    }

    public void InitializeSetupDM(ISetupDM _setup_dm)
    {
      _setup_dm.IsLicensed = false;
    }

    private readonly ISetup mSetup;
  }
}
