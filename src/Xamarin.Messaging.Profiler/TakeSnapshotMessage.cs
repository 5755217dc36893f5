/*
 * Requests a snapshot of the profiling run identified by RunId.
 */
namespace Xamarin.Messaging.Profiler
{
    [Topic ("xp/{version}/take-snapshot")]
    public class TakeSnapshotMessage
    {
        public string RunId { get; set; }
    }
}
