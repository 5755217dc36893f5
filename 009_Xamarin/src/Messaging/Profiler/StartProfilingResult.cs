/*
 * Carries a message and a RunId, the key other profiler messages use.
 */
namespace Xamarin.Messaging.Profiler
{
	public class StartProfilingResult
	{
		public string Message { get; set; }

		public string RunId { get; set; }
	}
}
