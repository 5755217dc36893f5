/*
 * Request to stop the profiling run named by RunId.
 */
namespace Xamarin.Messaging.Profiler {
	[Topic ("xp/{version}/stop-profiling")]
	public class StopProfilingMessage {
		public string RunId { get; set; }
	}
}
