/*
 * Creates the BL services behind the three factory interfaces, each method returning a new
 * instance of the matching class with its arguments passed straight to the constructor. Nothing is
 * cached, so each call gives a separate object. Callers wire the dependencies themselves: a
 * PlanDBL needs an IDoseDBL made first, a DoseStatisticsBL needs a structure-set and a plan
 * service, and a FoldersBL reads its folder paths from the ISetupBL when it is constructed.
 */
using BLCommon;
using DM;

namespace BL
{
  public class BLClassFactory : IBLClassFactory, IBLRoiClassFactory, IDoseStatisticsClassFactory
  {
    public ILicenseBL CreateLicenseBL(ISetup _setup)
    {
      return new LicenseBL(_setup);
    }

    public ISetupBL CreateSetupBL(ISetup _setup, ISetupDMFactory _setup_dm_factory, ISetupDM _setup_dm)
    {
      return new SetupBL(_setup, _setup_dm_factory, _setup_dm);
    }

    public IImageDBL CreateImageDBL()
    {
      return new ImageDBL();
    }

    public IDoseDBL CreateDoseDBL(IBLClassFactory _class_factory)
    {
      return new DoseDBL(_class_factory);
    }

    public IPlanDBL CreatePlanDBL(IDoseDBL _dose_dbl, IBLClassFactory _class_factory)
    {
      return new PlanDBL(_dose_dbl, _class_factory);
    }

    public IPatientDBL CreatePatientDBL()
    {
      return new PatientDBL();
    }

    public IExportDBL CreateExportDBL()
    {
      return new ExportDBL();
    }

    public ISeriesDBL CreateSeriesDBL(IDataFramework _data_framework)
    {
      return new SeriesDBL(_data_framework);
    }

    public IStructuresetDBL CreateStructureSetDBL(IRoiCalculationManager _roi_calculation_manager)
    {
      return new StructureSetDBL(_roi_calculation_manager);
    }

    /// <summary>
    /// _cache_size is how many records DatabaseBL buffers before Record writes them in one bulk
    /// insert; a value of 0 or 1 writes on every Record call.
    /// </summary>
    public IDatabaseBL CreateDbBLCached(IDataFramework _data_framework, int _cache_size)
    {
      return new DatabaseBL(_data_framework, _cache_size);
    }

    public IFoldersBL CreateFoldersBL(ISetupBL _setup_bl, IDatabaseBL _database_bl)
    {
      return new FoldersBL(_setup_bl, _database_bl);
    }

    public IDatedBL CreateDatedBL()
    {
      return new DatedBL();
    }

    public IRoiCalculationManager CreateRoiCalculationManager(IBLRoiClassFactory _class_factory)
    {
      return new RoiCalculationManager(_class_factory);
    }

    public IDoseStatisticsBL CreateDoseStatisticsBL(IStructuresetDBL _structureset_dbl, IPlanDBL _plan_dbl, Histogram _histogram)
    {
      return new DoseStatisticsBL(_structureset_dbl, _plan_dbl, _histogram);
    }
  }
}
