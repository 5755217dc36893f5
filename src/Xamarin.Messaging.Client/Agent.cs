/*
 * Base agent that connects to an MQTT broker, registers request handlers and reports its log file
 * names to the host. StartAsync keeps a fixed order: first-stage initialization, connection,
 * post-connection initialization, built-in then custom handler registration, a log-file
 * announcement, then replay of captured initialization errors; IsRunning is set only after all of
 * that returns. Initialization failures are captured instead of thrown at once, so the agent still
 * connects and registers handlers before HandleInitializationErrorAsync sees them. StopAsync tears
 * down handlers, task runner and connection under an async lock, and connection loss reaches
 * subclasses through OnDisconnected and callers through the Disconnected event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Base class for an agent process that connects to a messaging host and answers its requests.
    /// </summary>
    public abstract class Agent
    {
        /// <summary>
        /// Default serializer handed to the connection, so messages this agent sends and receives
        /// go through it.
        /// </summary>
        protected readonly IMessagingSerializer serializer = SerializationManager.Default;
        protected TaskRunner agentTaskRunner;
        /// <summary>
        /// Serializes StopAsync so only one caller performs the teardown.
        /// </summary>
        readonly AsyncLock asyncLockObject = new AsyncLock();
        readonly ITracer tracer;
        /// <summary>
        /// Created in StartAsync after connecting and cleared by StopAsync; TryRegisterHandlerAsync
        /// and RegisteredHandlers need it set.
        /// </summary>
        MessageHandlerManager messageHandlerManager;
        protected IMessagingConnection connection;
        IMessagingClient client;
        /// <summary>
        /// Created by the first MonitorCompletion call; later calls find it set and ignore their
        /// action.
        /// </summary>
        Timer monitorCompletionTimer;

        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = (sender, e) => { };

        public abstract string Name { get; }

        public abstract string Version { get; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Xamarin.Messaging.Client.Agent" /> class.
        /// </summary>
        public Agent()
        {
            agentTaskRunner = TaskRunner.Get();
            tracer = Tracer.Get(GetType());

            HostAddress = IPAddress.Loopback.ToString();
            Port = 1883; // Default port
        }

        public bool IsRunning { get; set; }

        public bool IsConnected => connection != null && connection.IsConnected;

        public IMessagingClient Client => client;

        /// <summary>
        ///     Gets or sets the agent host address.
        /// </summary>
        public string HostAddress { get; set; }

        /// <summary>
        ///     Gets or sets the agent host port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Enumerated lazily, so messageHandlerManager is read only when iteration starts; iterate
        /// only while the agent is started.
        /// </summary>
        public IEnumerable<IRequestHandler> RegisteredHandlers
        {
            get
            {
                foreach (var requestHandler in messageHandlerManager.RequestHandlers)
                    yield return requestHandler;
            }
        }

        public bool DeveloperMode { get; internal set; }

        /// <summary>
        ///     Starts the Agent Client.
        /// </summary>
        /// <exception cref="Exception">If Agent initialization has failed.</exception>
        public async Task StartAsync()
        {
            // A second call after a completed start returns without reconnecting.
            if (IsRunning)
                return;

            // The ClientId from AgentInfo is used both in topic generation and as the MQTT client
            // credentials.
            var agentInfo = new AgentInfo(Name, Version);
            tracer.Info(Resources.Agent_Starting, agentInfo.Name, agentInfo.Version, Process.GetCurrentProcess().Id);

            // Captured errors keep their original stack traces so ExceptionDispatchInfo.Throw can
            // rethrow them later.
            var initializationErrors = new List<ExceptionDispatchInfo>();
            try
            {
                tracer.Info(Resources.Agent_Initializing);
                await InitializeOnMainThreadAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                initializationErrors.Add(ExceptionDispatchInfo.Capture(e));
            }

            // Maps the {agent} and {client} placeholders to this agent's name and client ID for
            // topic generation.
            var topicGenerator = new TopicGenerator(new Dictionary<string, string>
            {
                {"{agent}", Name},
                {"{client}", agentInfo.ClientId}
            });

            // Connection errors are not captured; they leave StartAsync directly with IsRunning
            // still false.
            await ConnectAsync(agentInfo, topicGenerator).ConfigureAwait(false);

            try
            {
                tracer.Info(Resources.Agent_Initializing);
                await InitializeAfterConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                initializationErrors.Add(ExceptionDispatchInfo.Capture(e));
            }

            tracer.Info(Resources.Agent_RegisteringHandlers);
            // Needs the client created by ConnectAsync, so registration must follow connecting.
            messageHandlerManager = new MessageHandlerManager(client, topicGenerator);
            // Built-in handlers go first, then the subclass's; a failed registration is only
            // logged, not thrown.
            await TryRegisterHandlerAsync(new PingHandler()).ConfigureAwait(false);
            await TryRegisterHandlerAsync(new TestHandler()).ConfigureAwait(false);
            await TryRegisterHandlerAsync(new AgentVersionHandler(this)).ConfigureAwait(false);
            await TryRegisterHandlerAsync(new StopAgentHandler(this)).ConfigureAwait(false);
            // Answers the host's log file listing request by resending the log file messages.
            await TryRegisterHandlerAsync(new DefaultHandler<ListMacLogFilesMessage>(_ => SendLogFileMessages())).ConfigureAwait(false);
            await RegisterCustomHandlersAsync(messageHandlerManager).ConfigureAwait(false);

            SendLogFileMessages();

            // With the default HandleInitializationErrorAsync the first captured error is rethrown
            // here, so IsRunning stays false and the handlers and connection are released before
            // the error propagates.
            try
            {
                await HandleInitializationErrorsAsync(initializationErrors).ConfigureAwait(false);
            }
            catch
            {
                messageHandlerManager?.Dispose();
                messageHandlerManager = null;
                if (connection != null)
                {
                    connection.Disconnected -= OnConnectionDisconnected;
                    await connection.DisconnectAsync().ConfigureAwait(false);
                    connection = null;
                }
                throw;
            }

            IsRunning = true;
        }

        /// <summary>
        /// Polls every 5 seconds with a one-shot timer that is restarted only after a successful
        /// ping; the action runs when the agent stops running, the client disconnects or a ping
        /// throws, and the timer then stays stopped.
        /// </summary>
        public void MonitorCompletion(Action completionAction)
        {
            if (monitorCompletionTimer == null)
            {
                monitorCompletionTimer = new Timer();
                monitorCompletionTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                // With AutoReset off, elapsed handlers cannot overlap while a ping is awaited; the
                // handler restarts the timer itself.
                monitorCompletionTimer.AutoReset = false;
                monitorCompletionTimer.Enabled = true;

                monitorCompletionTimer.Elapsed += async (sender, e) =>
                {
                    if (!IsRunning || !Client.IsConnected)
                    {
                        completionAction();
                    }
                    else
                    {
                        try
                        {
                            await client.PostAsync(new PingMessage { ClientId = Client.Id }).ConfigureAwait(false);
                            monitorCompletionTimer.Start();
                        }
                        catch
                        {
                            completionAction();
                        }
                    }
                };

                monitorCompletionTimer.Start();
            }
        }

        /// <summary>
        ///     Stops the Agent Client.
        /// </summary>
        /// <exception cref="Exception">If Agent stop has failed.</exception>
        public async Task StopAsync()
        {
            // Checked before and again inside the lock, so callers that waited skip teardown
            // another caller already finished.
            if (IsRunning)
            {
                using (await asyncLockObject.LockAsync())
                {
                    if (IsRunning)
                    {
                        tracer.Info(Resources.Agent_Stopping, Name);

                        await OnStoppingAsync().ConfigureAwait(false);
                        messageHandlerManager?.Dispose();
                        messageHandlerManager = null;
                        agentTaskRunner?.Dispose();
                        agentTaskRunner = null;
                        if (connection != null)
                        {
                            await connection.DisconnectAsync().ConfigureAwait(false);
                            connection.Disconnected -= OnConnectionDisconnected;
                            connection = null;
                        }
                        IsRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while disconnected; the name is the tracing log file base name plus .log,
        /// e.g. agent-42 gives agent-42.log, followed by any subclass log files.
        /// </summary>
        protected void SendLogFileMessages()
        {
            if (IsConnected)
            {
                var macLogFileMessage = new MacLogFileMessage
                {
                    LogFile = string.Format("{0}.log", TracingConfiguration.GetLogFileNameWithoutExtension())
                };
                client.Send(macLogFileMessage, false);

                SendCustomLogFileMessages();
            }
        }

        protected virtual Task InitializeOnMainThreadAsync()
        {
            return Task.FromResult(true);
        }

        protected virtual Task InitializeAfterConnectionAsync()
        {
            return Task.FromResult(true);
        }

        protected virtual Task RegisterCustomHandlersAsync(MessageHandlerManager manager)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// On a false result, logs the message type name and the publish topic from its
        /// TopicAttribute; the topic is null when the type has no such attribute.
        /// </summary>
        protected async Task TryRegisterHandlerAsync(IRequestHandler handler)
        {
            if (await messageHandlerManager.RegisterHandlerAsync(handler).ConfigureAwait(false))
                return;

            var topicAttribute = handler.MessageType.GetCustomAttributes(typeof(TopicAttribute), false).FirstOrDefault() as TopicAttribute;
            var topic = topicAttribute?.PublishTopic;

            tracer.Error(Resources.Agent_RegisterHandler_Error, handler.MessageType.Name, topic);
        }

        /// <summary>
        ///     Send all custom log messages to the host
        /// </summary>
        protected virtual void SendCustomLogFileMessages()
        {
        }

        /// <summary>
        ///     Handle an exception which failed initialization tasks
        /// </summary>
        /// <param name="initializationError">Initialization error.</param>
        protected virtual Task HandleInitializationErrorAsync(ExceptionDispatchInfo initializationError)
        {
            // Rethrows the captured exception with its original stack, so the return below is
            // never reached; overrides can log or tolerate errors instead of failing startup.
            initializationError.Throw();

            return Task.FromResult(false);
        }

        protected virtual Task OnStoppingAsync()
        {
            return Task.FromResult(true);
        }

        protected virtual void OnDisconnected()
        {
        }

        /// <summary>
        /// Builds an MQTT client for HostAddress and Port, wraps it in a MessagingConnection with
        /// this agent's topic generator, serializer and client ID, and hooks Disconnected before
        /// connecting.
        /// </summary>
        async Task ConnectAsync(AgentInfo agentInfo, ITopicGenerator topicGenerator)
        {
            tracer.Info(Resources.Agent_Connecting);

            var protocolConfiguration = new MqttConfiguration().AsMessagingDefault();
            protocolConfiguration.Port = Port;
            var mqttClient = await MqttClient.CreateAsync(HostAddress, protocolConfiguration).ConfigureAwait(false);
            var topicEvaluator = new MqttTopicEvaluator(protocolConfiguration);

            var clientCredentials = new MqttClientCredentials(agentInfo.ClientId);
            var messagingConfiguration = new MessagingConfiguration {
                DefaultMessagePriority = MessagePriority.High,
                DefaultWaitingTimeoutSecs = protocolConfiguration.WaitTimeoutSecs
            };
            connection = new MessagingConnection(
                mqttClient,
                topicEvaluator,
                topicGenerator,
                serializer,
                clientCredentials,
                messagingConfiguration);
            connection.Disconnected += OnConnectionDisconnected;
            client = await connection.ConnectAsync(false).ConfigureAwait(false);
        }

        /// <summary>
        /// Errors are handled in capture order, pre-connection first; with the default handler the
        /// first one throws and the rest are never handled.
        /// </summary>
        async Task HandleInitializationErrorsAsync(IEnumerable<ExceptionDispatchInfo> initializationErrors)
        {
            foreach (var initializationError in initializationErrors)
            {
                await HandleInitializationErrorAsync(initializationError).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The subclass hook runs before external Disconnected subscribers, such as
        /// AgentConsoleRunner's stop signal.
        /// </summary>
        void OnConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            OnDisconnected();
            Disconnected?.Invoke(this, e);
        }
    }
}
