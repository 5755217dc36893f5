/*
 * Identifies the agent by a fixed name and ThisAssembly.Version; instances come only from Get.
 */
using System;

namespace Xamarin.Messaging.Profiler
{
	public class ProfilerAgentInfo : AgentInfo
	{
		ProfilerAgentInfo() : base("ProfilerAgent", ThisAssembly.Version)
		{
		}

		public static ProfilerAgentInfo Get()
		{
			return new ProfilerAgentInfo();
		}
	}
}
