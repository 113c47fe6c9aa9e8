namespace DM
{
  /// <summary>
  /// The database's record of one source file.
  /// </summary>
  public class SourceRecord
  {
    public int Id { get; set; }
    public string Root { get; set; }
    public string Relative { get; set; }
    public string Uid { get; set; }
    public string Modality { get; set; }
    public string PatientID { get; set; }
    public string PatientName { get; set; }
  }
}
