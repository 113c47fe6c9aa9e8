/*
 * Makes a new, empty data model and data configuration on each call.
 */
namespace DM
{
  public class DataFactory : IDataFactory
  {
    public IDataModel CreateDataModel()
    {
      return new DataModel();
    }

    public IDataConfiguration CreateDataConfiguration()
    {
      return new DataConfiguration();
    }
  }
}
