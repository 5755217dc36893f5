/*
 * Asks the agent for a memory snapshot of the run named by RunId.
 */
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/take-snapshot")]
	public class TakeSnapshotMessage
	{
		public string RunId { get; set; }
	}
}
