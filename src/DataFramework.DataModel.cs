/*
 * Replaces the model, configuration and id generator with new ones, so new ids start again from 1.
 */
using BLCommon;

namespace BL
{
  public partial class DataFramework
  {
    private void CreateNewDataModel()
    {
      DataModel = DataFactory.CreateDataModel();
      DataConfiguration = DataFactory.CreateDataConfiguration();
      GeneratorID = new GeneratorID();
      GenerateNewID = GeneratorID.GenerateNewID;
    }
  }
}
