/*
 * Identifies the profiler agent by a fixed name and this assembly's Version.
 */
using System;
namespace Xamarin.Messaging.Profiler
{
	public class ProfilerAgentInfo : AgentInfo
	{
		private ProfilerAgentInfo () : base ("ProfilerAgent", $"{ThisAssembly.Version}") { }

		public static ProfilerAgentInfo Get() => new ProfilerAgentInfo();
	}
}
