/*
 * Presents the in-memory data model's objects that have at least one source, fetching a fresh list
 * on each read of Objects; Dispose does nothing.
 */
using DM;
using System.Collections.Generic;

namespace DataModelAbstraction
{
  public class DataModelAbstraction_DM_Adapter : IDataModelAbstraction
  {
    public DataModelAbstraction_DM_Adapter(IDataModel _data_model, ISetupDM _setup_dm)
    {
      mDataModel = _data_model;
      mSetupDM = _setup_dm;
    }

    public IEnumerable<IDataCommon> Objects
    {
      get
      {
        return mDataModel.GetObjectsWithSources();
      }
    }

    public void Dispose() { }

    private readonly IDataModel mDataModel;
    private readonly ISetupDM mSetupDM;
  }
}
