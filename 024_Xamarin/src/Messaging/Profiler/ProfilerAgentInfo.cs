/*
 * Identifies the profiler agent by a fixed name and this assembly's Version constant.
 */
namespace Xamarin.Messaging.Profiler
{
    public class ProfilerAgentInfo : AgentInfo
    {
        private ProfilerAgentInfo() : base("ProfilerAgent", ThisAssembly.Version)
        {
        }

        /// <summary>
        /// Each call builds a new, identical instance.
        /// </summary>
        public static ProfilerAgentInfo Get()
        {
            return new ProfilerAgentInfo();
        }
    }
}
