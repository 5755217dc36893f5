/*
 * Asks the agent to start profiling with these options, a forwarding port and a simulator choice.
 */
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler
{
	[Topic ("xp/{version}/start-profiling")]
	public class StartProfilingMessage
	{
		public ProfileOptions ProfileOptions { get; set; }
		public int ForwardPort { get; set; }
		public bool UseLocalSimulator { get; set; }
	}
}
