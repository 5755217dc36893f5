/*
 * A status update about one profiling run. State tells how to read Message. Each factory method
 * sets State, RunId and Message together, so a caller cannot pair a state with the wrong fields.
 */
namespace Xamarin.Messaging.Profiler
{
	/// <summary>
	/// The numbers are set explicitly, so reordering the members keeps their values.
	/// </summary>
	public enum StatusChangedState
	{
		AppTerminated = 0,
		ErrorOccurred = 1,
		OutputReceived = 2,
	}

	[Topic ("xp/{version}/status-changed")]
	public class StatusChangedMessage
	{
		public StatusChangedState State { get; set; }
		public string RunId { get; set; }
		public string Message { get; set; }

		public static StatusChangedMessage AppTerminated (string runId, string message)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.AppTerminated,
				RunId = runId,
				Message = message,
			};
		}

		public static StatusChangedMessage ErrorOccurred (string runId, string message)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.ErrorOccurred,
				RunId = runId,
				Message = message,
			};
		}

		/// <summary>
		/// Output text goes into Message, because the class has no separate output field.
		/// </summary>
		public static StatusChangedMessage OutputReceived (string runId, string output)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.OutputReceived,
				RunId = runId,
				Message = output,
			};
		}
	}
}
