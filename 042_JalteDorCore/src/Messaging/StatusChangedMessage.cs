/*
 * Builds status notices about one profiling run and sends them on the status-changed topic. Each
 * of the three factory methods sets State to match its own name and copies the run id and the text
 * into RunId and Message.
 */
namespace JalteDor.Core.Messaging
{
	using Xamarin.Messaging;

	[Topic ("xp/{version}/status-changed")]
    public class StatusChangedMessage
    {
		public StatusChangedState State { get; set; }
		public string RunId { get; set; }
		public string Message { get; set; }

		public static StatusChangedMessage AppTerminated (string runId, string message) {
			return new StatusChangedMessage {
				State = StatusChangedState.AppTerminated,
				RunId = runId,
				Message = message
			};
		}

		public static StatusChangedMessage ErrorOccurred (string runId, string message)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.ErrorOccurred,
				RunId = runId,
				Message = message
			};
		}

		/// <summary>
		/// Output text is stored in Message, the same field used for error and termination text, so
		/// only State tells them apart.
		/// </summary>
		public static StatusChangedMessage OutputReceived (string runId, string output)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.OutputReceived,
				RunId = runId,
				Message = output
			};
		}
	}

    public enum StatusChangedState { AppTerminated, ErrorOccurred, OutputReceived }
}
