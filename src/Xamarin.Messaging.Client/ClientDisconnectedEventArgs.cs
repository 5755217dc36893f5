using System;

namespace Xamarin.Messaging.Client
{
    public class ClientDisconnectedEventArgs : EventArgs
    {
        public ClientDisconnectedEventArgs(ClientDisconnectedReason reason, string message = null)
        {
            this.Reason = reason;
            this.Message = message;
        }

        /// <summary>
        /// Gets the reason why the client was disconnected.
        /// </summary>
        public ClientDisconnectedReason Reason { get; private set; }

        /// <summary>
        /// If connecting has failed an underlying error message is available.
        /// </summary>
        public string Message { get; private set; }
    }
}
