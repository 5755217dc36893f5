/*
 * The log of the MacDev part: each entry goes to the tracer named Xamarin.MacDev.
 */
using System;
using System.Diagnostics;

namespace Xamarin.MacDev {
	public static class LoggingService {
		/// <summary>
		/// The tracer is named after the namespace, Xamarin.MacDev. Each method passes its format
		/// and arguments on unformatted, at its own TraceEventType level: Verbose, Information,
		/// Warning or Error.
		/// </summary>
		static readonly ITracer tracer = Tracer.Get (typeof (LoggingService).Namespace);

		public static void LogDebug (string format, params object[] args) => tracer.Trace (TraceEventType.Verbose, format, args);

		public static void LogInfo (string format, params object[] args) => tracer.Trace (TraceEventType.Information, format, args);

		public static void LogWarning (string format, params object[] args) => tracer.Trace (TraceEventType.Warning, format, args);

		public static void LogError (string format, params object[] args) => tracer.Trace (TraceEventType.Error, format, args);
	}
}
