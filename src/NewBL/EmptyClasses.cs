/*
 * Classes that store their constructor arguments in readonly fields and have no further members.
 * The plan and series BL keep a data model delegate and their query object. The dose, RT image and
 * structure set BL keep only the delegate. The export BL keeps every other BL object and the
 * object queries, and the node BL keeps the patient BL, the patient queries and the series BL.
 */
using DataModelAbstraction;
using System;

namespace NewBL
{
  /// <summary>
  /// Has no members, so it only satisfies INewBL_PlanQueries for
  /// NewBL_ClassFactory.CreatePlanQueries.
  /// </summary>
  public class NewBL_PlanQueries : INewBL_PlanQueries { }

  public class NewBL_SeriesQueries : INewBL_SeriesQueries { }

  /// <summary>
  /// Keeps a delegate rather than an open IDataModelAbstraction, so no data model is held open for
  /// the object's lifetime.
  /// </summary>
  public class NewBL_Plan : INewBL_Plan
  {
    public NewBL_Plan(Func<IDataModelAbstraction> _get_data_model_abstraction, INewBL_PlanQueries _plan_queries)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
      mPlanQueries = _plan_queries;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
    private readonly INewBL_PlanQueries mPlanQueries;
  }

  /// <summary>
  /// Built like NewBL_Plan, but with series queries.
  /// </summary>
  public class NewBL_Series : INewBL_Series
  {
    public NewBL_Series(Func<IDataModelAbstraction> _get_data_model_abstraction, INewBL_SeriesQueries _series_queries)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
      mSeriesQueries = _series_queries;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
    private readonly INewBL_SeriesQueries mSeriesQueries;
  }

  /// <summary>
  /// Needs no query object, only the data model delegate.
  /// </summary>
  public class NewBL_Dose : INewBL_Dose
  {
    public NewBL_Dose(Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
  }

  public class NewBL_RTImage : INewBL_RTImage
  {
    public NewBL_RTImage(Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
  }

  public class NewBL_StructureSet : INewBL_StructureSet
  {
    public NewBL_StructureSet(Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
  }

  /// <summary>
  /// The eight arguments must arrive in the order NewBL_ClassFactory.CreateExportBL passes them:
  /// delegate, plan, series, patient, dose, RT image, structure set, object queries.
  /// </summary>
  public class NewBL_Export : INewBL_Export
  {
    public NewBL_Export(
      Func<IDataModelAbstraction> _get_data_model_abstraction
    , INewBL_Plan _plan_bl
    , INewBL_Series _series_bl
    , INewBL_Patient _patient_bl
    , INewBL_Dose _dose_bl
    , INewBL_RTImage _rtimage_bl
    , INewBL_StructureSet _structureset_bl
    , INewBL_ObjectQueries _object_queries)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
      mPlanBL = _plan_bl;
      mSeriesBL = _series_bl;
      mPatientBL = _patient_bl;
      mDoseBL = _dose_bl;
      mRTImageBL = _rtimage_bl;
      mStructureSetBL = _structureset_bl;
      mObjectQueries = _object_queries;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
    private readonly INewBL_Plan mPlanBL;
    private readonly INewBL_Series mSeriesBL;
    private readonly INewBL_Patient mPatientBL;
    private readonly INewBL_Dose mDoseBL;
    private readonly INewBL_RTImage mRTImageBL;
    private readonly INewBL_StructureSet mStructureSetBL;
    private readonly INewBL_ObjectQueries mObjectQueries;
  }

  /// <summary>
  /// Depends on the patient and series BL, so both must exist before this is built.
  /// </summary>
  public class NewBL_Node : INewBL_Node
  {
    public NewBL_Node(
      Func<IDataModelAbstraction> _get_data_model_abstraction
    , INewBL_Patient _patient_bl
    , INewBL_PatientQueries _patient_queries
    , INewBL_Series _series_bl)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
      mPatientBL = _patient_bl;
      mPatientQueries = _patient_queries;
      mSeriesBL = _series_bl;
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
    private readonly INewBL_Patient mPatientBL;
    private readonly INewBL_PatientQueries mPatientQueries;
    private readonly INewBL_Series mSeriesBL;
  }
}
