/*
 * Requests a profiling session start with the profiling options, a port to forward and the local
 * simulator choice.
 */
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler
{
    [Topic ("xp/{version}/start-profiling")]
    public class StartProfilingMessage
    {
        public int ForwardPort { get; set; }

        public ProfileOptions ProfileOptions { get; set; }

        public bool UseLocalSimulator { get; set; }
    }
}
