namespace Xamarin.Messaging
{
    /// <summary>
    ///     Represents the connection status of a client.
    /// </summary>
    public enum ClientStatus
    {
        /// <summary>
        ///     The client is connected.
        /// </summary>
        Connected,

        /// <summary>
        ///     The client is disconnecfted.
        /// </summary>
        Disconnected
    }
}
