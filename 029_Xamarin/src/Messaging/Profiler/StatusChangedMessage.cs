/*
 * Describes a status update the agent sends about one profiling run. Each of the three factory
 * methods sets State, RunId and Message together, so the State value tells the reader how to
 * interpret Message.
 */
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Profiler
{
	[Topic("xp/{version}/status-changed")]
	public class StatusChangedMessage
	{
		public StatusChangedState State { get; set; }
		public string RunId { get; set; }
		public string Message { get; set; }

		public static StatusChangedMessage AppTerminated(string runId, string message)
		{
			return new StatusChangedMessage {State = StatusChangedState.AppTerminated, RunId = runId, Message = message};
		}

		public static StatusChangedMessage ErrorOccurred(string runId, string message)
		{
			return new StatusChangedMessage {State = StatusChangedState.ErrorOccurred, RunId = runId, Message = message};
		}

		/// <summary>
		/// Output text goes into Message, the same field that holds termination or error text.
		/// </summary>
		public static StatusChangedMessage OutputReceived(string runId, string output)
		{
			return new StatusChangedMessage {State = StatusChangedState.OutputReceived, RunId = runId, Message = output};
		}
	}
}
