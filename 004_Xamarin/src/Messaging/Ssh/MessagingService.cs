/*
 * Manages a messaging session to a remote machine over SSH. ConnectAsync resolves the address and
 * opens an SSH connection, then attaches the file manager and SSH service to it. Unless only SSH
 * is requested, it also starts or reuses the broker, connects the messaging client, registers
 * stored request handlers and seeds agent statuses from the broker's list of active clients.
 * StartAgentAsync installs and launches agents through freshly built command objects. Status
 * events from the messaging events object and from the connection update a per-client status map
 * and are raised again as this service's own events, and handlers added before connecting are kept
 * and registered once the messaging client connects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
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
using Xamarin.Messaging.Common.Shell;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Messages;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;
using ITracer = System.Diagnostics.ITracer;
using Tracer = System.Diagnostics.Tracer;
using ConnectionException = Renci.SshNet.Common.SshConnectionException;
using TimeoutException = Renci.SshNet.Common.SshOperationTimeoutException;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Provides Messaging over SSH services
    /// </summary>
    public class MessagingService : IMessagingService
    {
        static readonly ITracer tracer = Tracer.Get<MessagingService>();

        /// <summary>
        /// Static, so all instances of this class share this lock, as they share the other two.
        /// </summary>
        static readonly AsyncLock asyncConnectLockObject = new AsyncLock();
        static readonly AsyncLock asyncDisconnectLockObject = new AsyncLock();
        static readonly AsyncLock asyncHandlersLockObject = new AsyncLock();
        /// <summary>
        /// Last known status keyed by client id. It is cleared on each messaging connect and on
        /// each disconnect, and GetAgentStatus adds Unknown for ids not yet seen.
        /// </summary>
        readonly ConcurrentDictionary<string, AgentStatus> clientsStatus = new ConcurrentDictionary<string, AgentStatus>();
        /// <summary>
        /// Agents that StartAgentAsync has handled, keyed by client id, so a Down client event can
        /// be reported with the full agent info; GetOrAdd keeps the first AgentInfo stored for an
        /// id.
        /// </summary>
        readonly ConcurrentDictionary<string, AgentInfo> agents = new ConcurrentDictionary<string, AgentInfo>();
        /// <summary>
        /// Kept across reconnects: ConnectMqttAsync registers every entry with each new handler
        /// manager. A second handler with the same message and result type pair is never added.
        /// </summary>
        readonly IList<IRequestHandler> requestHandlers = new List<IRequestHandler>();
        readonly SshService sshService = new SshService();
        readonly MessagingFileManager fileManager = new MessagingFileManager();
        readonly IMessagingEvents messagingEvents;
        /// <summary>
        /// Carries this process id and the service creation time to the broker and agent start
        /// commands.
        /// </summary>
        readonly StartOptions startOptions = new StartOptions { Id = Process.GetCurrentProcess().Id.ToString(), DateTime = DateTime.Now };

        /// <summary>
        /// Computed once by GenerateClientId and reused on every later connect; the MQTT
        /// credentials built in GetConnectionFactory read it when the factory runs.
        /// </summary>
        string clientId;
        string host;
        IPEndPoint endpoint;
        /// <summary>
        /// Chosen from the settings on each connect. It is passed to the SSH connection, used when
        /// starting the broker and agents, and used by the broker probe in IsBrokerRunning.
        /// </summary>
        int remoteTcpPort;
        string user;
        Func<SecureString> currentPasswordProvider;
        ISshInformationProvider currentSshInformationProvider;
        ConnectionSettings settings;
        SshMessagingConnection connection;
        SshCommands sshCommands;
        /// <summary>
        /// Created only after the messaging client connects and disposed in DisconnectAsync;
        /// RegisterHandlerAsync checks it for null to decide whether to register at once.
        /// </summary>
        MessageHandlerManager messageHandlerManager;

        /// <summary>
        /// Default constructor
        /// </summary>
        public MessagingService() : this(MessagingEventsFactory.Default)
        {
        }

        /// <summary>
        /// Constructor initializing the <see cref="IMessagingService" /> with the provided
        /// <see cref="IMessagingEventsFactory" />.
        /// </summary>
        public MessagingService(IMessagingEventsFactory messagingEventsFactory)
        {
            // The events object is created with this service, and its agent and client status
            // events feed the status map.
            messagingEvents = messagingEventsFactory.CreateMessagingEvents(this);
            messagingEvents.AgentStatusChanged += OnAgentStatusChanged;
            messagingEvents.ClientStatusChanged += OnClientStatusChanged;
            TopicGenerator = new TopicGenerator();
        }

        public event EventHandler<ConnectionData> Connecting;

        public event EventHandler Connected;

        public event EventHandler<AgentStatusData> AgentStatusChanged;

        public event EventHandler<ClientDisconnectedReason> Disconnected;

        public bool IsConnected
        {
            // Can be true with only the SSH link up, since ConnectAsync checks it right after
            // ConnectSsh and the SSH-only mode returns with it true.
            get { return connection != null && connection.IsConnected; }
        }

        public IMessagingClient MessagingClient
        {
            // Null until the first connect creates a connection.
            get { return connection?.Client; }
        }

        public ITopicGenerator TopicGenerator { get; }

        public IMessagingFileManager FileManager
        {
            get { return fileManager; }
        }

        public IPortForwarder Forwarder
        {
            get { return connection?.Forwarder; }
        }

        public ISshService Ssh
        {
            get { return sshService; }
        }

        public int Port
        {
            get { return remoteTcpPort; }
        }

        public string Address
        {
            get
            {
                // Prefers the host name while it still resolves through DNS, otherwise the IP of
                // the endpoint resolved at connect time; each read performs that lookup.
                if (UseHostName())
                {
                    return host;
                }
                return endpoint.Address.ToString();
            }
        }

        /// <summary>
        /// Broker version passed to the verify, install and start commands in StartBrokerAsync.
        /// </summary>
        public string Version { get { return "1.1.6.132"; } }

        public string User
        {
            get { return user; }
        }

        public string Fingerprint
        {
            get { return connection?.Fingerprint; }
        }

        public SshMessagingConnection SshMessagingConnection
        {
            get { return connection; }
        }

        public Task<ConnectionResult> ConnectAsync(string address, string user, ISshInformationProvider sshInformationProvider, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // Key-based overload: the password provider is passed as null.
            return ConnectAsync(address, user, null, sshInformationProvider, settings, cancellationToken);
        }

        public Task<ConnectionResult> ConnectAsync(string address, string user, Func<SecureString> passwordProvider, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // Password overload: the key provider is passed as null.
            return ConnectAsync(address, user, passwordProvider, null, settings, cancellationToken);
        }

        /// <summary>
        /// GetMessagingConnection builds the SSH connection from the key provider whenever it is
        /// not null, otherwise from the password provider. Cancellation before the lock is taken
        /// throws; the later checks sit inside the try, so the resulting exception is captured into
        /// the result after disconnecting. Other failures also come back as a ConnectionResult with
        /// ErrorInfo rather than being thrown.
        /// </summary>
        public async Task<ConnectionResult> ConnectAsync(
            string address,
            string user,
            Func<SecureString> passwordProvider,
            ISshInformationProvider sshInformationProvider,
            ConnectionSettings settings,
            CancellationToken cancellationToken)
        {
            // The host part is kept for display and DNS use, while the resolved endpoint supplies
            // the address and port for SSH; a null endpoint ends the call with an error result and
            // no state change.
            var hostToConnect = IPEndPointParser.GetAddressOrHost(address);

            tracer.UserInfo(Resources.MessagingService_Connecting, hostToConnect);
            var endpointToConnect = await IPEndPointParser.GetRemoteEndpointAsync(hostToConnect).ConfigureAwait(false);
            if (endpointToConnect == null)
            {
                return new ConnectionResult
                {
                    IsConnected = false,
                    Message = string.Format(Resources.MessagingService_Connect_Address_Error, address)
                };
            }

            // The same endpoint while connected returns success at once, without raising
            // Connecting or replacing the settings.
            if (IsConnected && endpoint.Equals(endpointToConnect))
            {
                return new ConnectionResult { IsConnected = IsConnected };
            }

            cancellationToken.ThrowIfCancellationRequested();

            using (await asyncConnectLockObject.LockAsync())
            {
                // Raised inside the lock and before any field changes, with the resolved address
                // and port.
                NotifyConnectingState(new ConnectionData
                {
                    Host = hostToConnect,
                    Address = endpointToConnect.Address,
                    Port = endpointToConnect.Port,
                    User = user,
                });

                // Fields are overwritten before the attempt, so after a failure Address, User and
                // the settings reflect the failed target.
                this.host = hostToConnect;
                this.endpoint = endpointToConnect;
                this.user = user;
                currentPasswordProvider = passwordProvider;
                currentSshInformationProvider = sshInformationProvider;
                this.settings = settings;
                // GenerateClientId sets the field only on its first call, so the id and the
                // {client} topic replacement stay the same across reconnects even if
                // ClientIdPrefix changes.
                var clientId = GenerateClientId(settings);
                TopicGenerator.AddReplacement("{client}", clientId);

                try
                {
                    // An existing connection, here to a different endpoint, is closed before the
                    // new one is built.
                    if (IsConnected)
                    {
                        await connection.DisconnectAsync().ConfigureAwait(false);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Must be picked before GetMessagingConnection, which passes remoteTcpPort
                    // into the new connection.
                    remoteTcpPort = PortForwarder.GetAvailablePort(settings);
                    connection = GetMessagingConnection(passwordProvider, sshInformationProvider);
                    connection.ConnectSsh(!settings.ConnectSshOnly);

                    // A failed SSH connect returns a plain false result without calling
                    // DisconnectAsync.
                    if (!connection.IsConnected)
                    {
                        return new ConnectionResult(false);
                    }

                    // The command runner, file manager and SSH service all share this connection,
                    // and sshCommands must exist before ConnectMqttAsync builds broker and agent
                    // commands from it.
                    sshCommands = new SshCommands(new SshCommandRunner(connection));

                    fileManager.Initialize(connection, sshCommands);
                    sshService.Initialize(connection, sshCommands, sshInformationProvider);

                    if (settings.ConnectSshOnly)
                    {
                        // SSH-only mode raises Connected here; the messaging path raises it later
                        // from OnConnected.
                        NotifyConnectedState();
                        return new ConnectionResult(connection.IsConnected);
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // A failed messaging connect tears down the SSH side too but still returns
                    // ConnectMqttAsync's result with its message.
                    var underlyingConnectionResult = await ConnectMqttAsync().ConfigureAwait(false);
                    if (!underlyingConnectionResult.IsConnected)
                    {
                        await DisconnectAsync().ConfigureAwait(false);
                    }
                    return underlyingConnectionResult;
                }
                catch (SshAuthenticationException ex)
                {
                    // The message and the key-based flag depend on which provider was supplied for
                    // this attempt.
                    var message = GetAuthenticationErrorMessage(ex, sshInformationProvider);
                    await DisconnectAsync().ConfigureAwait(false);
                    var exception = new MessagingAuthenticationException(message, ex, currentSshInformationProvider != null);
                    return new ConnectionResult { IsConnected = false, ErrorInfo = ExceptionDispatchInfo.Capture(exception) };
                }
                catch (Exception ex)
                {
                    await DisconnectAsync().ConfigureAwait(false);
                    return new ConnectionResult { IsConnected = false, ErrorInfo = ExceptionDispatchInfo.Capture(ex) };
                }
            }
        }

        /// <summary>
        /// Polls every 50 ms, with no limit, while the agent is Installing or Starting, then
        /// returns true if it reached Started. Otherwise it verifies or installs the agent and
        /// starts it on the broker port, setting Installing, Starting or StartError along the way.
        /// Started is never set here; it arrives through OnAgentStatusChanged or OnConnected.
        /// Returns false when disconnected, when install fails or when starting throws.
        /// </summary>
        public async Task<bool> StartAgentAsync(AgentInfo agentInfo)
        {
            if (!IsConnected)
            {
                return false;
            }

            var agentStatus = GetAgentStatus(agentInfo);
            // GetAgentStatus returns Down once disconnected, which ends this wait.
            while (agentStatus == AgentStatus.Installing || agentStatus == AgentStatus.Starting)
            {
                tracer.UserVerbose(Resources.MessagingService_StartAgentWaiting, agentInfo.DisplayName, agentStatus.ToString(), AgentStatus.Started.ToString());
                await Task.Delay(50);
                agentStatus = GetAgentStatus(agentInfo);
            }

            if (agentStatus == AgentStatus.Started)
            {
                return true;
            }

            var agentCommands = CreateAgentCommands();

            var agentInstalled = await agentCommands.VerifyInstallationAsync(agentInfo).ConfigureAwait(false);
            if (!agentInstalled)
            {
                UpdateAgentStatus(agentInfo, AgentStatus.Installing);
                agentInstalled = await agentCommands.InstallAsync(agentInfo, true).ConfigureAwait(false);
            }
            var agentStarted = false;
            if (agentInstalled)
            {
                UpdateAgentStatus(agentInfo, AgentStatus.Starting);
                try
                {
                    // Settings hold seconds and the commands take milliseconds, so 30 becomes
                    // 30000.
                    var timeout = settings.StartProcessTimeoutSecs * 1000;
                    await agentCommands.StartProcessAsync(agentInfo, remoteTcpPort, timeout, startOptions).ConfigureAwait(false);
                    agentStarted = true;
                }
                catch
                {
                    // Any exception from starting is swallowed and surfaces only as StartError and
                    // a false result.
                    UpdateAgentStatus(agentInfo, AgentStatus.StartError);
                }
            }
            else
            {
                tracer.UserError(Resources.MessagingService_UnableToInstallAgent, agentInfo.DisplayName);
            }

            // Recorded even when install or start failed, so later Down events for this client id
            // carry this agent's info.
            agents.GetOrAdd(agentInfo.ClientId, agentInfo);
            return agentStarted;
        }

        public AgentCommands CreateAgentCommands()
        {
            // Built fresh on each call over the current sshCommands; ZipsPath replaces the default
            // only when it is set.
            var agentCommands = new AgentCommands(sshCommands, FileManager, settings.DeveloperMode);
            if (!string.IsNullOrEmpty(settings.ZipsPath))
            {
                agentCommands.ZipPath = settings.ZipsPath;
            }
            return agentCommands;
        }

        public void StopAgent(AgentInfo info)
        {
            // Only sends the stop request; status changes arrive later through events, and nothing
            // happens while disconnected.
            if (IsConnected)
            {
                MessagingClient.Send(new StopAgentMessage { ClientId = info.ClientId });
            }
        }

        public AgentStatus GetAgentStatus(AgentInfo agentInfo)
        {
            if (!IsConnected)
            {
                return AgentStatus.Down;
            }

            // Unseen clients are stored as Unknown, so from then on they appear in the map.
            return clientsStatus.GetOrAdd(agentInfo.ClientId, (clientId) => AgentStatus.Unknown);
        }

        /// <summary>
        /// Uniqueness is by message and result type pair, and a duplicate returns silently. Errors
        /// are traced, not thrown.
        /// </summary>
        public async Task RegisterHandlerAsync(IRequestHandler handler)
        {
            using (await asyncHandlersLockObject.LockAsync())
            {
                try
                {
                    if (requestHandlers.Any(h => h.MessageType == handler.MessageType && h.ResultType == handler.ResultType))
                    {
                        return;
                    }
                    requestHandlers.Add(handler);

                    // When not connected, the handler is only stored, and ConnectMqttAsync
                    // registers it later.
                    if (IsConnected && messageHandlerManager != null)
                    {
                        await TryRegisterHandlerAsync(handler).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    tracer.UserError(ex, Resources.MessagingService_RegisterHandler_Error,
                        handler.MessageType.Name,
                        GetMessageHandlerTopic(handler));
                }
            }
        }

        public BrokerCommands CreateBrokerCommands()
        {
            // Built fresh on each call over the current sshCommands; ZipsPath replaces the default
            // only when it is set.
            var brokerCommands = new BrokerCommands(sshCommands, FileManager, settings.DeveloperMode);
            if (!string.IsNullOrEmpty(settings.ZipsPath))
            {
                brokerCommands.ZipPath = settings.ZipsPath;
            }
            return brokerCommands;
        }

        public async Task DisconnectAsync()
        {
            if (!IsConnected)
            {
                return;
            }

            using (await asyncDisconnectLockObject.LockAsync())
            {
                // Closes the connection and drops the handler manager; the connection object,
                // sshCommands and stored handlers stay for the next connect.
                if (connection != null)
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }

                messageHandlerManager?.Dispose();
                messageHandlerManager = null;
            }
        }

        protected virtual void OnConnected(IEnumerable<string> activeClients)
        {
            // Replaces every status with the broker's active client list, marking each Started,
            // then raises Connected.
            clientsStatus.Clear();
            foreach (var client in activeClients)
            {
                UpdateClientStatus(client, AgentStatus.Started);
            }

            NotifyConnectedState();
        }

        void OnConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            // Statuses are cleared and Disconnected is raised before tracing; reasons other than
            // the three listed are raised but not traced.
            clientsStatus.Clear();
            NotifyDisconnectedState(e.Reason);

            switch (e.Reason)
            {
                case ClientDisconnectedReason.RemoteClient:
                    tracer.UserWarn(Resources.MessagingService_Disconnected_Remote);
                    break;
                case ClientDisconnectedReason.Closed:
                    tracer.Info(Resources.MessagingService_Disconnected_Closed);
                    break;
                case ClientDisconnectedReason.Error:
                    tracer.Error(Resources.MessagingService_Disconnected_Error, e.Message);
                    break;
            }
        }

        void OnAgentStatusChanged(object sender, AgentStatusData e)
        {
            UpdateAgentStatus(e.Agent, e.Status);
        }

        void OnClientStatusChanged(object sender, ClientStatusData e)
        {
            tracer.UserVerbose(Resources.MessagingService_ClientStatus_Changed, e.ClientId, e.Status);

            // Only Down is acted on. Known agents go through UpdateAgentStatus so
            // AgentStatusChanged fires, while unknown clients only update the map.
            if (e.Status == ClientStatus.Down)
            {
                AgentInfo agent = null;
                if (agents.TryGetValue(e.ClientId, out agent))
                {
                    UpdateAgentStatus(agent, AgentStatus.Down);
                }
                else
                {
                    UpdateClientStatus(e.ClientId, AgentStatus.Down);
                }
            }
        }

        void TraceStatus(AgentInfo agentInfo, AgentStatus status)
        {
            // Down and Unknown share one message; StartError and any other status produce no trace
            // here.
            switch (status)
            {
                case AgentStatus.Installing:
                    tracer.UserInfo(Resources.MessagingService_Agent_Installing, agentInfo.DisplayName);
                    break;
                case AgentStatus.Started:
                    tracer.UserInfo(Resources.MessagingService_Agent_Running, agentInfo.DisplayName);
                    break;
                case AgentStatus.Starting:
                    tracer.UserInfo(Resources.MessagingService_Agent_Starting, agentInfo.DisplayName);
                    break;
                case AgentStatus.Stopping:
                    tracer.UserInfo(Resources.MessagingService_Agent_Stopping, agentInfo.DisplayName);
                    break;
                case AgentStatus.Down:
                case AgentStatus.Unknown:
                    tracer.UserInfo(Resources.MessagingService_Agent_Unknown, agentInfo.DisplayName);
                    break;
            }
        }

        SshMessagingConnection GetMessagingConnection(Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
        {
            var messagingConnectionProvider = GetConnectionFactory();
            // Connects by host name when it resolves, otherwise by IP; the SSH port comes from the
            // resolved endpoint, and remoteTcpPort is the port the broker is started on.
            var ipAddress = UseHostName() ? host : endpoint.Address.ToString();
            var remotePort = endpoint.Port;

            return sshInformationProvider == null
                ? new SshMessagingConnection(ipAddress, remotePort, user, remoteTcpPort, passwordProvider, messagingConnectionProvider)
                : new SshMessagingConnection(ipAddress, remotePort, user, remoteTcpPort, sshInformationProvider, messagingConnectionProvider);
        }

        Func<int, Task<IMessagingConnection>> GetConnectionFactory()
        {
            // This one configuration object is shared by every factory call, and each call
            // overwrites its Port with the port it is given.
            var protocolConfiguration = new MqttConfiguration().AsMessagingDefault(settings.KeepAliveEnabled);
            return async (int port) =>
            {
                protocolConfiguration.Port = port;
                var mqttClient = (IMqttClient)await MqttClient.CreateAsync("127.0.0.1", protocolConfiguration).ConfigureAwait(false);
                var messagingMqttTopicEvaluator = new MqttTopicEvaluator(protocolConfiguration);
                var messagingConfiguration = new MessagingConfiguration
                {
                    DefaultMessagePriority = MessagePriority.Low,
                    DefaultWaitingTimeoutSecs = protocolConfiguration.WaitTimeoutSecs
                };
                return new MessagingConnection(mqttClient,
                    messagingMqttTopicEvaluator,
                    TopicGenerator,
                    SerializationManager.Default,
                    new MqttClientCredentials(clientId),
                    messagingConfiguration);
            };
        }

        async Task<ConnectionResult> ConnectMqttAsync()
        {
            // Order matters: the broker must run before the client connects, handlers need the
            // connected client, and active clients are fetched last so OnConnected raises
            // Connected only once all this is in place.
            if (settings.StartBroker &&
                !await StartBrokerAsync().ConfigureAwait(false))
            {
                return new ConnectionResult(false, Resources.MessagingService_ConnectMqtt_StartBrokerError);
            }

            // Attached to the connection object created by this ConnectAsync call.
            connection.Disconnected += OnConnectionDisconnected;
            await connection.ConnectAsync(false).ConfigureAwait(false);

            if (!IsConnected)
            {
                return new ConnectionResult(false, Resources.MessagingService_ConnectMqtt_ConnectError);
            }

            messageHandlerManager = new MessageHandlerManager(MessagingClient, TopicGenerator);
            foreach (var handler in requestHandlers)
            {
                await TryRegisterHandlerAsync(handler).ConfigureAwait(false);
            }

            if (settings.StartBroker)
            {
                // Sent only when this service is set to start the broker, with the client id fixed
                // by GenerateClientId.
                MessagingClient.Send(new RegisterMainClient { ClientId = clientId });
            }

            var activeClients = await GetActiveClientsAsync().ConfigureAwait(false);
            OnConnected(activeClients);

            return new ConnectionResult(IsConnected);
        }

        async Task TryRegisterHandlerAsync(IRequestHandler handler)
        {
            // A failed registration is traced with the handler's publish topic, not thrown.
            var registered = await messageHandlerManager.RegisterHandlerAsync(handler).ConfigureAwait(false);
            if (!registered)
            {
                tracer.UserError(Resources.MessagingService_RegisterHandler_Error,
                    handler.MessageType.Name,
                    GetMessageHandlerTopic(handler));
            }
        }

        string GetMessageHandlerTopic(IRequestHandler handler)
        {
            var topicsAttribute = handler.MessageType.GetCustomAttributes(typeof(TopicAttribute), false).FirstOrDefault() as TopicAttribute;

            // Null when the message type has no TopicAttribute.
            return topicsAttribute?.PublishTopic;
        }

        string GetAuthenticationErrorMessage(SshAuthenticationException ex, ISshInformationProvider sshInformationProvider)
        {
            var sb = new StringBuilder();
            // Key-based attempts get a three-part message: who failed, a cause chosen as
            // permission denied, no keys or else configuration, and the underlying SSH message.
            // Password attempts get one credentials message.
            if (currentSshInformationProvider != null)
            {
                sb.AppendFormat(Resources.MessagingService_Authentication_Error_SSH_Keys, user);
                sb.Append(" ");
                if (ex.IsPermissionDeniedError())
                {
                    sb.Append(Resources.MessagingService_Authentication_Error_SSH_Permission);
                    sb.Append(" ");
                }
                else if (sshInformationProvider != null && !sshInformationProvider.HasKeys())
                {
                    sb.Append(Resources.MessagingService_Authentication_Error_SSH_No_Keys);
                    sb.Append(" ");
                }
                else
                {
                    sb.Append(Resources.MessagingService_Authentication_Error_SSH_Configuration);
                    sb.Append(" ");
                }
                sb.AppendFormat(Resources.MessagingService_Authentication_Error_SSH_More, ex.Message);
            }
            else
            {
                sb.AppendFormat(Resources.MessagingService_Authentication_Error_Credentials, user);
            }
            return sb.ToString();
        }

        void UpdateAgentStatus(AgentInfo agentInfo, AgentStatus status)
        {
            // Traces, stores and then raises AgentStatusChanged, so handlers already see the
            // updated map.
            TraceStatus(agentInfo, status);
            UpdateClientStatus(agentInfo.ClientId, status);
            AgentStatusChanged?.Invoke(this, new AgentStatusData(agentInfo, status, ""));
        }

        void UpdateClientStatus(string clientId, AgentStatus status)
        {
            // Adds or overwrites; the last status written wins.
            clientsStatus.AddOrUpdate(clientId, status, (currentClientId, currentStatus) => status);
        }

        async Task<bool> StartBrokerAsync()
        {
            // A successful TCP probe skips install and start entirely. Otherwise this service's
            // Version is verified or installed and started, and exceptions from starting propagate
            // to ConnectAsync's catch.
            if (IsBrokerRunning())
            {
                return true;
            }

            var brokerCommands = CreateBrokerCommands();
            var brokerInstalled = await brokerCommands.VerifyInstallationAsync(Version).ConfigureAwait(false);
            if (!brokerInstalled)
            {
                tracer.UserInfo(Resources.MessagingService_StartBroker_Installing, Version);
                brokerInstalled = await brokerCommands.InstallAsync(Version, true).ConfigureAwait(false);
            }
            if (brokerInstalled)
            {
                tracer.UserInfo(Resources.MessagingService_StartBroker_Starting, Version, remoteTcpPort);
                var timeout = settings.StartProcessTimeoutSecs * 1000;
                await brokerCommands.StartProcessAsync(Version, remoteTcpPort, timeout, startOptions).ConfigureAwait(false);
                return true;
            }
            else
            {
                tracer.UserError(Resources.MessagingService_UnableToInstallBroker);
            }
            return false;
        }

        bool IsBrokerRunning()
        {
            // Any failure to open the socket counts as not running, and the probe socket is closed
            // right away.
            try
            {
                using (var tcpClient = new TcpClient(host, remoteTcpPort))
                {
                    return tcpClient.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        static readonly Regex ValidClientIdLettersRegex = new Regex("^[a-zA-Z]+$");

        string GenerateClientId(ConnectionSettings settings)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                // Keeps ASCII letters and digits of the OS user name, cut to five characters,
                // after the prefix and process id; prefix "vs", process 4312 and user "ab.cdef"
                // give "vs4312abcde". The result is capped at 65535 characters and computed once.
                var userName = new string(System.Environment.UserName.Where((c) => ValidClientIdLettersRegex.IsMatch(c.ToString()) || char.IsDigit(c)).ToArray());
                if (userName.Length > 5)
                {
                    userName = userName.Substring(0, 5);
                }

                var generatedId = settings.ClientIdPrefix + Process.GetCurrentProcess().Id.ToString() + userName;

                if (generatedId.Length > 65535)
                {
                    generatedId = generatedId.Substring(0, 65535);
                }
                clientId = generatedId;
            }
            return clientId;
        }

        async Task<IEnumerable<string>> GetActiveClientsAsync()
        {
            if (IsConnected)
            {
                // A failing request propagates; a reply without a list yields an empty sequence,
                // as does being disconnected.
                var result = await MessagingClient.PostAsync<GetActiveClientsMessage, GetActiveClientsResult>(new GetActiveClientsMessage()).ConfigureAwait(false);
                if (result.ActiveClients != null)
                {
                    return result.ActiveClients;
                }
            }
            return Enumerable.Empty<string>();
        }

        bool UseHostName()
        {
            return UseHostName(host);
        }

        bool UseHostName(string hostName)
        {
            try
            {
                // An empty host or any lookup failure means the IP endpoint is used instead.
                return !string.IsNullOrEmpty(hostName) && Dns.GetHostAddresses(hostName).Any();
            }
            catch
            {
                return false;
            }
        }

        void NotifyConnectedState()
        {
            Connected?.Invoke(this, EventArgs.Empty);
        }

        void NotifyConnectingState(ConnectionData connectionInfo)
        {
            Connecting?.Invoke(this, connectionInfo);
        }

        void NotifyDisconnectedState(ClientDisconnectedReason reason)
        {
            Disconnected?.Invoke(this, reason);
        }
    }
}
