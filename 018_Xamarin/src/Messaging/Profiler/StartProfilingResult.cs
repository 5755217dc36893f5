/*
 * Reply to a start request; RunId is what later stop, snapshot and status messages carry.
 */
namespace Xamarin.Messaging.Profiler
{
	public class StartProfilingResult
	{
		public string Message { get; set; }
		public string RunId { get; set; }
	}
}
