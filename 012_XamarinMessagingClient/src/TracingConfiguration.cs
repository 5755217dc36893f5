/*
 * Static trace setup for the process. Setup must run first: it fixes the process id, timestamp and
 * name used in log file names and creates the shared file listener that AddTracingSource attaches.
 * Each registered source gets two listeners, one relaying to System.Diagnostics.Trace and one
 * writing to a log file under the logs root. The source level is All in developer mode and
 * Information otherwise. Setup also makes sure the logs root is a directory and can prune files
 * older than 14 days.
 */
using System;
using System.Diagnostics;
using System.IO;

using Microsoft.VisualBasic.Logging;

namespace Xamarin.Messaging.Client
{
    public static class TracingConfiguration
    {
        /// <summary>
        /// Fields in order are date, pid, name; with pid 1234 and name agent, the file name is the
        /// timestamp followed by .1234.agent.
        /// </summary>
        private static readonly string traceLogFileNameTemplate = "{0}.{1}.{2}";

        private static string pid;
        private static string date;
        private static string processName;
        private static bool devMode;
        private static TraceListener listener;

        public static void Setup(string name, string version, string processId, string dateTime, bool developerMode = false, bool deleteOldLogFiles = false)
        {
            devMode = developerMode;

            // Both values must be given together; if either is missing, both fall back to this
            // process's id and the current local time, so a log name never mixes a passed id with
            // a generated time.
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

            // A plain file at the logs root path would make creating the directory fail, so it is
            // deleted first.
            if (File.Exists(MessagingConstants.XmaLogsRootPath))
            {
                File.Delete(MessagingConstants.XmaLogsRootPath);
            }

            if (!Directory.Exists(MessagingConstants.XmaLogsRootPath))
            {
                Directory.CreateDirectory(MessagingConstants.XmaLogsRootPath);
            }

            if (deleteOldLogFiles)
            {
                DeleteOldLogFiles(MessagingConstants.XmaLogsRootPath);
            }

            var logFileName = GetLogFileNameWithoutExtension();
            // The full path is split into a directory and a base name because FileLogTraceListener
            // takes them separately and adds its own extension.
            listener = new FileLogTraceListener
                       {
                           Location = LogFileLocation.Custom,
                           CustomLocation = Path.GetDirectoryName(logFileName),
                           BaseFileName = Path.GetFileName(logFileName),
                           TraceOutputOptions = TraceOptions.DateTime,
                           Delimiter = ": "
                       };

            // Setup the Xamarin listener under some relevant sources
            AddTracingSource("System.Net.Mqtt");
            AddTracingSource("Xamarin");
        }

        /// <summary>
        /// Depends on Setup having run, since it reuses the devMode flag and the single file
        /// listener Setup created; every source added shares that one listener.
        /// </summary>
        public static void AddTracingSource(string sourceName)
        {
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
            // Returns null rather than a partial name when any part is missing, for example before
            // Setup has set date and pid.
            if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(name))
            {
                return null;
            }

            return Path.Combine(MessagingConstants.XmaLogsRootPath, string.Format(traceLogFileNameTemplate, date, pid, name));
        }

        private static void DeleteOldLogFiles(string path)
        {
            foreach (var file in Directory.EnumerateFiles(path))
            {
                var lastWriteTime = new FileInfo(file).LastWriteTimeUtc;
                // Age is measured from the last write time, so a file still being written to is
                // kept. Deletion failures, such as a file held open, are swallowed so one
                // undeletable file does not stop the rest being pruned.
                if ((DateTime.UtcNow - lastWriteTime).TotalDays > 14)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        /// <summary>
        /// Relays raw text to the static Trace class, so events from the sources also reach
        /// whatever listeners Trace itself has.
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
