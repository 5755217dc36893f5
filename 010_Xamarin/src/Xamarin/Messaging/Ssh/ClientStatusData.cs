/*
 * Immutable notification payload that pairs a client id with its ClientStatus; both values are
 * fixed at construction and exposed through getter-only properties.
 */
namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Client statua data for state changes notifications.
    /// </summary>
    public class ClientStatusData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.ClientStatusData"/> class.
        /// </summary>
        /// <param name="clientid">Clientid.</param>
        /// <param name="status">Status.</param>
        public ClientStatusData(string clientid, ClientStatus status)
        {
            ClientId = clientid;
            // No validation is done: a null or empty client id is stored as given.
            Status = status;
        }

        /// <summary>
        /// Gets the clientid.
        /// </summary>
        /// <value>The clientid.</value>
        public string ClientId { get; }

        /// <summary>
        /// Gets the status of the agent.
        /// </summary>
        /// <value>The status.</value>
        public ClientStatus Status { get; }
    }
}
