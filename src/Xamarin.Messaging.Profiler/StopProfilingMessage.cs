/*
 * Requests that the profiling run identified by RunId be stopped.
 */
namespace Xamarin.Messaging.Profiler
{
    [Topic ("xp/{version}/stop-profiling")]
    public class StopProfilingMessage
    {
        public string RunId { get; set; }
    }
}
