/*
 * Declares the central connection to a build host. ConnectAsync authenticates with a password
 * callback, SSH key information or both, and raises Connecting, Connected and Disconnected. The
 * service hands out the messaging client, topic generator, events, file manager, port forwarder
 * and SSH service, starts, stops and queries agents, and registers request handlers.
 */
using Xamarin.Messaging.Client;
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingService
	{
		event EventHandler Connected;
		event EventHandler<ConnectionData> Connecting;
		event EventHandler<ClientDisconnectedReason> Disconnected;

		bool IsConnected { get; }
		IMessagingClient MessagingClient { get; }
		ITopicGenerator TopicGenerator { get; }
		IMessagingEvents MessagingEvents { get; }
		IMessagingFileManager FileManager { get; }
		IPortForwarder Forwarder { get; }
		ISshService Ssh { get; }
		int Port { get; }
		string Address { get; }
		string Version { get; }
		string User { get; }
		string Fingerprint { get; }

		/// <summary>
		/// Takes the same host, user, credential sources and settings as the fullest ConnectAsync
		/// overload, but no cancellation token and no result.
		/// </summary>
		Task ConfigureHostAsync(string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings);
		Task<ConnectionResult> ConnectAsync(string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken);
		Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken);
		Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken);
		/// <summary>
		/// Automatic restart is off unless asked for; StopAgent and GetAgentStatus identify the
		/// agent by the same AgentInfo.
		/// </summary>
		Task StartAgentAsync(AgentInfo info, bool restartAutomatically = false);
		void StopAgent(AgentInfo info);
		AgentStatus GetAgentStatus(AgentInfo info);
		Task RegisterHandlerAsync(IRequestHandler handler);
		Task DisconnectAsync();
	}
}
