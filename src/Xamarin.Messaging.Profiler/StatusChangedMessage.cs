/*
 * Carries one status change of a profiling run on its own topic; callers build it through three
 * factories, each fixing State and RunId and filling only the fields that state uses.
 */
using JalteDor.Core;

namespace Xamarin.Messaging.Profiler
{
    [Topic ("xp/{version}/status-changed")]
    public class StatusChangedMessage
    {
        public StatusChangedState State { get; set; }

        public string RunId { get; set; }

        /// <summary>
        /// Set only by ErrorOccurred; the other factories leave the enum's default value.
        /// </summary>
        public ProfileRunErrorKind ErrorKind { get; set; }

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

        /// <summary>
        /// The output text goes into Message, so what Message holds depends on State.
        /// </summary>
        public static StatusChangedMessage OutputReceived(string runId, string output)
        {
            return new StatusChangedMessage {
                State = StatusChangedState.OutputReceived,
                RunId = runId,
                Message = output,
            };
        }
    }
}
