/*
 * Runs a session with a remote host. It resolves the address, opens SSH with keys or a password,
 * forwards a free local port, optionally installs and starts the broker, and then connects a
 * messaging client to loopback through that tunnel. ConfigureHostAsync, ConnectAsync and
 * DisconnectAsync take one static async lock shared by every instance. Agent and client statuses
 * live in a concurrent dictionary keyed by client id; StartAgentAsync and the MessagingEvents
 * status events feed it, and it is cleared on each connect and disconnect. When the tunnel drops
 * remotely, the disconnect handler calls ReconnectAsync, which replays ConnectAsync with the
 * stored host, user, credentials and settings, and can restart agents registered for automatic
 * restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet.Common;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Messages;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;
using Extensions = Renci.SshNet.Common.Extensions;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    ///     An SSH-based implementation of <see cref="IMessagingService" />.
    /// </summary>
    /// <seealso cref="IMessagingService" />
    public class MessagingService : IMessagingService
    {
        private static readonly ITracer tracer = Tracer.Get<MessagingService>();
        /// <summary>
        /// Static, so the lock is shared by every MessagingService instance in the process;
        /// ConfigureHostAsync, ConnectAsync and DisconnectAsync take it around their connection
        /// work.
        /// </summary>
        private static readonly AsyncLock asyncLockObject = new AsyncLock();

        /// <summary>
        /// Matches a string made only of ASCII letters. GenerateClientId applies it to one
        /// character at a time, so letters outside A-Z and a-z are dropped from the user name,
        /// while Char.IsDigit keeps digits.
        /// </summary>
        private static readonly Regex ValidClientIdLettersRegex = new Regex("^[a-zA-Z]+$");
        /// <summary>
        /// Agents whose StartAgentAsync call asked for automatic restart, keyed by ClientId.
        /// GetOrAdd keeps the first AgentInfo seen for a key. Entries survive disconnects and
        /// reconnects and are read by OnClientStatusChanged and ReconnectAsync.
        /// </summary>
        private readonly ConcurrentDictionary<string, AgentInfo> agentsToBeRestartedAutomatically = new ConcurrentDictionary<string, AgentInfo>();

        /// <summary>
        /// Last known status per client id. It is cleared by OnConnected and
        /// OnConnectionDisconnected and written through UpdateClientStatus. It is read through
        /// GetAgentStatus, which inserts Unknown for ids it has not seen yet.
        /// </summary>
        private readonly ConcurrentDictionary<string, AgentStatus> clientsStatusDictionary = new ConcurrentDictionary<string, AgentStatus>();
        private readonly MessagingFileManager fileManager;
        /// <summary>
        /// Handlers kept across connections. ConnectAsync registers every one of them on each fresh
        /// MessageHandlerManager, and RegisterHandlerAsync ignores a second handler with the same
        /// message and result types.
        /// </summary>
        private readonly IList<IRequestHandler> requestHandlers = new List<IRequestHandler>();
        private readonly SshService sshService;
        
        /// <summary>
        /// Keep-alive applied by GetConnectionFactory only when settings.KeepAliveEnabled is true;
        /// otherwise keep-alive is set to 0.
        /// </summary>
        private static readonly int defaultKeepAliveSecs = 10;
        /// <summary>
        /// Used both as the protocol waiting timeout and as the default waiting timeout of the
        /// messaging configuration.
        /// </summary>
        private static readonly int defaultWaitingTimeoutSecs = 10;

        /// <summary>
        /// Converts settings.StartProcessTimeoutSecs into the milliseconds passed to the remote
        /// start commands; for example, 30 seconds becomes 30000.
        /// </summary>
        private const int milisecondsPerSecond = 1000;
        /// <summary>
        /// Limits for the generated client id: the filtered user name keeps at most 5 characters
        /// and the whole id at most 23 (see GenerateClientId).
        /// </summary>
        private const int maxUserNameLength = 5;
        private const int maxClientIdLength = 23;

        /// <summary>
        /// The current process id and this instance's creation time. They are passed unchanged to
        /// every remote broker start and agent start.
        /// </summary>
        private StartOptions startOptions = new StartOptions
                                            {
                                                Id = Process.GetCurrentProcess().Id.ToString(),
                                                DateTime = DateTime.Now
                                            };

        /// <summary>
        /// Computed once per instance by GenerateClientId and reused on every connect. The
        /// connection factory lambda reads this field when it runs, so it must be set before the
        /// messaging connection is made.
        /// </summary>
        private string clientId;
        /// <summary>
        /// Replaced by each ConnectAsync. IsConnected, MessagingClient, Forwarder and Fingerprint
        /// all read through it, and it is null before the first connect.
        /// </summary>
        private SshMessagingConnection connection;
        /// <summary>
        /// Credentials from the last ConnectAsync call, kept so that ReconnectAsync can replay the
        /// same connection.
        /// </summary>
        private Func<SecureString> currentPasswordProvider;
        private ISshInformationProvider currentSshInformationProvider;

        /// <summary>
        /// Resolved remote endpoint of the last connect attempt. Its Port is the SSH server port,
        /// and its Address is used whenever the host name does not resolve through DNS.
        /// </summary>
        private System.Net.IPEndPoint endpoint;
        private string host;
        private MessageHandlerManager messageHandlerManager;
        /// <summary>
        /// Local port chosen by PortForwarder.GetAvailablePort for the tunnel. The same number is
        /// passed to the remote broker start and agent starts.
        /// </summary>
        private int port;

        /// <summary>
        /// Set only after a messaging connection succeeds in ConnectAsync; ReconnectAsync throws
        /// while it is still false.
        /// </summary>
        private bool reconectEnabled;

        /// <summary>
        /// Settings from the most recent ConnectAsync, including the clone that ReconnectAsync
        /// passes in, so later reads see StartBroker as that reconnect left it.
        /// </summary>
        private ConnectionSettings settings;
        private SshCommands sshCommands;
        private string user;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessagingService" /> class.
        /// </summary>
        public MessagingService()
            : this(MessagingEventsFactory.Default)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessagingService" /> class.  Provides SSH extensions to supplement
        ///     the <see cref="IMessagingService" /> interface.
        /// </summary>
        /// <param name="messagingEventsFactory">
        ///     An optional events factory that allows overriding <see cref="IMessagingEvents" /> on the
        ///     service.
        /// </param>
        public MessagingService(IMessagingEventsFactory messagingEventsFactory)
        {
            sshService = new SshService();
            fileManager = new MessagingFileManager();

            TopicGenerator = new TopicGenerator();

            // The factory receives this instance. The two subscriptions below send agent and
            // client status events into the status dictionary and the automatic restart logic.
            MessagingEvents = messagingEventsFactory.CreateMessagingEvents(this);

            MessagingEvents.AgentStatusChanged += OnAgentStatusChanged;
            MessagingEvents.ClientStatusChanged += OnClientStatusChanged;
        }

        /// <summary>
        ///     Occurs when the service is connected to the broker.
        /// </summary>
        public event EventHandler Connected = (sender, e) => { };

        /// <summary>
        ///     Occurs when the service starts connecting to a host.
        /// </summary>
        public event EventHandler<ConnectionData> Connecting = (sender, e) => { };

        /// <summary>
        ///     Occurs when the service is disconnected from the broker.
        /// </summary>
        public event EventHandler<ClientDisconnectedReason> Disconnected = (sender, e) => { };

        /// <summary>
        ///     Gets a value indicating whether this instance is connected to the broker.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected => connection != null && connection.IsConnected;

        /// <summary>
        ///     Gets the Messaging client instance for the connection.
        /// </summary>
        /// <value>
        ///     The Xamarin.Messaging client.
        /// </value>
        public IMessagingClient MessagingClient => connection?.Client;

        /// <summary>
        ///     Gets the topic generator that provides an instance to access the topic and topic patterns used in
        ///     the communication defined in this service.
        /// </summary>
        /// <value>
        ///     The <see cref="TopicGenerator" />.
        /// </value>
        public ITopicGenerator TopicGenerator { get; }

        /// <summary>
        ///     An event dispatcher to allow subscribing to events related to the messaging service like the <see cref="Connected"/>
        ///     or the <see cref="IMessagingClient.StatusChanged"/>.
        ///
        ///     An instance of this class is provided by the <see cref="MessagingEventsFactory.Default"/>, but can also be
        ///     overridden in the constructor of <see cref="MessagingService"/>.
        /// </summary>
        public IMessagingEvents MessagingEvents { get; }

        /// <summary>
        ///     Gets the file service.
        /// </summary>
        /// <value>
        ///     The file service.
        /// </value>
        public IMessagingFileManager FileManager => fileManager;

        /// <summary>
        ///     Gets the port forwarder manager that provides control access to the ssh-tunnel connection
        ///     created when the user is connected.
        /// </summary>
        /// <value>
        ///     The port forwarder manager.
        /// </value>
        public IPortForwarder Forwarder => connection?.Forwarder;

        /// <summary>
        ///     Gets the SSH service that provides a thin layer over the Renci SSH library that enables
        ///     the user to run SSH commands on the connected host.
        /// </summary>
        public ISshService Ssh => sshService;

        /// <summary>
        ///     Gets the port.
        /// </summary>
        /// <value>
        ///     The port.
        /// </value>
        public int Port => port;

        /// <summary>
        ///     Gets the host address.
        /// </summary>
        /// <value>
        ///     The host address.
        /// </value>
        public string Address => UseHostName() ? host : endpoint.Address.ToString();

        /// <summary>
        ///     Gets the service version.
        /// </summary>
        /// <value>
        ///     The service version.
        /// </value>
        public string Version => "99.1.0.543";

        /// <summary>
        ///     Gets the user.
        /// </summary>
        /// <value>
        ///     The SSH user.
        /// </value>
        public string User => user;

        /// <summary>
        ///     Gets the fingerprint.
        /// </summary>
        /// <value>
        ///     The SSH key fingerprint.
        /// </value>
        public string Fingerprint => connection?.Fingerprint;

        /// <summary>
        ///     Gets the SSH messaging connection.
        /// </summary>
        /// <value>
        ///     The SSH messaging connection.
        /// </value>
        public SshMessagingConnection SshMessagingConnection => connection;

        /// <summary>
        ///     Configures the host by creating SSH keys for passwordless connections.
        /// </summary>
        /// <param name="address">The host address.</param>
        /// <param name="user">The SSH user.</param>
        /// <param name="passwordProvider">The password provider.</param>
        /// <param name="sshInformationProvider">The SSH information provider.</param>
        /// <param name="settings">The connection settings.</param>
        /// <returns>A <see cref="Task" /> that represents the asynchronous operation.</returns>
        /// <exception cref="SshKeysGenerationException">Thrown when unable to generate SSH keys for this host.</exception>
        /// <exception cref="UserNotLoggedInException">Thrown when the host is not configured with a user session.</exception>
        /// <exception cref="MessagingAuthenticationException">Thrown when unable to authenticate the user with the host.</exception>
        /// <exception cref="MessagingException">Thrown when unable to connect to the host if the address, user, or password is invalid.</exception>
        public async Task ConfigureHostAsync(string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings)
        {
            // Skipped entirely when a connection is already open. The check is repeated inside the
            // lock because another caller may have connected while this one waited.
            if (!IsConnected)
            {
                using (await asyncLockObject.LockAsync())
                {
                    if (!IsConnected)
                    {
                        try
                        {
                            // Works on a throwaway connection and local values only, so
                            // configuring a host changes none of the service's host, user, port or
                            // connection fields.
                            var port = PortForwarder.GetAvailablePort(settings);
                            var hostToConnect = IPEndPointParser.GetAddressOrHost(address);
                            var endpointToConnect = await IPEndPointParser.GetRemoteEndpointAsync(address).ConfigureAwait(false);

                            // An address that does not resolve ends the call with a
                            // MessagingException before any SSH attempt is made.
                            if (endpointToConnect == null)
                            {
                                throw new MessagingException(string.Format(Resources.MessagingService_Connect_Address_Error, hostToConnect));
                            }

                            // Temporary SSH connection built from the password provider; the key
                            // generator needs the session open before it runs.
                            var sshConnection = new SshMessagingConnection(hostToConnect, endpointToConnect.Port, user, port, passwordProvider);
                            sshConnection.ConnectSsh();

                            try
                            {
                                var sshKeyGenerator = new SshKeysGenerator(sshConnection, sshInformationProvider);
                                await sshKeyGenerator.GenerateSshKeysAsync().ConfigureAwait(false);
                            }
                            finally
                            {
                                // The temporary connection is closed once key generation over it
                                // has ended, whether or not it succeeded.
                                await sshConnection.DisconnectAsync().ConfigureAwait(false);
                            }
                        }
                        catch (SshAuthenticationException ex)
                        {
                            // Authentication failures become MessagingAuthenticationException with
                            // false as the last argument, whereas ConnectAsync passes whether key
                            // credentials were in use.
                            var message = string.Format(Resources.MessagingService_ConfigureHost_Authentication_Error, user);
                            throw new MessagingAuthenticationException(message, ex, false);
                        }
                        catch (SshKeysGenerationException)
                        {
                            // These three exception types pass through unchanged. Their catch
                            // clauses must stay before the general Exception clause, which wraps
                            // anything else in a MessagingException naming the user.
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
                        catch (Exception ex)
                        {
                            var message = string.Format(Resources.MessagingService_ConfigureHost_Unhandled_Error, user);
                            throw new MessagingException(message, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Connects the service with the specified host using SSH keys for passwordless connection.
        /// </summary>
        /// <param name="address">The host address.</param>
        /// <param name="user">The SSH user.</param>
        /// <param name="sshInformationProvider">The SSH information provider.</param>
        /// <param name="settings">The connection settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        ///     A <see cref="ConnectionResult" /> that represents the asynchronous operation. Will be <c>true</c> if the connection
        ///     suceeds; <c>false</c> otherwise.
        /// </returns>
        public Task<ConnectionResult> ConnectAsync(string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // Key overload: no password provider is given, so GetMessagingConnection chooses the
            // constructor that takes the SSH information provider.
            return ConnectAsync(address, user, null, sshInformationProvider, settings, cancellationToken);
        }

        /// <summary>
        ///     Connects the service with the specified host using the password provider if SSH keys are not configured.
        /// </summary>
        /// <param name="address">The host address.</param>
        /// <param name="user">The SSH user.</param>
        /// <param name="passwordProvider">The password provider.</param>
        /// <param name="settings">The connection settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        ///     A <see cref="ConnectionResult" /> that represents the asynchronous operation. Will be <c>true</c> if the connection
        ///     suceeds; <c>false</c> otherwise.
        /// </returns>
        public Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // Password overload: with a null SSH information provider, GetMessagingConnection uses
            // the password constructor, and authentication failures get the credentials message.
            return ConnectAsync(address, user, passwordProvider, null, settings, cancellationToken);
        }

        /// <summary>
        ///     Connects the service with the specified host using a password if no SSH keys are provided.
        /// </summary>
        /// <param name="address">The host address.</param>
        /// <param name="user">The SSH user.</param>
        /// <param name="passwordProvider">The password provider.</param>
        /// <param name="sshInformationProvider">The SSH information provider.</param>
        /// <param name="settings">The connection settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // The address is normalized and resolved before the lock is taken. An unresolved
            // address returns a failed result instead of throwing.
            var hostToConnect = IPEndPointParser.GetAddressOrHost(address);

            tracer.UserInfo(Resources.MessagingService_Connecting, hostToConnect);

            var endpointToConnect = await IPEndPointParser.GetRemoteEndpointAsync(address).ConfigureAwait(false);

            if (endpointToConnect == null)
            {
                return new ConnectionResult
                       {
                           IsConnected = false,
                           Message = string.Format(Resources.MessagingService_Connect_Address_Error, address)
                       };
            }

            // A repeated call for the same endpoint while connected returns success without
            // locking or reconnecting. A different endpoint falls through, and the old connection
            // is closed further down.
            if (IsConnected && endpoint.Equals(endpointToConnect))
            {
                // There's already a connection open to the same host/port, continue that connection
                return new ConnectionResult
                       {
                           IsConnected = IsConnected
                       };
            }

            // Cancellation here throws to the caller. Inside the try below, cancellation is caught
            // instead: the service disconnects and returns the exception as ErrorInfo.
            cancellationToken.ThrowIfCancellationRequested();

            using (await asyncLockObject.LockAsync())
            {
                // Connecting is raised under the lock, before any stored state changes.
                NotifyConnectingState(new ConnectionData
                                      {
                                          Host = hostToConnect,
                                          Address = endpointToConnect.Address,
                                          Port = endpointToConnect.Port,
                                          User = user
                                      });

                // Stored before the attempt, so ReconnectAsync and Address use these values even
                // if this attempt fails.
                host = hostToConnect;
                endpoint = endpointToConnect;
                this.user = user;
                currentPasswordProvider = passwordProvider;
                currentSshInformationProvider = sshInformationProvider;
                this.settings = settings;

                // The id is generated on the first connect only and reused afterwards. Topics
                // containing the {client} placeholder resolve to it.
                var clientId = GenerateClientId(settings);
                TopicGenerator.AddReplacement("{client}", clientId);

                try
                {
                    // A live previous connection, such as one to another endpoint, is closed
                    // directly rather than through DisconnectAsync.
                    if (IsConnected)
                    {
                        // Disconnecting any previous connection instance
                        await connection.DisconnectAsync().ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Every attempt gets a new local port and a new connection object. ConnectSsh
                    // opens the SSH session that the later remote commands run over.
                    port = PortForwarder.GetAvailablePort(settings);
                    connection = GetMessagingConnection(passwordProvider, sshInformationProvider);
                    connection.ConnectSsh();

                    // The file manager and SSH service are rebound to the new connection before
                    // any remote command, so the license check and broker start use it.
                    sshCommands = new SshCommands(new SshCommandRunner(connection));
                    fileManager.Initialize(connection, sshCommands);

                    var agentCommands = CreateAgentCommands();
                    sshService.Initialize(connection, agentCommands, sshCommands);

                    // A failed remote license check throws. The general catch below then
                    // disconnects and returns the exception in ErrorInfo.
                    await ValidateXcodeLicenseAsync().ConfigureAwait(false);

                    // SSH-only mode stops here: no broker, no messaging client and no Disconnected
                    // subscription, and reconnect stays disabled. The result reflects only the SSH
                    // client state.
                    if (settings.ConnectSshOnly)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        return new ConnectionResult
                               {
                                   IsConnected = connection.SshClient != null && connection.SshClient.IsConnected
                               };
                    }

                    // With StartBroker off, the client connects to a broker expected to be running
                    // already. With it on, a failed broker install skips the messaging connection,
                    // and the result carries IsConnected as it stands.
                    if (!settings.StartBroker || await StartBrokerAsync().ConfigureAwait(false))
                    {
                        // Subscribed on the new connection object, so each connection reports its
                        // own drop to OnConnectionDisconnected.
                        connection.Disconnected += OnConnectionDisconnected;

                        await connection.ConnectAsync(false).ConfigureAwait(false);

                        if (IsConnected)
                        {
                            // From this point a remote drop may trigger ReconnectAsync.
                            reconectEnabled = true;

                            // Each successful connect gets a fresh manager bound to the new
                            // client, and every stored handler is registered on it in list order.
                            messageHandlerManager?.Dispose();
                            messageHandlerManager = new MessageHandlerManager(MessagingClient, TopicGenerator);

                            foreach (var handler in requestHandlers)
                            {
                                await messageHandlerManager.RegisterHandlerAsync(handler).ConfigureAwait(false);
                            }

                            // Registering with the local broker...
                            if (settings.StartBroker)
                            {
                                // Only a session that started the broker registers itself with it
                                // as the main client.
                                MessagingClient.Send(new RegisterMainClient {ClientId = clientId});
                            }

                            // Clients the broker reports as active are seeded as Running by
                            // OnConnected after the status dictionary is cleared.
                            var activeClients = await GetActiveClientsAsync().ConfigureAwait(false);

                            OnConnected(activeClients);

                            tracer.UserInfo(Resources.MessagingService_Connected, Address, Port);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    return new ConnectionResult(IsConnected);
                }
                catch (SshAuthenticationException ex)
                {
                    // The message is built before DisconnectAsync runs.
                    // currentSshInformationProvider was just set from the argument, so the last
                    // constructor argument tells whether key authentication was in use.
                    var message = GetAuthenticationErrorMessage(ex, sshInformationProvider);

                    await DisconnectAsync().ConfigureAwait(false);

                    var messagingException = new MessagingAuthenticationException(message, ex, currentSshInformationProvider != null);
                    return new ConnectionResult
                           {
                               IsConnected = false,
                               ErrorInfo = ExceptionDispatchInfo.Capture(messagingException)
                           };
                }
                catch (Exception ex)
                {
                    // Every other failure, including cancellation inside the try, disconnects and
                    // returns the captured exception as ErrorInfo instead of throwing it.
                    if (IsConnected)
                    {
                        await connection.DisconnectAsync().ConfigureAwait(false);

                        messageHandlerManager?.Dispose();
                        messageHandlerManager = null;
                    }

                    return new ConnectionResult
                           {
                               IsConnected = false,
                               ErrorInfo = ExceptionDispatchInfo.Capture(ex)
                           };
                }
            }
        }

        /// <summary>
        ///     Starts an agent that runs on the agent command.
        /// </summary>
        /// <param name="agentInfo">The <see cref="AgentInfo" /> object describing an agent.</param>
        /// <param name="restartAutomatically">if set to <c>true</c> the agent is restarted automatically.</param>
        public async Task StartAgentAsync(AgentInfo agentInfo, bool restartAutomatically = false)
        {
            // Without a connection the status stays Unknown and nothing is started, but the agent
            // can still be added to the automatic restart set below.
            var agentStatus = AgentStatus.Unknown;

            if (IsConnected)
            {
                // Check the status of the agent
                // May not immediately return a value, if the status is being updated
                agentStatus = GetAgentStatus(agentInfo);

                // Another call or a status event is installing or starting this agent. The loop
                // polls every 50 ms until the status leaves those two states, and the agent is
                // then started only if it is not Running.
                while (agentStatus == AgentStatus.Installing || agentStatus == AgentStatus.Starting)
                {
                    tracer.UserVerbose(Resources.MessagingService_StartAgentWaiting, agentInfo.DisplayName, agentStatus.ToString(), AgentStatus.Running.ToString());
                    await Task.Delay(50);

                    agentStatus = GetAgentStatus(agentInfo);
                }

                // Start the application on the remote host
                if (agentStatus != AgentStatus.Running)
                {
                    // A new AgentCommands object is built for each start, bound to the current
                    // connection and settings.
                    var commands = CreateAgentCommands();

                    var isInstalled = await commands.CheckAgentInstalledAsync(agentInfo).ConfigureAwait(false);

                    if (!isInstalled)
                    {
                        // Installing and Starting are broadcast so that other callers waiting on
                        // this agent can see the progress.
                        UpdateAgentStatus(agentInfo, AgentStatus.Installing, true);
                        isInstalled = await commands.InstallAgentAsync(agentInfo).ConfigureAwait(false);
                    }

                    if (isInstalled)
                    {
                        UpdateAgentStatus(agentInfo, AgentStatus.Starting, true);

                        try
                        {
                            // For example, a StartProcessTimeoutSecs of 30 gives a 30000 ms wait.
                            var waitTimeout = settings.StartProcessTimeoutSecs * milisecondsPerSecond;
                            await commands.StartAgentAsync(agentInfo, port, waitTimeout, startOptions).ConfigureAwait(false);
                            // Running is recorded locally but not broadcast, unlike Installing,
                            // Starting and Error.
                            UpdateAgentStatus(agentInfo, AgentStatus.Running);
                        }
                        catch
                        {
                            // Error is recorded and broadcast before the original exception
                            // propagates.
                            UpdateAgentStatus(agentInfo, AgentStatus.Failed, true);
                            throw;
                        }
                    }
                    else
                    {
                        // When installing reports failure, the failure is only logged and the
                        // caller gets no exception.
                        tracer.UserError(Resources.MessagingService_UnableToInstallAgent, agentInfo.DisplayName);
                    }
                }
            }

            // Any exception above skips this registration. Otherwise the agent is added whether or
            // not it was actually started.
            if (restartAutomatically)
            {
                agentsToBeRestartedAutomatically.GetOrAdd(agentInfo.ClientId, agentInfo);
            }
        }

        /// <summary>
        ///     Creates a new instance of the agent commands for managing remote agent connections.
        /// </summary>
        /// <returns>
        ///     The <see cref="AgentCommands" />.
        /// </returns>
        public AgentCommands CreateAgentCommands()
        {
            // Built on a new command runner over the current connection, so it needs connection,
            // sshCommands and settings already set by ConnectAsync. A non-empty ZipsPath replaces
            // the commands' ZipPath.
            var commands = new AgentCommands(new SshCommandRunner(connection), sshCommands, FileManager, settings.DeveloperMode);

            if (!string.IsNullOrEmpty(settings.ZipsPath))
            {
                commands.ZipPath = settings.ZipsPath;
            }

            return commands;
        }

        /// <summary>
        ///     Stops the specified agent.
        /// </summary>
        /// <param name="info">The <see cref="AgentInfo" /> object describing the agent information to be stopped.</param>
        public void StopAgent(AgentInfo info)
        {
            // Sends a stop request through the broker only while connected; otherwise nothing
            // happens. The automatic restart set is left unchanged by this call.
            if (IsConnected)
            {
                MessagingClient.Send(new StopAgentMessage
                                     {
                                         ClientId = info.ClientId
                                     });
            }
        }

        /// <summary>
        ///     Gets the agent status.
        /// </summary>
        /// <param name="agentInfo">The <see cref="AgentInfo" /> object describing an agent.</param>
        /// <returns>
        ///     The <see cref="AgentStatus" />.
        /// </returns>
        public AgentStatus GetAgentStatus(AgentInfo agentInfo)
        {
            // GetOrAdd records Unknown for an id seen for the first time. While disconnected, the
            // dictionary is not touched at all.
            return IsConnected ? clientsStatusDictionary.GetOrAdd(agentInfo.ClientId, clientId => AgentStatus.Unknown) : AgentStatus.Unknown;
        }

        /// <summary>
        ///     Registers a handler that will be called when messages are received via Messaging. Handler will be called in
        ///     the UI thread.
        /// </summary>
        /// <param name="handler">The <see cref="IRequestHandler" />.</param>
        /// <returns>A <see cref="Task" /> that represents the asynchronous operation.</returns>
        /// <exception cref="NotSupportedException">Thrown when the serializer doesn't know how to handle the message type being registered.</exception>
        public async Task RegisterHandlerAsync(IRequestHandler handler)
        {
            // A handler whose message and result types match a stored one is ignored, even if it
            // is a different object.
            if (requestHandlers.Any(h => h.MessageType == handler.MessageType && h.ResultType == handler.ResultType))
            {
                return;
            }

            requestHandlers.Add(handler);

            // While connected, the handler is registered immediately. Otherwise ConnectAsync
            // registers it from the stored list on the next successful connect.
            if (IsConnected && messageHandlerManager != null)
            {
                await messageHandlerManager.RegisterHandlerAsync(handler).ConfigureAwait(false);
            }
        }

        /// <summary>
        ///     Creates a new instance of the broker commands for managing remote host connections.
        /// </summary>
        /// <returns>
        ///     The <see cref="BrokerCommands" />.
        /// </returns>
        public BrokerCommands CreateBrokerCommands()
        {
            // Built the same way as CreateAgentCommands but for broker commands; StartBrokerAsync
            // uses it to check, install and start the broker.
            var commands = new BrokerCommands(new SshCommandRunner(connection), sshCommands, FileManager, settings.DeveloperMode);

            if (!string.IsNullOrEmpty(settings.ZipsPath))
            {
                commands.ZipPath = settings.ZipsPath;
            }

            return commands;
        }

        /// <summary>
        ///     Disconnects this instance from the host.
        /// </summary>
        /// <returns>
        ///     A <see cref="Task" /> that represents the asynchronous operation.
        /// </returns>
        public async Task DisconnectAsync()
        {
            // Does nothing when IsConnected is false.
            if (!IsConnected)
            {
                return;
            }

            using (await asyncLockObject.LockAsync())
            {
                if (connection != null)
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }

                // The handler manager is disposed and dropped so a later connect builds a new one.
                // The request handler list is kept.
                messageHandlerManager?.Dispose();
                messageHandlerManager = null;
            }
        }

        /// <summary>
        ///     Raises the <see cref="Connected" /> event.
        /// </summary>
        /// <param name="activeClients">The already active clients.</param>
        protected virtual void OnConnected(IEnumerable<string> activeClients)
        {
            // The dictionary is rebuilt from the broker's list, so statuses from an earlier
            // session do not carry over.
            clientsStatusDictionary.Clear();

            foreach (var activeClient in activeClients)
            {
                UpdateClientStatus(activeClient, AgentStatus.Running);
            }

            Connected(this, new EventArgs());
        }

        /// <summary>
        /// Async void event handler. It drops every status entry and raises Disconnected, and only
        /// a Remote reason with ReconnectAutomatically set leads to a reconnect. Reconnect
        /// exceptions are caught and traced here because an exception escaping an async void method
        /// reaches no awaiting caller.
        /// </summary>
        private async void OnConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            clientsStatusDictionary.Clear();
            NotifyDisconnectedState(e.Reason);

            switch (e.Reason)
            {
                case ClientDisconnectedReason.RemoteDisconnected:
                    tracer.UserWarn(Resources.MessagingService_Disconnected_Remote);
                    if (settings.ReconnectAutomatically)
                    {
                        try
                        {
                            await ReconnectAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            var normalizedException = ex.Normalize();
                            tracer.UserError(normalizedException, Resources.MessagingService_Reconnect_Error);
                        }
                    }

                    break;

                case ClientDisconnectedReason.Closed:
                    tracer.Info(Resources.MessagingService_Disconnected_Closed);
                    break;

                case ClientDisconnectedReason.Error:
                    tracer.Error(Resources.MessagingService_Disconnected_Error, e.Message);
                    break;
            }
        }

        /// <summary>
        /// A dropped client is recorded as Unknown. If restarting is enabled and the client is in
        /// the automatic restart set, StartAgentAsync runs again with restart kept on. Failures are
        /// traced rather than thrown, since this is async void.
        /// </summary>
        private async void OnClientStatusChanged(object sender, ClientStatusEventArgs e)
        {
            tracer.UserVerbose(Resources.MessagingService_ClientStatus_Changed, e.ClientId, e.Status);

            if (e.Status == ClientStatus.Disconnected)
            {
                UpdateClientStatus(e.ClientId, AgentStatus.Unknown);

                AgentInfo targetAgent = null;
                if (settings.RestartAgentsAutomatically && agentsToBeRestartedAutomatically.TryGetValue(e.ClientId, out targetAgent))
                {
                    try
                    {
                        await StartAgentAsync(targetAgent, true).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        var normalizedException = ex.Normalize();
                        tracer.UserError(normalizedException, Resources.MessagingService_Restart_Error, targetAgent.DisplayName);
                    }
                }
            }
        }

        /// <summary>
        /// Status changes from MessagingEvents are traced and stored locally without sending an
        /// AgentStatusMessage back out.
        /// </summary>
        private void OnAgentStatusChanged(object sender, AgentStatusEventArgs e)
        {
            TraceStatus(e.Agent, e.Status);
            UpdateAgentStatus(e.Agent, e.Status);
        }

        /// <summary>
        /// Only Installing, Running, Starting and Stopping are traced; other values such as Unknown
        /// and Error pass silently.
        /// </summary>
        private void TraceStatus(AgentInfo agentInfo, AgentStatus status)
        {
            switch (status)
            {
                case AgentStatus.Installing:
                    tracer.UserInfo(Resources.MessagingService_Agent_Installing, agentInfo.DisplayName);
                    break;

                case AgentStatus.Running:
                    tracer.UserInfo(Resources.MessagingService_Agent_Running, agentInfo.DisplayName);
                    break;

                case AgentStatus.Starting:
                    tracer.UserInfo(Resources.MessagingService_Agent_Starting, agentInfo.DisplayName);
                    break;

                case AgentStatus.Stopping:
                    tracer.UserInfo(Resources.MessagingService_Agent_Stopping, agentInfo.DisplayName);
                    break;
            }
        }

        /// <summary>
        /// Connects by host name when it resolves through DNS, otherwise by the resolved IP. The
        /// SSH server port comes from the endpoint and the local tunnel port from the port field.
        /// Passing a non-null SSH information provider selects the key-based constructor.
        /// </summary>
        private SshMessagingConnection GetMessagingConnection(Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
        {
            var connectionFactory = GetConnectionFactory();
            var address = UseHostName() ? host : endpoint.Address.ToString();
            var serverPort = endpoint.Port;

            return sshInformationProvider == null
                       ? new SshMessagingConnection(address, serverPort, user, port, passwordProvider, connectionFactory)
                       : new SshMessagingConnection(address, serverPort, user, port, sshInformationProvider, connectionFactory);
        }

        /// <summary>
        /// Returns a factory that the connection calls with the tunnel's local port once the tunnel
        /// is up. One configuration object is shared by every call, and its Port is overwritten
        /// each time. The client always dials loopback, reaching the remote broker through the
        /// tunnel, and uses the clientId field as it stands when the factory runs.
        /// </summary>
        private Func<int, IMessagingConnection> GetConnectionFactory()
        {
            var defaultConfiguration = new MqttConfiguration().AsMessagingDefault();
            // For example, KeepAliveEnabled true gives 10 seconds and false gives 0.
            defaultConfiguration.KeepAliveSecs = settings.KeepAliveEnabled ? (ushort)defaultKeepAliveSecs : (ushort)0;
            defaultConfiguration.WaitTimeoutSecs = defaultWaitingTimeoutSecs;

            // The port will be determined dynamically when the tunnel is established
            Func<int, IMessagingConnection> connectionFactory = port =>
                                                               {
                                                                   defaultConfiguration.Port = port;
                                                                   var client = MqttClient.CreateAsync(IPAddress.Loopback.ToString(), defaultConfiguration).Result;
                                                                   var topicEvaluator = new MqttTopicEvaluator(defaultConfiguration);
                                                                   var connectionConfiguration = new MessagingConfiguration
                                                                                                 {
                                                                                                     DefaultMessagePriority = MessagePriority.Normal,
                                                                                                     DefaultWaitingTimeoutSecs = defaultConfiguration.WaitTimeoutSecs
                                                                                                 };

                                                                   return new MessagingConnection(client, topicEvaluator, TopicGenerator, SerializationManager.Default, new MqttClientCredentials(clientId), connectionConfiguration);
                                                               };

            return connectionFactory;
        }

        private async Task ValidateXcodeLicenseAsync()
        {
            if (!await sshCommands.CheckXcodeLicenseAsync().ConfigureAwait(false))
            {
                throw new XcodeLicenseException(Resources.MessagingService_XcodeLicenseNotAccepted);
            }
        }

        /// <summary>
        /// Key sessions get up to three parts joined by spaces: the key failure text for the user,
        /// then a permission, missing-keys or configuration hint, then details including
        /// ex.Message. Password sessions get only the credentials message. The first branch tests
        /// the stored provider, while the missing-keys branch tests the argument.
        /// </summary>
        private string GetAuthenticationErrorMessage(SshAuthenticationException ex, ISshInformationProvider sshInformationProvider)
        {
            var messageBuilder = new StringBuilder();

            if (currentSshInformationProvider != null)
            {
                messageBuilder.AppendFormat(Resources.MessagingService_Authentication_Error_SSH_Keys, user);
                messageBuilder.Append(" ");

                if (ex.IsPermissionDeniedError())
                {
                    messageBuilder.Append(Resources.MessagingService_Authentication_Error_SSH_Permission);
                    messageBuilder.Append(" ");
                }
                else if (sshInformationProvider != null && !sshInformationProvider.HasKeys())
                {
                    messageBuilder.Append(Resources.MessagingService_Authentication_Error_SSH_No_Keys);
                    messageBuilder.Append(" ");
                }
                else
                {
                    messageBuilder.Append(Resources.MessagingService_Authentication_Error_SSH_Configuration);
                    messageBuilder.Append(" ");
                }

                messageBuilder.AppendFormat(Resources.MessagingService_Authentication_Error_SSH_More, ex.Message);
            }
            else
            {
                messageBuilder.AppendFormat(Resources.MessagingService_Authentication_Error_Credentials, user);
            }

            return messageBuilder.ToString();
        }

        /// <summary>
        /// Throws until a messaging connection has succeeded at least once, and returns success
        /// straight away if a connection is already live.
        /// </summary>
        private async Task<ConnectionResult> ReconnectAsync()
        {
            if (!reconectEnabled)
            {
                throw new MessagingException(Resources.MessagingService_Reconnect_Unable);
            }

            if (IsConnected)
            {
                return new ConnectionResult
                       {
                           IsConnected = IsConnected
                       };
            }

            tracer.UserInfo(Resources.MessagingService_Reconnect_Starting);

            // The first attempt does not start the broker, so a remote broker that is still
            // running can be reused; the stored password and SSH information providers are passed
            // again.
            var originalSettings = settings;

            // Reconnecting without starting the broker, since we want to be able to start it with an agent restarting it
            var newSettings = settings.Clone() as ConnectionSettings;
            // Only the clone is changed; originalSettings keeps the StartBroker value that decides
            // whether a second attempt is made.
            newSettings.StartBroker = false;

            var result = await ConnectAsync(host, user, currentPasswordProvider, currentSshInformationProvider, newSettings, CancellationToken.None).ConfigureAwait(false);

            // The second attempt runs only when the first failed with a MessagingException in
            // ErrorInfo and the original settings asked for a broker. It starts the broker, then
            // starts each agent in the automatic restart set. An agent start failure propagates up
            // to OnConnectionDisconnected, which traces it.
            if (!result.IsConnected &&
                result.ErrorInfo != null &&
                result.ErrorInfo.SourceException is MessagingException &&
                originalSettings.StartBroker)
            {
                // Re-connecting and starting the broker, since we failed connecting without the broker
                newSettings.StartBroker = true;

                result = await ConnectAsync(host, user, currentPasswordProvider, currentSshInformationProvider, newSettings, CancellationToken.None).ConfigureAwait(false);

                foreach (var agentInfo in agentsToBeRestartedAutomatically.Select(x => x.Value))
                {
                    await StartAgentAsync(agentInfo, true).ConfigureAwait(false);
                }
            }

            return result;
        }

        /// <summary>
        /// The local dictionary is always updated; the AgentStatusMessage is sent only when
        /// requested and while connected.
        /// </summary>
        private void UpdateAgentStatus(AgentInfo agentInfo, AgentStatus status, bool sendStatusMessage = false)
        {
            UpdateClientStatus(agentInfo.ClientId, status);

            if (sendStatusMessage && IsConnected)
            {
                MessagingClient.Send(new AgentStatusMessage
                                     {
                                         Agent = agentInfo.Name,
                                         Version = agentInfo.Version,
                                         Status = status
                                     });
            }
        }

        private void UpdateClientStatus(string clientId, AgentStatus status)
        {
            // Inserts the status or overwrites the existing one, so the last writer wins.
            clientsStatusDictionary.AddOrUpdate(clientId, status, (currentClientId, currentStatus) => status);
        }

        /// <summary>
        /// Checks for the broker matching Version, installs it if missing, then starts it on the
        /// tunnel port. It returns false only when installing fails; a start failure throws into
        /// ConnectAsync's catch.
        /// </summary>
        private async Task<bool> StartBrokerAsync()
        {
            var brokerCommands = CreateBrokerCommands();

            var isInstalled = await brokerCommands.CheckBrokerInstalledAsync(Version).ConfigureAwait(false);

            if (!isInstalled)
            {
                tracer.UserInfo(Resources.MessagingService_StartBroker_Installing, Version);
                isInstalled = await brokerCommands.InstallBrokerAsync(Version).ConfigureAwait(false);
            }

            if (isInstalled)
            {
                tracer.UserInfo(Resources.MessagingService_StartBroker_Starting, Version, port);
                var waitTimeout = settings.StartProcessTimeoutSecs * milisecondsPerSecond;
                await brokerCommands.StartBrokerAsync(port, Version, waitTimeout, startOptions).ConfigureAwait(false);

                return true;
            }

            tracer.UserError(Resources.MessagingService_UnableToInstallBroker);

            return false;
        }

        /// <summary>
        /// Example: a user name ab.c-12xyz filters to abc12xyz and is cut to abc12. With prefix pre
        /// and process id 4321, the id is pre4321abc12, which is 12 characters. A longer total is
        /// cut to 23 characters. The settings argument matters only on the first call, since the
        /// result is cached in clientId.
        /// </summary>
        private string GenerateClientId(ConnectionSettings settings)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                var userName = new string(Environment.UserName.Where(c => ValidClientIdLettersRegex.IsMatch(c.ToString()) || Char.IsDigit(c)).ToArray());

                if (userName.Length > maxUserNameLength)
                {
                    userName = userName.Substring(0, maxUserNameLength);
                }

                var fullClientId = settings.ClientIdPrefix + Process.GetCurrentProcess().Id + userName;
                if (fullClientId.Length > maxClientIdLength)
                {
                    fullClientId = fullClientId.Substring(0, maxClientIdLength);
                }

                clientId = fullClientId;
            }

            return clientId;
        }

        /// <summary>
        /// Asks the broker for its active clients. When the service is not connected, or the
        /// reply's list is null, the result is an empty sequence.
        /// </summary>
        private async Task<IEnumerable<string>> GetActiveClientsAsync()
        {
            if (IsConnected)
            {
                var clientsResult = await MessagingClient.PostAsync<GetActiveClientsMessage, GetActiveClientsResult>(new GetActiveClientsMessage(), timeoutSecs: 0)
                                                         .ConfigureAwait(false);
                if (clientsResult.ActiveClients != null)
                {
                    return clientsResult.ActiveClients;
                }
            }

            return Enumerable.Empty<string>();
        }

        private bool UseHostName()
        {
            return UseHostName(host);
        }

        /// <summary>
        /// True when the name is non-empty and DNS returns at least one address; any lookup
        /// exception counts as false, so the endpoint IP is used instead. Every call does a DNS
        /// lookup, including each read of Address.
        /// </summary>
        private bool UseHostName(string hostName)
        {
            try
            {
                return !string.IsNullOrEmpty(hostName) && Dns.GetHostAddresses(hostName).Any();
            }
            catch
            {
                return false;
            }
        }

        private void NotifyConnectingState(ConnectionData connectionInfo)
        {
            Connecting(this, connectionInfo);
        }

        private void NotifyDisconnectedState(ClientDisconnectedReason reason)
        {
            Disconnected(this, reason);
        }
    }
}
