/*
 * Outcome of a connection attempt: whether it connected, an optional message, and the captured
 * exception if one occurred. All properties are settable, so callers can also fill in a result
 * built with the parameterless constructor.
 */
using System.Runtime.ExceptionServices;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Storage connection result data and errors that could have been occurred during the connection attempt.
    /// </summary>
    public class ConnectionResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionResult"/> class.
        /// </summary>
        public ConnectionResult() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionResult"/> class.
        /// </summary>
        public ConnectionResult(bool connected, string message = null, ExceptionDispatchInfo errorInfo = null)
        {
            // Message and ErrorInfo default to null, and the parameterless constructor also leaves
            // IsConnected false.
            IsConnected = connected;
            Message = message;
            // ExceptionDispatchInfo lets a caller rethrow the captured exception later with its
            // original stack trace by calling Throw.
            ErrorInfo = errorInfo;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// Gets the error information if an exception ocurred during trying to conect by the Messaging Service.'
        /// </summary>
        public ExceptionDispatchInfo ErrorInfo { get; set; }
    }
}
