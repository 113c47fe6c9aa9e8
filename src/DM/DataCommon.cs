/*
 * Holds one catalogued object's identity and patient fields, with a source list created once per
 * object and never replaced.
 */
using System.Collections.Generic;

namespace DM
{
  public class DataCommon : IDataCommon
  {
    public long ID { get; set; }
    public string Uid { get; set; }
    public string Modality { get; set; }
    public string PatientID { get; set; }
    public string PatientName { get; set; }
    public IDataSources DataSourceInfoInterface { get; } = new DataSources();
    public IDictionary<uint, string> AdditionalData { get; set; }
  }
}
