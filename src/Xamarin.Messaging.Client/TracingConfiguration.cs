/*
 * Sets up process-wide tracing into a per-run log file plus the standard Trace output. Setup must
 * run first: it records the developer mode flag, process id, timestamp and name in static fields,
 * prepares the logs folder and creates the shared file listener. AddTracingSource then registers
 * both listeners for a source using those fields. GetLogFileNameWithoutExtension builds the file
 * path from the same fields and returns null until they are set.
 */
using Microsoft.VisualBasic.Logging;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Xamarin.Messaging.Client
{
    public static class TracingConfiguration
    {
        private static readonly string traceLogFileNameTemplate = "{0}.{1}.{2}";
        private static string pid;
        private static string date;
        private static string processName;

        private static bool devMode;

        private static TraceListener listener;

        public static void Setup(string name, string version, string processId, string dateTime, bool developerMode = false, bool deleteOldLogFiles = false)
        {
            devMode = developerMode;

            // If either the process id or the timestamp is missing, both are replaced with the
            // current process id and the local time, so a given value is never paired with a
            // generated one.
            if (string.IsNullOrEmpty(processId) || string.IsNullOrEmpty(dateTime))
            {
                pid = Process.GetCurrentProcess().Id.ToString();
                date = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            }
            else
            {
                pid = processId;
                date = dateTime;
            }

            processName = name;

            var folder = MessagingContext.GetXmaLogsPath();

            // A plain file occupying the logs path is removed so that the directory can be created
            // in its place.
            if (File.Exists(folder))
            {
                File.Delete(folder);
            }

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (deleteOldLogFiles)
            {
                DeleteOldLogFiles(folder);
            }

            var logFileName = GetLogFileNameWithoutExtension();

            // The listener gets the logs folder and the date.pid.name base name separately and
            // adds its own extension; TraceOptions.DateTime stamps each entry.
            listener = new FileLogTraceListener
            {
                Location = LogFileLocation.Custom,
                CustomLocation = Path.GetDirectoryName(logFileName),
                BaseFileName = Path.GetFileName(logFileName),
                TraceOutputOptions = TraceOptions.DateTime,
                Delimiter = @": "
            };

            AddTracingSource("System.Net.Mqtt");
            AddTracingSource("Xamarin");
        }

        public static void AddTracingSource(string sourceName)
        {
            // Developer mode traces every level; otherwise only Information and more severe events
            // are recorded.
            if (devMode)
            {
                Tracer.Configuration.SetTracingLevel(sourceName, SourceLevels.All);
            }
            else
            {
                Tracer.Configuration.SetTracingLevel(sourceName, SourceLevels.Information);
            }

            Tracer.Configuration.AddListener(sourceName, new TraceTraceListener());
            Tracer.Configuration.AddListener(sourceName, listener);
        }

        public static string GetLogFileNameWithoutExtension()
        {
            return GetLogFileNameWithoutExtension(processName);
        }

        public static string GetLogFileNameWithoutExtension(string name)
        {
            if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Example: date D, pid 4321 and name agent give the path <logs>/D.4321.agent.
            return Path.Combine(
                MessagingContext.GetXmaLogsPath(),
                string.Format(traceLogFileNameTemplate, date, pid, name));
        }

        private static void DeleteOldLogFiles(string path)
        {
            var files = Directory.EnumerateFiles(path);
            foreach (var file in files)
            {
                var lastWriteTime = new FileInfo(file).LastWriteTimeUtc;
                var age = DateTime.UtcNow - lastWriteTime;
                // Files last written more than 14 days ago are deleted: a file written 15 days ago
                // goes, and one written exactly 14 days ago stays. Only files directly in the
                // folder are checked.
                if (age.TotalDays > 14)
                {
                    // Deletion errors are ignored so that one locked file does not stop the
                    // remaining files from being checked.
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Forwards raw writes to System.Diagnostics.Trace, so traced sources also reach the
        /// listeners registered with Trace.
        /// </summary>
        private class TraceTraceListener : TraceListener
        {
            public override void Write(string message)
            {
                Trace.Write(message);
            }

            public override void WriteLine(string message)
            {
                Trace.WriteLine(message);
            }
        }
    }
}
