/*
 * Asks to stop the profiling run identified by RunId.
 */
namespace JalteDor.Core.Messaging
{
	using Xamarin.Messaging;

	[Topic ("xp/{version}/stop-profiling")]
	public class StopProfilingMessage
	{
		public string RunId { get; set; }
	}
}
