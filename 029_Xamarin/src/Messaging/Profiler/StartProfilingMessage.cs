/*
 * Defines the request that starts a profiling run, with a forwarded port, options and a simulator
 * flag, and its reply.
 */
using Xamarin.Messaging.Client;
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
		/// <summary>
		/// The id that later stop and snapshot requests send back.
		/// </summary>
		public string RunId { get; set; }
	}
}
