namespace Xamarin.Messaging
{
    /// <summary>
    ///     Represents an individual message status.
    /// </summary>
    public enum MessageStatus
    {
        /// <summary>
        ///     The message started sending to the server.
        /// </summary>
        Sending,

        /// <summary>
        ///     The message is being handled.
        /// </summary>
        Handling,

        /// <summary>
        ///     The message is handled.
        /// </summary>
        Handled,

        /// <summary>
        ///     The message is received.
        /// </summary>
        Received,

        /// <summary>
        ///     The message request is cancelled.
        /// </summary>
        Cancelled
    }
}
