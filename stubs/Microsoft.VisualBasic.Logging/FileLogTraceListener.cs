// Stand-in for Microsoft.VisualBasic.Logging.FileLogTraceListener, which .NET has only on Windows: a trace
// listener that appends each line, "<time><delimiter><message>" when DateTime output is asked for, to
// <CustomLocation>/<BaseFileName>.log.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.VisualBasic.Logging
{
    public enum LogFileLocation
    {
        TempDirectory,
        LocalUserApplicationDirectory,
        CommonApplicationDirectory,
        ExecutableDirectory,
        Custom
    }

    public class FileLogTraceListener : TraceListener
    {
        readonly object sync = new object();

        /// <summary>
        /// Defaults to TempDirectory here; the .NET Framework class defaults to
        /// LocalUserApplicationDirectory.
        /// </summary>
        public LogFileLocation Location { get; set; } = LogFileLocation.TempDirectory;

        public string CustomLocation { get; set; }

        public string BaseFileName { get; set; } = "trace";

        public string Delimiter { get; set; } = "\t";

        /// <summary>
        /// Every location but Custom gives the temp folder here, while the real class maps each
        /// location to its own folder.
        /// </summary>
        public string FullLogFileName => Path.Combine(
            Location == LogFileLocation.Custom ? CustomLocation : Path.GetTempPath(), BaseFileName + ".log");

        public override bool IsThreadSafe => true;

        public override void Write(string message)
        {
            lock (sync)
                File.AppendAllText(FullLogFileName, message);
        }

        public override void WriteLine(string message)
        {
            if ((TraceOutputOptions & TraceOptions.DateTime) != 0)
                message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Delimiter + message;
            Write(message + Environment.NewLine);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) =>
            WriteLine(source + Delimiter + eventType + Delimiter + message);

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args) =>
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
    }
}
