/*
 * Central contract for a remote session. It connects with a password callback, key information or
 * both, and then exposes the messaging client, topic generator, file manager, port forwarder and
 * SSH service tied to that connection. Connecting, connected, agent status and disconnect events
 * report the session's life, and Disconnected carries a ClientDisconnectedReason.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Ssh
{
    public interface IMessagingService
    {
        event EventHandler<ConnectionData> Connecting;
        event EventHandler Connected;
        event EventHandler<AgentStatusData> AgentStatusChanged;
        event EventHandler<ClientDisconnectedReason> Disconnected;

        bool IsConnected { get; }
        IMessagingClient MessagingClient { get; }
        ITopicGenerator TopicGenerator { get; }
        IMessagingFileManager FileManager { get; }
        IPortForwarder Forwarder { get; }
        ISshService Ssh { get; }

        int Port { get; }
        string Address { get; }
        string Version { get; }
        string User { get; }
        string Fingerprint { get; }

        /// <summary>
        /// The three overloads differ only in their credentials: an ISshInformationProvider, a
        /// SecureString password callback, or both. Each takes ConnectionSettings and a
        /// cancellation token and yields a ConnectionResult.
        /// </summary>
        Task<ConnectionResult> ConnectAsync(string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken);
        Task<ConnectionResult> ConnectAsync(string address, string user, Func<System.Security.SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken);
        Task<ConnectionResult> ConnectAsync(string address, string user, Func<System.Security.SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken);

        /// <summary>
        /// Agents are identified by AgentInfo. Starting is asynchronous and yields a success flag,
        /// while stopping and status queries are synchronous.
        /// </summary>
        Task<bool> StartAgentAsync(AgentInfo info);
        void StopAgent(AgentInfo info);
        AgentStatus GetAgentStatus(AgentInfo info);

        Task RegisterHandlerAsync(IRequestHandler handler);

        Task DisconnectAsync();
    }
}
