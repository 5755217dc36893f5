/*
 * A request to end the profiling run whose id matches RunId.
 */
using Xamarin.Messaging.Models;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/stop-profiling")]
	public class StopProfilingMessage
	{
		public string RunId { get; set; }
	}
}
