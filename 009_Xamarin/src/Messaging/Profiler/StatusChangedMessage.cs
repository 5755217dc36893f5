/*
 * Reports a change in a run's status: the app terminated, an error occurred, or output arrived.
 * Each of the three static factories fills State, RunId and Message in one step. That means
 * callers never build a message with a mismatched State.
 */
namespace Xamarin.Messaging.Profiler
{
	public enum StatusChangedState
	{
		AppTerminated,

		ErrorOccurred,

		OutputReceived,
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
		/// The output text goes into Message, so readers must check State to tell output from error
		/// text.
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
}
