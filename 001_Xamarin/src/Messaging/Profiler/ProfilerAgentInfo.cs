/*
 * The private constructor fixes the agent name and version; Get returns a new instance on each
 * call.
 */
using Xamarin.Messaging.Models;

namespace Xamarin.Messaging.Profiler
{
	public class ProfilerAgentInfo : AgentInfo
	{
		ProfilerAgentInfo()
			: base("ProfilerAgent", "1.5.4.11")
		{
		}

		public static ProfilerAgentInfo Get()
		{
			return new ProfilerAgentInfo();
		}
	}
}
