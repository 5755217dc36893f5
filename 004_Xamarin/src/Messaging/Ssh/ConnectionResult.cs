/*
 * Outcome of a connection attempt: whether it connected, an optional message, and captured
 * exception info that lets a caller rethrow the failure with its original stack trace.
 */
using System.Runtime.ExceptionServices;

namespace Xamarin.Messaging.Ssh
{
    public class ConnectionResult
    {
        public ConnectionResult() { }

        public ConnectionResult(bool connected, string message = null, ExceptionDispatchInfo errorInfo = null)
        {
            IsConnected = connected;
            Message = message;
            ErrorInfo = errorInfo;
        }

        public bool IsConnected { get; set; }

        public string Message { get; set; }

        public ExceptionDispatchInfo ErrorInfo { get; set; }
    }
}
