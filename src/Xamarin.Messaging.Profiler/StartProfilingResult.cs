/*
 * Carries a text message and the RunId naming a profiling run.
 */
namespace Xamarin.Messaging.Profiler
{
    public class StartProfilingResult
    {
        public string Message { get; set; }
        
        public string RunId { get; set; }
    }
}
