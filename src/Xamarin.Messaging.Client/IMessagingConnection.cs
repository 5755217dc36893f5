using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     An interface for a LE messaging client wrapping a MQTT client
    /// </summary>
    public interface IMessagingConnection : IDisposable
    {
        /// <summary>
        ///     Event triggered when a client is disconnected
        /// </summary>
        /// <remarks>
        ///     This can be caused by a normal disconnection, an unexpected termination of the connection or 
        ///     an error.
        /// </remarks>
        event EventHandler<ClientDisconnectedEventArgs> Disconnected;

        /// <summary>
        ///     Gets a value indicating whether this client is connected to its parent connection.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        ///     Connects to the underlying connection
        /// </summary>
        /// <param name="cleanSession">Clean state for the session, used to reply missed messages</param>
        /// <returns>The connected messaging client</returns>
        Task<IMessagingClient> ConnectAsync(bool cleanSession = false);

        /// <summary>
        ///     Disconnects from the parent connection
        /// </summary>
        /// <returns>An awaitable task for the requested operation</returns>
        Task DisconnectAsync();

        /// <summary>
        ///     Gets an <see cref="IMessagingClient"/> to work with
        /// </summary>
        IMessagingClient Client { get; }
    }
}
