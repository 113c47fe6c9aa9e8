/*
 * Groups the data model's objects by PatientID into Patient records. A group's name comes from its
 * first object.
 */
using DataModelAbstraction;
using DM;
using System.Collections.Generic;
using System.Linq;

namespace NewBL
{
  public class NewBL_PatientQueries : INewBL_PatientQueries
  {
    public IEnumerable<Patient> GetPatients(IDataModelAbstraction _data)
    {
      return _data.Objects
        .GroupBy(data => data.PatientID)
        .Select(group => new Patient { ID = group.Key, Name = group.First().PatientName, Objects = group.ToList() });
    }
  }
}
