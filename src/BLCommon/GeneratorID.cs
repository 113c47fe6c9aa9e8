using System.Threading;

namespace BLCommon
{
  public class GeneratorID : IGeneratorID
  {
    /// <summary>
    /// Thread-safe; the first id is 1.
    /// </summary>
    public long GenerateNewID()
    {
      return Interlocked.Increment(ref mLastID);
    }

    private long mLastID;
  }
}
