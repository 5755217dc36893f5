/*
 * Asks the agent to take a memory snapshot of the run named by RunId.
 */
namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/take-snapshot")]
	public class TakeSnapshotMessage
	{
		public string RunId { get; set; }
	}
}
