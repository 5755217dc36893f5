/*
 * Requests a snapshot of the profiling run identified by RunId.
 */
namespace JalteDor.Core.Messaging
{
    using Xamarin.Messaging;

    [Topic("xp/{version}/take-snapshot")]
    public class TakeSnapshotMessage
    {
        public string RunId { get; set; }
    }
}
