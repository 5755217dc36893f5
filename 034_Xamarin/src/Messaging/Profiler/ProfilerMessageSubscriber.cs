/*
 * Defines the messages exchanged with the profiling agent: start, stop and snapshot requests are
 * bound to topics holding a {version} placeholder, StartProfilingResult answers a start, and
 * StatusChangedMessage reports one of three states for a run through its factory methods. The
 * RunId string ties a run's result, later requests and notices together, and ProfilerAgentInfo
 * names the agent with ThisAssembly.Version.
 */
using System;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Common;
using Xamarin.Messaging.Messages;
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/start-profiling")]
	public class StartProfilingMessage
	{
		public int ForwardPort { get; set; }
		public bool UseLocalSimulator { get; set; }
		public ProfileOptions ProfileOptions { get; set; }
	}

	public class StartProfilingResult
	{
		public string RunId { get; set; }
		public string Message { get; set; }
	}

	[Topic("xp/{version}/stop-profiling")]
	public class StopProfilingMessage
	{
		public string RunId { get; set; }
	}

	[Topic("xp/{version}/take-snapshot")]
	public class TakeSnapshotMessage
	{
		public string RunId { get; set; }
	}

	[Topic("xp/{version}/status-changed")]
	public class StatusChangedMessage
	{
		public StatusChangedState State { get; set; }
		public string RunId { get; set; }
		public string Message { get; set; }

		public static StatusChangedMessage AppTerminated(string runId, string message)
		{
			return new StatusChangedMessage
			{
				State = StatusChangedState.AppTerminated,
				RunId = runId,
				Message = message
			};
		}

		public static StatusChangedMessage ErrorOccurred(string runId, string message)
		{
			return new StatusChangedMessage
			{
				State = StatusChangedState.ErrorOccurred,
				RunId = runId,
				Message = message
			};
		}

		/// <summary>
		/// Output text goes into Message, the same field that carries error and termination text,
		/// so State is what tells them apart.
		/// </summary>
		public static StatusChangedMessage OutputReceived(string runId, string output)
		{
			return new StatusChangedMessage
			{
				State = StatusChangedState.OutputReceived,
				RunId = runId,
				Message = output
			};
		}
	}

	public enum StatusChangedState
	{
		AppTerminated,
		ErrorOccurred,
		OutputReceived
	}

	public class ProfilerAgentInfo : AgentInfo
	{
		/// <summary>
		/// Private, so instances come only from Get, which builds a new one on each call.
		/// </summary>
		private ProfilerAgentInfo() : base("ProfilerAgent", ThisAssembly.Version)
		{
		}

		public static ProfilerAgentInfo Get()
		{
			return new ProfilerAgentInfo();
		}
	}
}
