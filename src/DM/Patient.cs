/*
 * Groups one patient's id and name with that patient's objects.
 */
using System.Collections.Generic;

namespace DM
{
  public class Patient
  {
    public string ID { get; set; }
    public string Name { get; set; }
    public List<IDataCommon> Objects { get; set; }
  }
}
