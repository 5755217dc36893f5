/*
 * Describes the profiler agent by the fixed name "ProfilerAgent" and this assembly's Version. The
 * private constructor forces callers through Get, which builds a new instance on each call.
 */
using System;

namespace Xamarin.Messaging.Profiler
{
	/// <summary>
	/// Profiler agent info.
	/// </summary>
	public class ProfilerAgentInfo : AgentInfo
	{
		private ProfilerAgentInfo() : base("ProfilerAgent", ThisAssembly.Version)
		{
		}

		/// <summary>
		/// Creates a new instance of the agentInfo.
		/// </summary>
		/// <returns>The agent info.</returns>
		public static ProfilerAgentInfo Get()
		{
			return new ProfilerAgentInfo();
		}
	}
}
