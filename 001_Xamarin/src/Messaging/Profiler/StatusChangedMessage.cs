/*
 * Status reports from the agent about one profiling run, sent on their own topic; each of the
 * three factory methods fixes one state and pairs it with the run id and a text payload.
 */
using Xamarin.Messaging.Models;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/status-changed")]
	public class StatusChangedMessage
	{
		public StatusChangedState State { get; set; }

		public string RunId { get; set; }

		/// <summary>
		/// Holds the message text for AppTerminated and ErrorOccurred, and the raw output text for
		/// OutputReceived.
		/// </summary>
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
}
