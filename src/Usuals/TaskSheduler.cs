using System;
using System.Threading;
using System.Threading.Tasks;

namespace Usuals
{
  public interface ISheduler
  {
    void Stop();
  }

  /// <summary>
  /// Runs the action every interval on a background task, from construction until Stop.
  /// </summary>
  public class TaskSheduler : ISheduler
  {
    public TaskSheduler(Action _action, int _interval)
    {
      var token = mCancellation.Token;
      Task.Run(async () =>
      {
        while (true)
        {
          await Task.Delay(_interval, token);
          _action();
        }
      }, token);
    }

    public void Stop()
    {
      mCancellation.Cancel();
    }

    private readonly CancellationTokenSource mCancellation = new CancellationTokenSource();
  }
}
