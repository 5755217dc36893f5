namespace Xamarin.Messaging.Client {
    /// <summary>
    ///     An enumeration of possible causes for client disconnection
    /// </summary>
    public enum ClientDisconnectedReason
    {
        /// <summary>
        ///     The connection was closed by the remote movile client, client or agent,
        //      the reason is not available
        /// </summary>
        RemoteDisconnected = 0,

        /// <summary>
        ///     The connection was closed on this end and any queued messages where lost
        /// </summary>
        Closed = 1,

        /// <summary>
        /// The client faile for some reason, a <see cref="ClientDisconnectedEventArgs.Error"/> 
        /// exception will be present as it has happened
        /// </summary>
        Error = 2,

        /// <summary>
        ///     The connection was closed on this end and closing it failed
        /// </summary>
        ManuallyDisconnected = 3
    }
}
