/*
 * Defines the services the class factory returns that have no behaviour of their own. Some are
 * empty. The others only keep the dependencies passed to their constructors in read-only fields.
 */
using BLCommon;

namespace BL
{
  public class ImageDBL : IImageDBL { }

  public class PatientDBL : IPatientDBL { }

  public class ExportDBL : IExportDBL { }

  public class DatedBL : IDatedBL { }

  /// <summary>
  /// Empty; it is the type of the histogram argument that a DoseStatisticsBL keeps.
  /// </summary>
  public class Histogram { }

  public class DoseDBL : IDoseDBL
  {
    public DoseDBL(IBLClassFactory _class_factory)
    {
      mClassFactory = _class_factory;
    }

    private readonly IBLClassFactory mClassFactory;
  }

  /// <summary>
  /// Needs its dose service first, matching CreatePlanDBL, which takes an IDoseDBL made beforehand.
  /// </summary>
  public class PlanDBL : IPlanDBL
  {
    public PlanDBL(IDoseDBL _dose_dbl, IBLClassFactory _class_factory)
    {
      mDoseDBL = _dose_dbl;
      mClassFactory = _class_factory;
    }

    private readonly IDoseDBL mDoseDBL;
    private readonly IBLClassFactory mClassFactory;
  }

  public class SeriesDBL : ISeriesDBL
  {
    public SeriesDBL(IDataFramework _data_framework)
    {
      mDataFramework = _data_framework;
    }

    private readonly IDataFramework mDataFramework;
  }

  public class RoiCalculationManager : IRoiCalculationManager
  {
    public RoiCalculationManager(IBLRoiClassFactory _class_factory)
    {
      mClassFactory = _class_factory;
    }

    private readonly IBLRoiClassFactory mClassFactory;
  }

  public class DoseStatisticsBL : IDoseStatisticsBL
  {
    public DoseStatisticsBL(IStructuresetDBL _structureset_dbl, IPlanDBL _plan_dbl, Histogram _histogram)
    {
      mStructuresetDBL = _structureset_dbl;
      mPlanDBL = _plan_dbl;
      mHistogram = _histogram;
    }

    private readonly IStructuresetDBL mStructuresetDBL;
    private readonly IPlanDBL mPlanDBL;
    private readonly Histogram mHistogram;
  }
}
