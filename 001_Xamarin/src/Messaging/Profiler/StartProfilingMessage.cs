/*
 * A request to start profiling and its reply; the reply's RunId is the same key that the stop,
 * snapshot and status messages use.
 */
using Xamarin.Messaging.Models;
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/start-profiling")]
	public class StartProfilingMessage
	{
		public int ForwardPort { get; set; }

		public ProfileOptions ProfileOptions { get; set; }

		public bool UseLocalSimulator { get; set; }
	}

	public class StartProfilingResult
	{
		public string Message { get; set; }

		public string RunId { get; set; }
	}
}
