/*
 * Describes one status update for the profiling run named by RunId. State says which of three
 * kinds it is, and each static factory sets State and copies its arguments into the fields that
 * kind uses.
 */
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler {
	public enum StatusChangedState {
		AppTerminated,
		ErrorOccurred,
		OutputReceived,
	}

	[Topic ("xp/{version}/status-changed")]
	public class StatusChangedMessage {
		public StatusChangedState State { get; set; }

		public string RunId { get; set; }

		/// <summary>
		/// Only ErrorOccurred sets this, so other kinds leave the enum's default value.
		/// </summary>
		public ProfileRunErrorKind ErrorKind { get; set; }

		/// <summary>
		/// Holds the exit message, error text or raw output, depending on State.
		/// </summary>
		public string Message { get; set; }

		public static StatusChangedMessage AppTerminated (string runId, string message)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.AppTerminated,
				RunId = runId,
				Message = message,
			};
		}

		public static StatusChangedMessage ErrorOccurred (string runId, ProfileRunErrorKind errorKind, string message)
		{
			return new StatusChangedMessage {
				State = StatusChangedState.ErrorOccurred,
				RunId = runId,
				ErrorKind = errorKind,
				Message = message,
			};
		}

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
