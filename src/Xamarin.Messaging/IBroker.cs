using System;
using System.Collections.Generic;

namespace Xamarin.Messaging
{
    /// <summary>
    /// MQTT Broker interface. Provides access to broker state and events.
    /// </summary>
    public interface IBroker
    {
        /// <summary>
        /// Raised when a client connects to the broker.
        /// </summary>
        event EventHandler<string> ClientConnected;

        /// <summary>
        /// Raised when the underlying protocol indicates a message delivery failure.
        /// </summary>
        event EventHandler<MessageUndelivered> MessageUndelivered;

        /// <summary>
        /// Raised when a client is disconnected from the broker.
        /// </summary>
        event EventHandler<string> ClientDisconnected;

        /// <summary>
        /// Raised when the broker is stopped.
        /// </summary>
        event EventHandler Stopped;

        /// <summary>
        /// Gets the port the broker is listening on.
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Clients currently connected to the broker.
        /// </summary>
        IEnumerable<string> ActiveClients { get; }

        /// <summary>
        /// Whether or not the broker is running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Starts the broker.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the broker.
        /// </summary>
        void Stop();
    }
}
