/*
 * Asks the agent to stop profiling the run named by RunId.
 */
namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/stop-profiling")]
	public class StopProfilingMessage
	{
		public string RunId { get; set; }
	}
}
