/*
 * Names the profiler agent with a fixed name and the assembly Version; the private constructor
 * leaves Get as the only way to create one.
 */
namespace Xamarin.Messaging.Profiler
{
    public class ProfilerAgentInfo : AgentInfo
    {
        private ProfilerAgentInfo () : base ("ProfilerAgent", ThisAssembly.Version) { }

        public static ProfilerAgentInfo Get ()
            => new ProfilerAgentInfo ();
    }
}
