/*
 * Presents the database's records as catalogue objects. Records that share a Uid become one
 * DataCommon, which takes its modality and patient fields from the group's first record and gets
 * one source per record.
 */
using BLCommon;
using DM;
using System.Collections.Generic;
using System.Linq;

namespace DataModelAbstraction
{
  public class DataModelAbstraction_DB_Adapter : IDataModelAbstraction
  {
    public DataModelAbstraction_DB_Adapter(IDatabaseBL _database_bl)
    {
      mDatabaseBL = _database_bl;
    }

    /// <summary>
    /// The database's records grouped by Uid into objects.
    /// </summary>
    public IEnumerable<IDataCommon> Objects
    {
      get
      {
        // The list is rebuilt from all records on every read of Objects, and the new objects carry
        // ID 0.
        return mDatabaseBL.GetRecords().GroupBy(record => record.Uid).Select(group =>
        {
          var first = group.First();
          var data = new DataCommon { Uid = group.Key, Modality = first.Modality, PatientID = first.PatientID, PatientName = first.PatientName };
          foreach (var record in group)
            data.DataSourceInfoInterface.AddSource(new DataSourceInfo(record.Root, record.Relative));
          return data;
        }).ToList();
      }
    }

    public void Dispose() { }

    private readonly IDatabaseBL mDatabaseBL;
  }
}
