using System.Net;
using System.Net.Sockets;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Contains information related to the connection of the server host
    /// </summary>
    public class ConnectionData
    {
        /// <summary>
        /// Gets or sets the server name.
        /// </summary>
        /// <value>The host.</value>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the end point.
        /// </summary>
        /// <value>The address.</value>
        public IPAddress Address { get; set; }

        /// <summary>
        /// Gets or sets the SSH port used for the connection.
        /// </summary>
        /// <value>The user.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>The user.</value>
        public string User { get; set; }

    }
}
