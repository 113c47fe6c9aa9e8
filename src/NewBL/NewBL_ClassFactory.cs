/*
 * Builds each NewBL object behind its interface. Query objects take no arguments. BL objects take
 * a delegate that yields an IDataModelAbstraction, together with the objects they depend on. A
 * caller therefore creates the queries first, then the plan, series and patient BL, and last the
 * export and node BL that take those.
 */
using DataModelAbstraction;
using System;

namespace NewBL
{
  public class NewBL_ClassFactory
  {
    /// <summary>
    /// Each call returns a new instance; nothing is cached or shared between calls.
    /// </summary>
    public INewBL_PlanQueries CreatePlanQueries()
    {
      return new NewBL_PlanQueries();
    }

    public INewBL_PatientQueries CreatePatientQueries()
    {
      return new NewBL_PatientQueries();
    }

    public INewBL_SeriesQueries CreateSeriesQueries()
    {
      return new NewBL_SeriesQueries();
    }

    public INewBL_ObjectQueries CreateObjectQueries()
    {
      return new NewBL_ObjectQueries();
    }

    /// <summary>
    /// The plan queries should come from CreatePlanQueries, since NewBL_Plan stores whatever is
    /// passed.
    /// </summary>
    public INewBL_Plan CreatePlanBL(Func<IDataModelAbstraction> _get_data_model_abstraction, INewBL_PlanQueries _plan_queries)
    {
      return new NewBL_Plan(_get_data_model_abstraction, _plan_queries);
    }

    public INewBL_Series CreateSeriesBL(Func<IDataModelAbstraction> _get_data_model_abstraction, INewBL_SeriesQueries _series_queries)
    {
      return new NewBL_Series(_get_data_model_abstraction, _series_queries);
    }

    /// <summary>
    /// Takes the plan, series and patient query objects, so it must be called after all three
    /// exist.
    /// </summary>
    public INewBL_Patient CreatePatientBL(
      Func<IDataModelAbstraction> _get_data_model_abstraction
    , INewBL_PlanQueries _plan_queries
    , INewBL_SeriesQueries _series_queries
    , INewBL_PatientQueries _patient_queries)
    {
      return new NewBL_Patient(_get_data_model_abstraction, _plan_queries, _series_queries, _patient_queries);
    }

    /// <summary>
    /// The dose, RT image and structure set BL take only the delegate and can be created in any
    /// order.
    /// </summary>
    public INewBL_Dose CreateDoseBL(Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      return new NewBL_Dose(_get_data_model_abstraction);
    }

    public INewBL_RTImage CreateRTImageBL(Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      return new NewBL_RTImage(_get_data_model_abstraction);
    }

    public INewBL_StructureSet CreateStructureSetBL(Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      return new NewBL_StructureSet(_get_data_model_abstraction);
    }

    /// <summary>
    /// Needs the plan, series, patient, dose, RT image and structure set BL plus the object
    /// queries, so it comes after every other BL factory call.
    /// </summary>
    public INewBL_Export CreateExportBL(
      Func<IDataModelAbstraction> _get_data_model_abstraction
    , INewBL_Plan _plan_bl
    , INewBL_Series _series_bl
    , INewBL_Patient _patient_bl
    , INewBL_Dose _dose_bl
    , INewBL_RTImage _rtimage_bl
    , INewBL_StructureSet _structureset_bl
    , INewBL_ObjectQueries _object_queries)
    {
      return new NewBL_Export(_get_data_model_abstraction, _plan_bl, _series_bl, _patient_bl, _dose_bl, _rtimage_bl, _structureset_bl, _object_queries);
    }

    /// <summary>
    /// Needs the patient BL, the patient queries and the series BL already created.
    /// </summary>
    public INewBL_Node CreateNodeBL(
      Func<IDataModelAbstraction> _get_data_model_abstraction
    , INewBL_Patient _patient_bl
    , INewBL_PatientQueries _patient_queries
    , INewBL_Series _series_bl)
    {
      return new NewBL_Node(_get_data_model_abstraction, _patient_bl, _patient_queries, _series_bl);
    }
  }
}
