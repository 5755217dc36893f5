// The profiler's log: each entry goes to the tracer named after the sender's type (or LoggingService's).
// The overloads without a sender take string arguments, so that a call with a format and a string is not
// read as a sender and a format.
using System;
using System.Diagnostics;

namespace JalteDor.Core.Framework
{
    public static class LoggingService
    {
        public static void LogInfo(string format, params string[] args) => Log(null, TraceEventType.Information, format, args);

        public static void LogInfo(object sender, string format, params object[] args) => Log(sender, TraceEventType.Information, format, args);

        public static void LogError(string format, params string[] args) => Log(null, TraceEventType.Error, format, args);

        public static void LogError(object sender, string format, params object[] args) => Log(sender, TraceEventType.Error, format, args);

        public static void LogError(object sender, string message, Exception exception) =>
            Tracer.Get(sender?.GetType() ?? typeof(LoggingService)).Trace(TraceEventType.Error, exception, message);

        static void Log(object sender, TraceEventType type, string format, object[] args) =>
            Tracer.Get(sender?.GetType() ?? typeof(LoggingService)).Trace(type, format, args);
    }
}
