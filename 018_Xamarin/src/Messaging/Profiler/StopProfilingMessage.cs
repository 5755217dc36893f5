/*
 * Asks the agent to stop the run named by RunId.
 */
using Xamarin.Messaging;

namespace Xamarin.Messaging.Profiler
{
	[Topic ("xp/{version}/stop-profiling")]
	public class StopProfilingMessage
	{
		public string RunId { get; set; }
	}
}
