/*
 * Request to start profiling with the given options. StartProfilingResult returns a text message
 * and a RunId string.
 */
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler {
	[Topic ("xp/{version}/start-profiling")]
	public class StartProfilingMessage {
		public int ForwardPort { get; set; }

		public ProfileOptions ProfileOptions { get; set; }

		public bool UseLocalSimulator { get; set; }
	}

	public class StartProfilingResult {
		public string Message { get; set; }
		public string RunId { get; set; }
	}
}
