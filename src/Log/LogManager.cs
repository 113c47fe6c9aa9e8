/*
 * Gives every caller one shared TraceLogger. The time uses the round-trip "O" format in local
 * time, and Error passes no args, so its line has three parts.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Log
{
  public interface ILogger
  {
    void Info(object _message, params object[] _args);
    void Error(object _message);
  }

  /// <summary>
  /// Writes one line per call (time, level, message, args) to System.Diagnostics.Trace.
  /// </summary>
  public static class LogManager
  {
    public static ILogger GetLogger()
    {
      return mLogger;
    }

    private static readonly ILogger mLogger = new TraceLogger();

    private class TraceLogger : ILogger
    {
      public void Info(object _message, params object[] _args)
      {
        Write("INFO", _message, _args);
      }

      public void Error(object _message)
      {
        Write("ERROR", _message);
      }

      private static void Write(string _level, object _message, params object[] _args)
      {
        // string.Join calls ToString on each part, so an exception logged with Error prints its
        // type, message and stack trace.
        Trace.WriteLine(string.Join(" ", new object[] { DateTime.Now.ToString("O"), _level, _message }.Concat(_args)));
      }
    }
  }
}
