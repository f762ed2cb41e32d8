/*
 * Sends the program's log calls to one log4net logger named MainLogger and, when asked, to
 * System.Diagnostics tracing as well. Each message starts with the calling member's name, which
 * the compiler supplies through CallerMemberName. GetLogger caches one instance per name, but
 * every instance writes to the same shared log4net logger. The Enable flag silences only its own
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace RendaRix
{
  class Log4NetLogger : ILog
  {
    /// <summary>
    /// This is shared by every instance, so the name passed to GetLogger picks a cached wrapper,
    /// not a log4net target.
    /// </summary>
    private static readonly global::log4net.ILog LogImpl = global::log4net.LogManager.GetLogger("MainLogger");
    private static readonly Dictionary<string, Log4NetLogger> Loggers = new Dictionary<string, Log4NetLogger>();
    public bool Enable { get; set; } = true;

    /// <summary>
    /// Returns the cached instance for a name and creates it on the first request. A null name
    /// makes the dictionary lookup throw.
    /// </summary>
    internal static ILog GetLogger(string loggerName)
    {
      Log4NetLogger log;
      if (!Loggers.TryGetValue(loggerName, out log))
      {
        log = new Log4NetLogger();
        Loggers[loggerName] = log;
      }
      return log;
    }

    public void Error(string message, [CallerMemberName] string functionName = null, bool trace = true)
    {
      if (!Enable)
      {
        return;
      }

      var msg = functionName + "(): " + message;
      LogImpl.Error(msg);
      if (trace)
      {
        Trace.TraceError(msg);
      }
    }

    public void Error(Exception exception, [CallerMemberName] string functionName = null, bool trace = true)
    {
      if (!Enable)
      {
        return;
      }

      // Example: functionName Load with exception message Boom gives "Load(): Boom", followed by a
      // newline and the stack trace.
      var msg = functionName + "(): " + exception.Message + "\n" + exception.StackTrace;
      LogImpl.Error(msg);
      if (trace)
      {
        Trace.TraceError(msg);
      }
    }

    public void Error(string message, Exception exception, [CallerMemberName] string functionName = null, bool trace = true)
    {
      if (!Enable)
      {
        return;
      }

      var msg = functionName + "(): " + message + "; exception: " + exception.Message + "\n" + exception.StackTrace;
      LogImpl.Error(msg, exception);
      if (trace)
      {
        Trace.TraceError(msg);
      }
    }

    public void Warning(string message, [CallerMemberName] string functionName = null, bool trace = true)
    {
      if (!Enable)
      {
        return;
      }

      var msg = functionName + "(): " + message;
      LogImpl.Warn(msg);
      if (trace)
      {
        Trace.TraceInformation(msg);
      }
    }

    public void Info(string message, [CallerMemberName] string functionName = null, bool trace = true)
    {
      if (!Enable)
      {
        return;
      }

      var msg = functionName + "(): " + message;
      LogImpl.Info(msg);

      if (trace)
      {
        Trace.TraceInformation(msg);
      }
    }
  }
}
