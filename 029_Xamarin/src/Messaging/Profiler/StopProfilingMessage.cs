/*
 * Asks the agent to stop the run whose id StartProfilingResult returned.
 */
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/stop-profiling")]
	public class StopProfilingMessage
	{
		public string RunId { get; set; }
	}
}
