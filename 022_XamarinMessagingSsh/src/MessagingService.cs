/*
 * Connects to a remote host over SSH, can install and start a message broker there on a chosen TCP
 * port, and then joins it as an MQTT client through a connection factory that dials 127.0.0.1.
 * ConnectAsync stores the host, user, credentials providers and settings, builds the SSH
 * connection and the shared SshCommands, checks the Xcode license, and hands off to
 * ConnectMqttAsync. ConnectMqttAsync registers the remembered request handlers and seeds agent
 * statuses. The agent methods, CreateAgentCommands and CreateBrokerCommands depend on the
 * settings, port and commands that ConnectAsync leaves behind. Status lives in concurrent
 * dictionaries keyed by client id, fed by messaging events. Disconnect callbacks can trigger
 * ReconnectAsync or restart agents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet.Common;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Common;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Messages;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	///     Xamarin messaging service implementation.
	///     This implementation uses a MQTT broker with a SSH forwarder.
	/// </summary>
	public class MessagingService : IMessagingService
	{
		#region Fields

		private static readonly ITracer tracer = Tracer.Get<MessagingService> ();
		/// <summary>
		/// The three locks are static, so connect, disconnect and handler registration are
		/// serialized across every MessagingService instance in the process, not just this one.
		/// </summary>
		private static readonly AsyncLock asyncConnectLockObject = new AsyncLock ();
		private static readonly AsyncLock asyncDisconnectLockObject = new AsyncLock ();
		private static readonly AsyncLock asyncHandlersLockObject = new AsyncLock ();
		/// <summary>
		/// Matches a string made only of ASCII letters; GenerateClientId applies it one character
		/// at a time.
		/// </summary>
		private static readonly Regex ValidClientIdLettersRegex = new Regex ("^[a-zA-Z]+$");
		/// <summary>
		/// Remembered so that every ConnectMqttAsync can register them again on the new
		/// connection's handler manager.
		/// </summary>
		private readonly IList<IRequestHandler> requestHandlers;
		private readonly SshService sshService;
		private readonly IMessagingEvents messagingEvents;
		private readonly MessagingFileManager fileManager;
		/// <summary>
		/// Latest status per client id. OnConnected and OnConnectionDisconnected clear it, and
		/// GetAgentStatus inserts Unknown for ids it has not seen.
		/// </summary>
		private ConcurrentDictionary<string, AgentStatus> clientsStatus = new ConcurrentDictionary<string, AgentStatus>();
		/// <summary>
		/// Agents that reached the end of StartAgentAsync, keyed by ClientId, so
		/// OnClientStatusChanged can map a client id back to its AgentInfo; GetOrAdd keeps the
		/// first AgentInfo seen for an id.
		/// </summary>
		private ConcurrentDictionary<string, AgentInfo> agents = new ConcurrentDictionary<string, AgentInfo>();
		/// <summary>
		/// Agents started with restartAutomatically; nothing in this class removes them, so they
		/// are restarted after each client disconnect or each reconnect that starts a new broker.
		/// </summary>
		private ConcurrentDictionary<string, AgentInfo> agentsToBeRestarted = new ConcurrentDictionary<string, AgentInfo>();
		/// <summary>
		/// Built once per instance from the process id and construction time, and passed unchanged
		/// to every broker and agent start.
		/// </summary>
		private StartOptions startOptions = new StartOptions { Id = Process.GetCurrentProcess ().Id.ToString (), DateTime = DateTime.Now };
		/// <summary>
		/// Cached by GenerateClientId; once set it is reused for every later connection of this
		/// instance.
		/// </summary>
		private string clientId;
		private string host;
		private IPEndPoint endpoint;
		/// <summary>
		/// Chosen anew by PortForwarder.GetAvailablePort on each ConnectAsync and used for the SSH
		/// connection, broker and agent starts, and the IsBrokerRunning probe.
		/// </summary>
		private int remoteTcpPort;
		private string user;
		/// <summary>
		/// The providers and settings below are kept so ReconnectAsync can replay ConnectAsync with
		/// the same credentials.
		/// </summary>
		private Func<SecureString> currentPasswordProvider;
		private ISshInformationProvider currentSshInformationProvider;
		private ConnectionSettings settings;
		/// <summary>
		/// Becomes true after the first successful MQTT connect; ReconnectAsync throws until then,
		/// and nothing here sets it back to false.
		/// </summary>
		private bool reconectEnabled;
		private SshMessagingConnection connection;
		private SshCommands sshCommands;
		/// <summary>
		/// Created for each MQTT connection and disposed by DisconnectAsync; RegisterHandlerAsync
		/// forwards handlers only while it is non-null.
		/// </summary>
		private MessageHandlerManager messageHandlerManager;

		// MQTT
		private static readonly int defaultKeepAliveSecs = 10;
		/// <summary>
		/// Seconds for the MQTT keep-alive (when enabled) and for the MQTT and messaging wait
		/// timeouts.
		/// </summary>
		private static readonly int defaultWaitingTimeoutSecs = 10;

		#endregion

		#region Constructors

		/// <summary>
		///     Initializes a new instance of the <see cref="MessagingService" /> class.
		/// </summary>
		public MessagingService () : this (MessagingEventsFactory.Default)
		{
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="MessagingService" /> class.
		/// </summary>
		/// <param name="messagingEventsFactory">The messaging events.</param>
		public MessagingService (IMessagingEventsFactory messagingEventsFactory)
		{
			this.requestHandlers = new List<IRequestHandler> ();
			this.sshService = new SshService ();
			this.messagingEvents = messagingEventsFactory.CreateMessagingEvents (this);
			// Routes agent status events through UpdateAgentStatus so the status map, the trace
			// and AgentStatusChanged stay in step.
			this.messagingEvents.AgentStatusChanged += (sender, e) => {
				this.UpdateAgentStatus (e.Agent, e.Status);
			};
			// Client status changes drive status resets and the automatic agent restart in
			// OnClientStatusChanged.
			this.messagingEvents.ClientStatusChanged += this.OnClientStatusChanged;
				#pragma warning disable 612
			this.fileManager = new MessagingFileManager ();
				#pragma warning restore 612
			this.TopicGenerator = new TopicGenerator ();
		}
		#endregion

		#region Events

		/// <summary>
		///     Occurs when the service is connecting.
		/// </summary>
		public event EventHandler<ConnectionData> Connecting;

		/// <summary>
		///     Occurs when the service is Connected.
		/// </summary>
		public event EventHandler Connected;

		/// <summary>
		///     Triggers agent statuses.
		/// </summary>
		public event EventHandler<AgentStatusData> AgentStatusChanged;

		/// <summary>
		///     Occurs when the disconnected.
		/// </summary>
		public event EventHandler<ClientDisconnectedReason> Disconnected;
		#endregion

		#region IMessagingService Implementation

		#region Properties

		/// <summary>
		///     Gets the a value indicating if is connected.
		///     It doesn't mean that this instance has client connected to the broker, just that the machine/s have been connected
		///     with SSH.
		/// </summary>
		/// <value>
		///     True if is connected; otherwise, false.
		/// </value>
		public bool IsConnected
		{
			// False before the first ConnectAsync and after the current connection drops; only the
			// connection object decides.
			get { return this.connection != null && this.connection.IsConnected; }
		}

		/// <summary>
		///     Gets the messaging client.
		/// </summary>
		/// <value>
		///     The messaging client.
		/// </value>
		public IMessagingClient MessagingClient
		{
			// Null until ConnectAsync has created a connection.
			get { return this.connection?.Client; }
		}

		/// <summary>
		///     Gets the topic generator.
		/// </summary>
		/// <value>
		///     The topic generator.
		/// </value>
		public ITopicGenerator TopicGenerator { get; }

		/// <summary>
		///     Gets the file manager.
		/// </summary>
		/// <value>
		///     The file manager.
		/// </value>
		[Obsolete ("This property has been deprecated, and only kept because of the deprecated IMessagingService interface.", false)]
		public IMessagingFileManager FileManager
		{
			get { return this.fileManager; }
		}

		/// <summary>
		///     Gets the port forwarder.
		/// </summary>
		/// <value>
		///     The TCP forwarder.
		/// </value>
		public IPortForwarder Forwarder
		{
			get { return this.connection?.Forwarder; }
		}

		/// <summary>
		///     Gets the SSH service.
		/// </summary>
		/// <value>
		///     The SSH service.
		/// </value>
		public ISshService Ssh
		{
			get { return this.sshService; }
		}

		/// <summary>
		///     Gets the Xamarin Messaging port.
		/// </summary>
		/// <value>
		///     The Xamarin Messaging port.
		/// </value>
		public int Port
		{
			get { return this.remoteTcpPort; }
		}

		/// <summary>
		///     Gets the Xamarin Messaging host.
		/// </summary>
		/// <value>
		///     The Xamarin Messaging host.
		/// </value>
		public string Address
		{
			// Prefers the host name when DNS resolves it, otherwise the resolved endpoint's IP;
			// UseHostName performs a DNS lookup on every read.
			get { return this.UseHostName() ? this.host : this.endpoint.Address.ToString(); }
		}

		/// <summary>
		///     Gets the Xamarin Messaging version.
		/// </summary>
		/// <value>
		///     The Xamarin Messaging version.
		/// </value>
		public string Version
		{
			// This string is also the broker version that StartBrokerAsync verifies, installs and
			// starts.
			get { return "1.1.6.40"; }
		}

		/// <summary>
		///     Gets the user used to connect with Xamarin Messaging.
		/// </summary>
		/// <value>
		///     The Xamarin Messaging user.
		/// </value>
		public string User
		{
			get { return this.user; }
		}

		/// <summary>
		///     Gets the SSH Fingerprint.
		/// </summary>
		/// <value>
		///     The SSH Fingerprint.
		/// </value>
		public string Fingerprint
		{
			get { return this.connection?.Fingerprint; }
		}

		/// <summary>
		///     Gets the SSH messaging connection in use.
		/// </summary>
		/// <value>
		///     The SSH messaging connection.
		/// </value>
		public SshMessagingConnection SshMessagingConnection
		{
			get { return this.connection; }
		}
		#endregion

		#region Methods

		/// <summary>
		///     Configures the XamarinMessaging agents in the host specified.
		/// </summary>
		/// <param name="address">The hostname or IP address.</param>
		/// <param name="user">The user.</param>
		/// <param name="passwordProvider">
		///     The password provider.
		///     It cannot be null.
		/// </param>
		/// <param name="sshInformationProvider">The SSH information provider.</param>
		/// <param name="settings">The settings.</param>
		/// <exception cref="ArgumentNullException">
		///     host
		///     or
		///     user
		///     or
		///     passwordProvider
		///     or
		///     settings
		/// </exception>
		/// <exception cref="MessagingException">
		///     address must be valid or resolvable.
		///     or
		///     An error occurred while trying to authenticate a user '{0}'.
		///     or
		///     Unhandled error occurred while configuring the host: user '{0}'.
		/// </exception>
		[SuppressMessage ("ReSharper", "UnusedParameter.Local", Justification = "Needed due to compiler method resolution.")]
		public async Task ConfigureHostAsync (string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings)
		{
			// We cannot change anything if it's already connected.
			if (this.IsConnected)
			{
				// Unlocked fast path; the check is repeated inside the lock because another caller
				// may connect while this one waits.
				return;
			}

			using (await asyncConnectLockObject.LockAsync ())
			{
				if (this.IsConnected)
				{
					return;
				}

				try
				{
					// The connection built here is local and never stored in this.connection, so
					// IsConnected stays false once the keys are generated and it is disconnected.
					int port = PortForwarder.GetAvailablePort (settings);
					string hostToConnect = IPEndPointParser.GetAddressOrHost (address);
					IPEndPoint endpointToConnect = await IPEndPointParser.GetRemoteEndpointAsync (hostToConnect).ConfigureAwait (false);
					// A null endpoint means the address could not be resolved; unlike
					// ConnectAsync, this method throws instead of returning a failed result.
					if (endpointToConnect == null)
					{
						// ReSharper disable once NotResolvedInText
						throw new MessagingException (string.Format (Resources.MessagingService_Connect_Address_Error, hostToConnect));
					}

					// Create the connection.
					SshMessagingConnection connection = new SshMessagingConnection (hostToConnect, endpointToConnect.Port, user, port, passwordProvider);

					try
					{
						// Connect with SSH.
						connection.ConnectSsh (false);

						// Generate the SSh keys.
						SshKeysGenerator sshKeysGenerator = new SshKeysGenerator (connection, sshInformationProvider);
						await sshKeysGenerator.GenerateSshKeysAsync ().ConfigureAwait (false);

						// Disconnect.
						await connection.DisconnectAsync ().ConfigureAwait (false);
					}
					catch
					{
						if (connection.IsConnected)
						{
							await connection.DisconnectAsync ().ConfigureAwait (false);
						}
						throw;
					}
				}
				catch (SshAuthenticationException exception)
				{
					// Authentication failures are rewrapped with the user name in the message; the
					// original exception is kept as the inner exception.
					string exceptionMessage = string.Format (Resources.MessagingService_ConfigureHost_Authentication_Error, user);
					throw new MessagingAuthenticationException (exceptionMessage, exception, false);
				}
				catch (SshKeysGenerationException)
				{
					// These exception types, including the unresolved-address MessagingException
					// thrown above, reach the caller unchanged; any other exception is wrapped
					// below.
					throw;
				}
				catch (UserNotLoggedInException)
				{
					throw;
				}
				catch (MessagingException)
				{
					throw;
				}
				catch (Exception exception)
				{
					string exceptionMessage = string.Format (Resources.MessagingService_ConfigureHost_Unhandled_Error, user);
					throw new MessagingException (exceptionMessage, exception);
				}
			}
		}


		/// <summary>
		///     Connects Xamarin Messaging with the XamarinMessaging agent in the host specified.
		/// </summary>
		/// <param name="address">The hostname or IP address.</param>
		/// <param name="user">The user.</param>
		/// <param name="sshInformationProvider">The SSH information provider.</param>
		/// <param name="settings">The connection settings.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>
		///     The connection result.
		/// </returns>
		[SuppressMessage ("ReSharper", "UnusedParameter.Local", Justification = "Needed due to compiler method resolution.")]
		public Task<ConnectionResult> ConnectAsync (string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
		{
			// Passes a null password provider so the SSH information provider is the only
			// credential source.
			return this.ConnectAsync (address, user, null, sshInformationProvider, settings, cancellationToken);
		}

		/// <summary>
		///     Connects Xamarin Messaging with the XamarinMessaging agent in the host specified.
		/// </summary>
		/// <param name="address">The hostname or IP address.</param>
		/// <param name="user">The user.</param>
		/// <param name="passwordProvider">
		///     The password provider.
		///     Pass null if password is not required.
		/// </param>
		/// <param name="settings">The connection settings.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>
		///     The connection result.
		/// </returns>
		[SuppressMessage ("ReSharper", "UnusedParameter.Local", Justification = "Needed due to compiler method resolution.")]
		public Task<ConnectionResult> ConnectAsync (string address, string user, Func<SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken)
		{
			// Passes a null SSH information provider, so GetMessagingConnection takes its
			// password-based constructor.
			return this.ConnectAsync (address, user, passwordProvider, null, settings, cancellationToken);
		}

		/// <summary>
		///     Connects Xamarin Messaging stack with the XamarinMessaging agent in the host specified.
		/// </summary>
		/// <param name="address">The hostname or IP address.</param>
		/// <param name="user">The user.</param>
		/// <param name="passwordProvider">
		///     The password provider.
		///     Pass null if password is not required.
		/// </param>
		/// <param name="sshInformationProvider">The SSH information provider.</param>
		/// <param name="settings">The connection settings.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>
		///     The connection result.
		/// </returns>
		[SuppressMessage ("ReSharper", "UnusedParameter.Local", Justification = "Needed due to compiler method resolution.")]
		[SuppressMessage ("ReSharper", "FunctionComplexityOverflow", Justification = "Needed due to how this method need to interact with the root Xamarin Messaging agent.")]
		public async Task<ConnectionResult> ConnectAsync (string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
		{
			// Resolution happens before the lock, so a slow DNS lookup does not block other
			// connect calls.
			string hostToConnect = IPEndPointParser.GetAddressOrHost (address);
			tracer.UserInfo (Resources.MessagingService_Connecting, hostToConnect);
			IPEndPoint endpointToConnect = await IPEndPointParser.GetRemoteEndpointAsync (hostToConnect).ConfigureAwait (false);
			// An unresolvable address yields a failed result with a message rather than an
			// exception.
			if (endpointToConnect == null)
			{
				return new ConnectionResult
				{
					IsConnected = false,
					Message = string.Format (Resources.MessagingService_Connect_Address_Error, address),
				};
			}

			// Check if there's an existing connection before doing anything
			if (this.IsConnected && this.endpoint.Equals (endpointToConnect))
			{
				return new ConnectionResult { IsConnected = this.IsConnected };
			}

			// Cancellation here throws to the caller; after the try begins, the catch-all turns
			// cancellation into a failed result with ErrorInfo.
			cancellationToken.ThrowIfCancellationRequested ();

			// Connect
			using (await asyncConnectLockObject.LockAsync ())
			{
				// Subscribers of Connecting run synchronously while the connect lock is held.
				this.NotifyConnectingState (new ConnectionData
				{
					Host = hostToConnect,
					Address = endpointToConnect.Address,
					Port = endpointToConnect.Port,
					User = user
				});
				// State is stored before anything can fail, so Address and ReconnectAsync see the
				// new host and credentials even if this attempt fails.
				this.host = hostToConnect;
				this.endpoint = endpointToConnect;
				this.user = user;
				this.currentPasswordProvider = passwordProvider;
				this.currentSshInformationProvider = sshInformationProvider;
				this.settings = settings;
				// After the first call GenerateClientId returns the cached id, so the {client}
				// replacement and the ClientIdPrefix in later settings do not change.
				string clientId = this.GenerateClientId (settings);

				this.TopicGenerator.AddReplacement ("{client}", clientId);
				try
				{
					// If it's connected, forcefully send a disconnect.
					// Cannot use DisconnectAsync wait for message propagation because at this point, the handshake  hasn't been done.
					if (this.IsConnected)
					{
						await this.connection.DisconnectAsync ().ConfigureAwait (false);
					}

					cancellationToken.ThrowIfCancellationRequested ();

					// Get a random port for the TCP forwarding
					this.remoteTcpPort = PortForwarder.GetAvailablePort (settings);

					// Create the connection
					this.connection = this.GetMessagingConnection (passwordProvider, sshInformationProvider);

					// Only connect ssh without starting the internal process or connecting MQTT.
					this.connection.ConnectSsh (!settings.ConnectSshOnly);

					// An SSH connect that fails without an exception returns a failure with no
					// message.
					if (!this.connection.IsConnected)
					{
						return new ConnectionResult (false, null, null);
					}

					// The new SshCommands wraps this connection and is shared by the file manager,
					// the SSH service and the agent and broker commands, so all of them are
					// rebuilt on each connect.
					this.sshCommands = new SshCommands (new SshCommandRunner (this.connection));

					// Initialize the file manager
					#pragma warning disable 612
					this.fileManager.Initialize (this.connection, this.sshCommands);
					#pragma warning restore 612

					// Initialize the SSH service.
					AgentCommands agentCommands = this.CreateAgentCommands ();
					// CreateAgentCommands reads this.settings and this.sshCommands, both assigned
					// above.
					this.sshService.Initialize (this.connection, agentCommands, this.sshCommands);

					// Do nothing else if only connecting SSH without starting the internal process or MQTT client.
					if (settings.ConnectSshOnly)
					{
						// In SSH-only mode Connected is raised without MQTT, and clientsStatus is
						// not reset.
						this.NotifyConnectedState ();
						return new ConnectionResult (this.connection.IsConnected, null, null);
					}

					// Xcode license should be accepted.
					await this.ValidateXcodeLicenseAsync ().ConfigureAwait (false);

					// A cancellation thrown here lands in the catch-all, which disconnects and
					// returns the exception in ErrorInfo.
					cancellationToken.ThrowIfCancellationRequested ();

					// Connect with the MQTT agent running remotely.
					ConnectionResult underlyingConnectionResult = await this.ConnectMqttAsync ().ConfigureAwait (false);
					// A failed MQTT connect also drops SSH through DisconnectAsync, so IsConnected
					// reports false afterwards.
					if (!underlyingConnectionResult.IsConnected)
					{
						// Disconnect if not connected to properly set up client.
						await this.DisconnectAsync ().ConfigureAwait (false);
					}
					return underlyingConnectionResult;
				}
				catch (SshAuthenticationException exception)
				{
					// The message is built before DisconnectAsync; at this point
					// currentSshInformationProvider and the parameter are the same provider.
					string message = this.GetAuthenticationErrorMessage (exception, sshInformationProvider);

					await this.DisconnectAsync ().ConfigureAwait (false);

					// ReSharper disable once AssignNullToNotNullAttribute
					MessagingAuthenticationException authenticationException = new MessagingAuthenticationException (message, exception, this.currentSshInformationProvider != null);
					// Errors are captured in ErrorInfo rather than thrown, so callers must inspect
					// the result; ExceptionDispatchInfo keeps the original stack trace for a later
					// rethrow.
					return new ConnectionResult { IsConnected = false, ErrorInfo = ExceptionDispatchInfo.Capture (authenticationException) };
				}
				catch (Exception exception)
				{
					// Also covers XcodeLicenseException and failures from the broker start or MQTT
					// setup.
					await this.DisconnectAsync ().ConfigureAwait (false);
					return new ConnectionResult { IsConnected = false, ErrorInfo = ExceptionDispatchInfo.Capture (exception) };
				}
			}
		}

		/// <summary>
		///     Starts an agent.
		/// </summary>
		/// <param name="agentInfo">The agent information.</param>
		/// <param name="restartAutomatically">
		///     if set to <c>true</c> agent is restarted every time we need, if <c>false</c> agent is
		///     stopped.
		/// </param>
		public async Task StartAgentAsync (AgentInfo agentInfo, bool restartAutomatically = false)
		{
			// When not connected it returns silently, and the agent is not recorded for status
			// mapping or restart.
			if (!this.IsConnected)
			{
				return;
			}

			// For an unseen client id this inserts Unknown into clientsStatus.
			AgentStatus agentStatus = this.GetAgentStatus (agentInfo);

			// Cannot install or start agent while it is being installed or starting
			while (agentStatus == AgentStatus.Starting || agentStatus == AgentStatus.Installing)
			{
				// Polls every 50 ms until another install or start moves the status out of
				// Starting or Installing, for example to Stopped after a failed start.
				tracer.UserVerbose (Resources.MessagingService_StartAgentWaiting, agentInfo.DisplayName, agentStatus.ToString (), AgentStatus.Running.ToString ());
				await Task.Delay (50);
				agentStatus = this.GetAgentStatus (agentInfo);
			}

			// Agent already running
			if (agentStatus == AgentStatus.Running)
			{
				// Returns before the registration at the end, so restartAutomatically has no
				// effect for an agent that is already running.
				return;
			}

			AgentCommands agentCommands = this.CreateAgentCommands ();

			// Install the agent
			bool installed = await agentCommands.VerifyInstallationAsync (agentInfo).ConfigureAwait (false);
			if (!installed)
			{
				// Status goes Installing, then Starting here; Running is not set in this method
				// and arrives later through the status events.
				this.UpdateAgentStatus (agentInfo, AgentStatus.Installing);
				installed = await agentCommands.InstallAsync (agentInfo, true).ConfigureAwait (false);
			}

			if (installed)
			{
				// Start the agent
				this.UpdateAgentStatus (agentInfo, AgentStatus.Starting);
				try
				{
					// For example, StartProcessTimeoutSecs = 30 gives 30000 ms.
					int timeoutMs = this.settings.StartProcessTimeoutSecs * 1000;
					await agentCommands.StartProcessAsync (agentInfo, this.remoteTcpPort, timeoutMs, this.startOptions).ConfigureAwait (false);
				}
				catch
				{
					// Resetting to Stopped releases any caller stuck in the wait loop above; the
					// exception is rethrown and the registration below is skipped.
					this.UpdateAgentStatus (agentInfo, AgentStatus.Stopped);
					throw;
				}
			}
			else
			{
				// An install failure is only traced, and the agent is still registered below.
				tracer.UserError (Resources.MessagingService_UnableToInstallAgent, agentInfo.DisplayName);
			}

			this.agents.GetOrAdd (agentInfo.ClientId, agentInfo);
			if (restartAutomatically)
			{
				this.agentsToBeRestarted.GetOrAdd (agentInfo.ClientId, agentInfo);
			}
		}

		/// <summary>
		///     Creates the agent commands.
		/// </summary>
		/// <returns>The agent commands.</returns>
		public AgentCommands CreateAgentCommands ()
		{
			// Depends on settings and sshCommands from ConnectAsync; ZipsPath replaces the default
			// zip location only when it is non-empty.
			AgentCommands agentCommands = new AgentCommands (this.sshCommands, this.FileManager, this.settings.DeveloperMode);
			if (!string.IsNullOrEmpty (this.settings.ZipsPath))
			{
				agentCommands.ZipPath = this.settings.ZipsPath;
			}
			return agentCommands;
		}

		/// <summary>
		///     Stops an agent.
		/// </summary>
		/// <param name="info">The agent information.</param>
		public void StopAgent (AgentInfo info)
		{
			if (this.IsConnected)
			{
				// Only asks the broker to stop the agent; the status changes later through the
				// status events, and the agent stays in agentsToBeRestarted.
				this.MessagingClient.Send (new StopAgentMessage { ClientId = info.ClientId }, sendToProxies: false);
			}
		}

		/// <summary>
		///     Gets the agent status;
		/// </summary>
		/// <param name="agentInfo">The agent information.</param>
		/// <returns>The agent status</returns>
		public AgentStatus GetAgentStatus (AgentInfo agentInfo)
		{
			// When disconnected it returns Unknown without touching the map; when connected, an
			// unseen id is inserted as Unknown and returned.
			return this.IsConnected ? this.clientsStatus.GetOrAdd (agentInfo.ClientId, clientId => { return AgentStatus.Unknown; }) : AgentStatus.Unknown;
		}

		/// <summary>
		///     Registers a handler in the Agent running
		/// </summary>
		/// <param name="handler">The message handler.</param>
		public async Task RegisterHandlerAsync (IRequestHandler handler)
		{
			using (await asyncHandlersLockObject.LockAsync ())
			{
				// A handler counts as a duplicate when both MessageType and ResultType match an
				// existing one; the first stays registered and the new one is ignored.
				if (this.requestHandlers.Any (h => h.MessageType == handler.MessageType && h.ResultType == handler.ResultType))
				{
					return;
				}

				this.requestHandlers.Add (handler);
				// While disconnected the handler is only remembered, and ConnectMqttAsync
				// registers it on the next connect.
				if (this.IsConnected && this.messageHandlerManager != null)
				{
					await this.TryRegisterHandlerAsync (handler).ConfigureAwait (false);
				}
			}
		}

		/// <summary>
		///     Creates the broker commands.
		/// </summary>
		/// <returns>The broker commands.</returns>
		public BrokerCommands CreateBrokerCommands ()
		{
			// Same construction as CreateAgentCommands: needs settings and sshCommands from
			// ConnectAsync, and ZipsPath overrides only when non-empty.
			BrokerCommands brokerCommands = new BrokerCommands (this.sshCommands, this.FileManager, this.settings.DeveloperMode);
			if (!string.IsNullOrEmpty (this.settings.ZipsPath))
			{
				brokerCommands.ZipPath = this.settings.ZipsPath;
			}
			return brokerCommands;
		}

		/// <summary>
		///     Disconnects Xamarin Messaging with the agent connected.
		/// </summary>
		public async Task DisconnectAsync ()
		{
			// If the connection already reports disconnected, nothing below runs, including
			// disposal of the handler manager.
			if (!this.IsConnected)
			{
				return;
			}

			using (await asyncDisconnectLockObject.LockAsync ())
			{
				if (this.connection != null)
				{
					await this.connection.DisconnectAsync ().ConfigureAwait (false);
				}
				// Nulling the manager stops RegisterHandlerAsync from forwarding until
				// ConnectMqttAsync creates a new one.
				this.messageHandlerManager?.Dispose ();
				this.messageHandlerManager = null;
			}
		}
		#endregion

		#endregion

		#region Protected Methods

		/// <summary>
		///     Called when is connected.
		/// </summary>
		/// <param name="activeClients">The active clients.</param>
		protected virtual void OnConnected (IEnumerable<string> activeClients)
		{
			// Statuses are rebuilt from the broker's list: each listed id becomes Running, and any
			// other id reads as Unknown through GetAgentStatus.
			this.clientsStatus.Clear ();
			foreach (string clientId in activeClients)
			{
				this.UpdateClientStatus (clientId, AgentStatus.Running);
			}
			// Connected is raised only after the statuses are in place.
			this.NotifyConnectedState ();
		}
		#endregion

		#region Private Methods

		#region Event callbacks

		/// <summary>
		/// As an async void handler, any exception escaping it is raised on the synchronization
		/// context instead of being returned, so the reconnect is wrapped in try/catch.
		/// </summary>
		private async void OnConnectionDisconnected (object sender, ClientDisconnectedEventArgs e)
		{
			// Subscribers of Disconnected see the reason before any reconnect attempt starts.
			this.clientsStatus.Clear ();
			this.NotifyDisconnectedState (e.Reason);
			switch (e.Reason)
			{
				case ClientDisconnectedReason.RemoteClosed:
					tracer.UserWarn (Resources.MessagingService_Disconnected_Remote);
					
					// Auto-Reconnect.
					if (this.settings.ReconnectAutomatically)
					{
						try
						{
							// ReconnectAsync throws if no MQTT connection ever succeeded; the
							// catch below traces that and reports Error.
							ConnectionResult result = await this.ReconnectAsync ().ConfigureAwait (false);
							if (result.IsConnected)
							{
								this.NotifyConnectedState ();
							}
							else
							{
								this.NotifyDisconnectedState (ClientDisconnectedReason.Error);
							}
						}
						catch (Exception exception)
						{
							Exception normalizedException = exception.Normalize ();
							tracer.UserError (normalizedException, Resources.MessagingService_Reconnect_Error);
							this.NotifyDisconnectedState (ClientDisconnectedReason.Error);
						}
					}
					break;
				// Closed and Error are only traced; automatic reconnect happens only after
				// RemoteClosed.
				case ClientDisconnectedReason.Closed:
					tracer.Info (Resources.MessagingService_Disconnected_Closed);
					break;
				case ClientDisconnectedReason.Error:
					tracer.Error (Resources.MessagingService_Disconnected_Error, e.Message);
					break;
			}
		}

		private async void OnClientStatusChanged (object sender, ClientStatusData e)
		{
			tracer.UserVerbose (Resources.MessagingService_ClientStatus_Changed, e.ClientId, e.Status);

			// Only Disconnected changes state; other statuses are just traced.
			if (e.Status == ClientStatus.Disconnected)
			{
				AgentInfo targetAgent = null;
				// A known agent gets the full update with trace and AgentStatusChanged; an unknown
				// client id only updates the map, with no event.
				if (this.agents.TryGetValue (e.ClientId, out targetAgent))
				{
					this.UpdateAgentStatus (targetAgent, AgentStatus.Unknown);
				}
				else
				{
					this.UpdateClientStatus (e.ClientId, AgentStatus.Unknown);
				}

				// Restart the agent if it is the target
				if (this.settings.RestartAgentsAutomatically && this.agentsToBeRestarted.TryGetValue (e.ClientId, out targetAgent))
				{
					try
					{
						await this.StartAgentAsync (targetAgent, true).ConfigureAwait (false);
					}
					catch (Exception exception)
					{
						// Failures are traced, not rethrown, because this handler is async void.
						Exception normalizedException = exception.Normalize ();
						tracer.UserError (normalizedException, Resources.MessagingService_Restart_Error, targetAgent.DisplayName);
					}
				}
			}
		}
		#endregion

		private void TraceStatus (AgentInfo agentInfo, AgentStatus status)
		{
			// Stopped has no case, so nothing is traced for it.
			switch (status)
			{
				case AgentStatus.Installing:
					tracer.UserInfo (Resources.MessagingService_Agent_Installing, agentInfo.DisplayName);
					break;
				case AgentStatus.Running:
					tracer.UserInfo (Resources.MessagingService_Agent_Running, agentInfo.DisplayName);
					break;
				case AgentStatus.Starting:
					tracer.UserInfo (Resources.MessagingService_Agent_Starting, agentInfo.DisplayName);
					break;
				case AgentStatus.Stopping:
					tracer.UserInfo (Resources.MessagingService_Agent_Stopping, agentInfo.DisplayName);
					break;
				case AgentStatus.Unknown:
					tracer.UserInfo (Resources.MessagingService_Agent_Unknown, agentInfo.DisplayName);
					break;
			}
		}

		private SshMessagingConnection GetMessagingConnection (Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
		{
			// The factory is built from the current settings, so the keep-alive choice is fixed
			// per connection.
			Func<int, Task<IMessagingConnection>> connectionFactory = this.GetConnectionFactory ();

			// Same host-or-IP choice as the Address property.
			string address = this.UseHostName () ? this.host : this.endpoint.Address.ToString ();
			int port = this.endpoint.Port;

			// Without an SSH information provider the password constructor is used; with one, the
			// key-based constructor is used and the password provider is ignored.
			if (sshInformationProvider == null)
			{
				return new SshMessagingConnection (address, port, this.user, this.remoteTcpPort, passwordProvider, connectionFactory);
			}

			return new SshMessagingConnection (address, port, this.user, this.remoteTcpPort, sshInformationProvider, connectionFactory);
		}

		#region MQTT

		/// <summary>
		///     Gets the connection factory.
		/// </summary>
		/// <returns></returns>
		private Func<int, Task<IMessagingConnection>> GetConnectionFactory ()
		{
			// Configure MQTT.
			MqttConfiguration protocolConfiguration = new MqttConfiguration ().AsMessagingDefault ();

			// To make connection dependent on the network health.
			protocolConfiguration.KeepAliveSecs = this.settings.KeepAliveEnabled ? (ushort) defaultKeepAliveSecs : (ushort) 0;

			// Keep-alive 0 (KeepAliveEnabled false) turns the MQTT keep-alive off; the wait
			// timeout is always 10 seconds.
			protocolConfiguration.WaitTimeoutSecs = defaultWaitingTimeoutSecs;

			return async port =>
			{
				protocolConfiguration.Port = port;
				IMqttClient mqttClient = await MqttClient.CreateAsync ("127.0.0.1", protocolConfiguration).ConfigureAwait (false);
				MqttTopicEvaluator topicEvaluator = new MqttTopicEvaluator (protocolConfiguration);

				MessagingConfiguration messagingConfiguration = new MessagingConfiguration
				{
					DefaultMessagePriority = MessagePriority.Normal,
					DefaultWaitingTimeoutSecs = protocolConfiguration.WaitTimeoutSecs
				};

				// this.clientId is read when the factory runs, which follows GenerateClientId in
				// ConnectAsync, so the MQTT credentials carry the cached id.
				return new MessagingConnection (mqttClient, topicEvaluator, this.TopicGenerator, SerializationManager.Default, new MqttClientCredentials (this.clientId), messagingConfiguration);
			};
		}

		/// <summary>
		///     Connects MQTT.
		/// </summary>
		/// <returns></returns>
		private async Task<ConnectionResult> ConnectMqttAsync ()
		{
			// Start broker.
			bool brokerStarted = !this.settings.StartBroker
					     || await this.StartBrokerAsync ().ConfigureAwait (false);
			// With StartBroker false the || short-circuits and the broker is treated as already
			// running, as ReconnectAsync does when its probe succeeds.
			if (!brokerStarted)
			{
				return new ConnectionResult (false, Resources.MessagingService_ConnectMqtt_StartBrokerError, null);
			}

			// Listen to any disconnected event.
			this.connection.Disconnected += this.OnConnectionDisconnected;

			await this.connection.ConnectAsync (false).ConfigureAwait (false);
			if (!this.IsConnected)
			{
				return new ConnectionResult (false, Resources.MessagingService_ConnectMqtt_ConnectError, null);
			}

			// From here on ReconnectAsync is allowed.
			this.reconectEnabled = true;
			// The manager is bound to this connection's client; each remembered handler is
			// registered on it, and failures are only traced.
			this.messageHandlerManager?.Dispose ();
			this.messageHandlerManager = new MessageHandlerManager (this.MessagingClient, this.TopicGenerator);
			foreach (IRequestHandler requestHandler in this.requestHandlers)
			{
				await this.TryRegisterHandlerAsync (requestHandler).ConfigureAwait (false);
			}

			if (this.settings.StartBroker)
			{
				// Only the instance that started the broker announces itself as the main client.
				this.MessagingClient.Send (new RegisterMainClient { ClientId = this.clientId }, sendToProxies: false);
			}

			// The active-client list seeds clientsStatus through OnConnected, which also raises
			// Connected.
			IEnumerable<string> activeClients = await this.GetActiveClientsAsync ().ConfigureAwait (false);
			this.OnConnected (activeClients);

			return new ConnectionResult (this.IsConnected, null, null);
		}

		private async Task TryRegisterHandlerAsync (IRequestHandler handler)
		{
			bool success = await this.messageHandlerManager.RegisterHandlerAsync (handler).ConfigureAwait (false);
			if (!success)
			{
				// For the error trace, the publish topic comes from the message type's
				// TopicAttribute; it is null when the attribute is absent.
				TopicAttribute topicAttribute = handler.MessageType
								.GetCustomAttributes (typeof (TopicAttribute), false).FirstOrDefault () as TopicAttribute;
				string message = topicAttribute?.PublishTopic;
				tracer.UserError (Resources.MessagingService_RegisterHandler_Error, handler.MessageType.Name, message);
			}
		}
		#endregion

		private async Task ValidateXcodeLicenseAsync ()
		{
			bool result = await this.sshCommands.CheckXcodeLicenseAsync ().ConfigureAwait (false);
			if (!result)
			{
				// Inside ConnectAsync this exception is caught, the connection is dropped, and the
				// exception is returned in ErrorInfo.
				throw new XcodeLicenseException (Resources.MessagingService_XcodeLicenseNotAccepted);
			}
		}

		private string GetAuthenticationErrorMessage (SshAuthenticationException ex, ISshInformationProvider sshInformationProvider)
		{
			StringBuilder builder = new StringBuilder ();

			// Key-based and password authentication get different texts; for keys, permission
			// denied is checked first, then missing keys, then a generic configuration hint.
			if (this.currentSshInformationProvider != null)
			{
				// ReSharper disable once AssignNullToNotNullAttribute
				builder.AppendFormat (Resources.MessagingService_Authentication_Error_SSH_Keys, this.user);
				builder.Append (" ");

				if (ex.IsPermissionDeniedError ())
				{
					builder.Append (Resources.MessagingService_Authentication_Error_SSH_Permission);
					builder.Append (" ");
				}
				else if (sshInformationProvider != null && !sshInformationProvider.HasKeys ())
				{
					builder.Append (Resources.MessagingService_Authentication_Error_SSH_No_Keys);
					builder.Append (" ");
				}
				else
				{
					builder.Append (Resources.MessagingService_Authentication_Error_SSH_Configuration);
					builder.Append (" ");
				}
				// Only the key-based message includes the SSH exception text; the password message
				// names just the user.
				builder.AppendFormat (Resources.MessagingService_Authentication_Error_SSH_More, ex.Message);
			}
			else
			{
				// ReSharper disable once AssignNullToNotNullAttribute
				builder.AppendFormat (Resources.MessagingService_Authentication_Error_Credentials, this.user);
			}

			return builder.ToString ();
		}

		private async Task<ConnectionResult> ReconnectAsync ()
		{
			if (!this.reconectEnabled)
			{
				// Reached when no MQTT connection has succeeded yet; OnConnectionDisconnected
				// catches this and reports Error.
				throw new MessagingException (Resources.MessagingService_Reconnect_Unable);
			}

			if (this.IsConnected)
			{
				return new ConnectionResult { IsConnected = this.IsConnected };
			}

			tracer.UserInfo (Resources.MessagingService_Reconnect_Starting);
			// A clone keeps the stored settings untouched until ConnectAsync saves the clone as
			// this.settings.
			ConnectionSettings newSettings = this.settings.Clone () as ConnectionSettings;
			// The probe uses the previous connection's port, since ConnectAsync picks a new one
			// only afterwards.
			newSettings.StartBroker = !this.IsBrokerRunning ();
			ConnectionResult result = await this.ConnectAsync (this.host, this.user, this.currentPasswordProvider, this.currentSshInformationProvider, newSettings, CancellationToken.None).ConfigureAwait (false);
			// Agents are restarted only when a new broker was started; if the probe found a
			// broker, they are left as they are.
			if (result.IsConnected && newSettings.StartBroker)
			{
				foreach (AgentInfo agent in this.agentsToBeRestarted.Select (x => x.Value))
				{
					await this.StartAgentAsync (agent, true).ConfigureAwait (false);
				}
			}

			return result;
		}

		private void UpdateAgentStatus (AgentInfo agentInfo, AgentStatus status)
		{
			this.TraceStatus (agentInfo, status);
			this.UpdateClientStatus (agentInfo.ClientId, status);
			// The message argument is always an empty string here.
			this.AgentStatusChanged?.Invoke (this, new AgentStatusData (agentInfo, status, ""));
		}

		private void UpdateClientStatus (string clientId, AgentStatus status)
		{
			// Inserts the status for a new id or overwrites the existing one.
			this.clientsStatus.AddOrUpdate (clientId, status,
				(currentClientId, currentStatus) => { return status; });
		}

		private bool IsBrokerRunning ()
		{
			try
			{
				// The TcpClient constructor connects synchronously and throws on failure, which
				// the catch turns into false.
				using (TcpClient client = new TcpClient (this.host, this.remoteTcpPort))
				{
					return client.Connected;
				}
			}
			catch
			{
				return false;
			}
		}

		private async Task<bool> StartBrokerAsync ()
		{
			BrokerCommands brokerCommands = this.CreateBrokerCommands ();

			// Ensure the broker is installed in the host.
			bool installed = await brokerCommands.VerifyInstallationAsync (this.Version).ConfigureAwait (false);
			if (!installed)
			{
				// Installs only when the Version string is not already installed on the host.
				tracer.UserInfo (Resources.MessagingService_StartBroker_Installing, this.Version);
				installed = await brokerCommands.InstallAsync (this.Version, true).ConfigureAwait (false);
			}

			if (installed)
			{
				// Start the broker in the host.
				tracer.UserInfo (Resources.MessagingService_StartBroker_Starting, this.Version, this.remoteTcpPort);
				int timeoutMs = this.settings.StartProcessTimeoutSecs * 1000;
				await brokerCommands.StartProcessAsync (this.Version, this.remoteTcpPort, timeoutMs, this.startOptions).ConfigureAwait (false);
				// Success means StartProcessAsync completed within the timeout; its exceptions
				// reach ConnectAsync's catch.
				return true;
			}

			tracer.UserError (Resources.MessagingService_UnableToInstallBroker);
			return false;
		}

		private string GenerateClientId (ConnectionSettings settings)
		{
			if (string.IsNullOrEmpty (this.clientId))
			{
				// Keeps ASCII letters and characters that char.IsDigit accepts, then keeps at most
				// five; e.g. "jo.smith-2" gives "josmith2", then "josmi".
				string editedUserName = Environment.UserName.Where (c => ValidClientIdLettersRegex.IsMatch (c.ToString()) || char.IsDigit (c)).Aggregate ("", (current, c) => current + c);
				if (editedUserName.Length > 5)
				{
					editedUserName = editedUserName.Substring (0, 5);
				}

				// For example, prefix "xvs" and process id 1234 with "josmi" give "xvs1234josmi".
				string clientId = settings.ClientIdPrefix + Process.GetCurrentProcess().Id.ToString () + editedUserName;
				// The id is capped at 65535 characters.
				if (clientId.Length > 65535)
				{
					clientId = clientId.Substring (0, 65535);
				}
				// Cached for the lifetime of the instance, so later settings do not change it.
				this.clientId = clientId;
			}

			return this.clientId;
		}

		private async Task<IEnumerable<string>> GetActiveClientsAsync ()
		{
			if (this.IsConnected)
			{
				// Posts the request and awaits the broker's reply; a null list, like being
				// disconnected, gives an empty sequence.
				GetActiveClientsResult result = await this.MessagingClient.PostAsync<GetActiveClientsMessage, GetActiveClientsResult> (new GetActiveClientsMessage (), sendToProxies: false).ConfigureAwait (false);
				if (result.ActiveClients != null)
				{
					return result.ActiveClients;
				}
			}

			return Enumerable.Empty<string> ();
		}

		private bool UseHostName ()
		{
			return UseHostName (this.host);
		}

		private bool UseHostName (string hostName)
		{
			try
			{
				// True only for a non-empty name that DNS resolves to at least one address; any
				// exception gives false, and the IP is used instead.
				return !string.IsNullOrEmpty (hostName) && Dns.GetHostAddresses (hostName).Any ();
			}
			catch
			{
				return false;
			}
		}

		#region Event helpers

		private void NotifyConnectedState ()
		{
			// Each helper invokes handlers synchronously on the calling thread and does nothing
			// when there are no subscribers.
			this.Connected?.Invoke (this, EventArgs.Empty);
		}

		private void NotifyConnectingState (ConnectionData connectionInfo)
		{
			this.Connecting?.Invoke (this, connectionInfo);
		}

		private void NotifyDisconnectedState (ClientDisconnectedReason reason)
		{
			this.Disconnected?.Invoke (this, reason);
		}
		#endregion

		#endregion
	}
}
