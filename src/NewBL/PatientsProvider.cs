/*
 * Gives AllPatientsProvider a freshly opened data model for each GetPatients call.
 */
using DataModelAbstraction;
using DM;
using System;
using System.Collections.Generic;

namespace NewBL
{
  public class PatientsProvider
  {
    public PatientsProvider(AllPatientsProvider _all_patients_provider, Func<IDataModelAbstraction> _get_data_model_abstraction)
    {
      mAllPatientsProvider = _all_patients_provider;
      mGetDataModelAbstraction = _get_data_model_abstraction;
    }

    /// <summary>
    /// Opens a data model abstraction for the call and disposes it.
    /// </summary>
    public List<Patient> GetPatients()
    {
      // AllPatientsProvider returns a list built by ToList, so all lazy queries have run before
      // the using block disposes the data model.
      using (var data = mGetDataModelAbstraction())
        return mAllPatientsProvider.GetPatients(data);
    }

    private readonly AllPatientsProvider mAllPatientsProvider;
    private readonly Func<IDataModelAbstraction> mGetDataModelAbstraction;
  }
}
