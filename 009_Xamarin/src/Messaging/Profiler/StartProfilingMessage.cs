/*
 * Asks the agent to start profiling with given options, port and simulator choice.
 */
namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/start-profiling")]
	public class StartProfilingMessage
	{
		public int ForwardPort { get; set; }

		public JalteDor.Core.ProfileOptions ProfileOptions { get; set; }

        public bool UseLocalSimulator { get; set; }
    }
}
