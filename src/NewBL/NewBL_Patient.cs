/*
 * Turns a DataModelChanged call into a PatientsChanged event, raised synchronously on the caller's
 * thread. The data model delegate and query objects are kept from construction.
 */
using DataModelAbstraction;
using System;

namespace NewBL
{
  public class NewBL_Patient : INewBL_Patient
  {
    public NewBL_Patient(
      Func<IDataModelAbstraction> _get_data_model_abstraction
    , INewBL_PlanQueries _plan_queries
    , INewBL_SeriesQueries _series_queries
    , INewBL_PatientQueries _patient_queries)
    {
      mGetDataModelAbstraction = _get_data_model_abstraction;
      mPlanQueries = _plan_queries;
      mSeriesQueries = _series_queries;
      mPatientQueries = _patient_queries;
    }

    public event EventHandler PatientsChanged;

    public void DataModelChanged()
    {
      // With no subscriber the null-conditional call does nothing.
      PatientsChanged?.Invoke(this, EventArgs.Empty);
    }

    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
    private readonly INewBL_PlanQueries mPlanQueries;
    private readonly INewBL_SeriesQueries mSeriesQueries;
    private readonly INewBL_PatientQueries mPatientQueries;
  }
}
