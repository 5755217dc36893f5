/*
 * Abstract agent that joins a messaging server over MQTT, by default on loopback port 1883.
 * `StartAsync` runs in a fixed order: pre-connection init, connection, post-connection init,
 * registration of built-in and custom handlers, a log-file announcement, and finally the
 * rethrowing of any init errors. Errors from the two init hooks are collected rather than thrown,
 * so the connection and handlers exist before those errors surface. `StopAsync` disposes the
 * handlers and task runner and disconnects. `MonitorCompletion` polls with pings and runs a
 * callback once the agent stops or the link fails. Drops of the connection reach subclasses
 * through `OnDisconnected` and reach subscribers through `Disconnected`.
 */
namespace Xamarin.Messaging.Client
{
    using Properties;
    using Serialization;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Mqtt;
    using System.Net.Mqtt.Client;
    using System.Runtime.ExceptionServices;
    using System.Threading.Tasks;
    using System.Timers;

    /// <summary>
    /// Base agent class.
    /// </summary>
    public abstract class Agent
    {
        /// <summary>
        /// Starting with an empty delegate lets `OnConnectionDisconnected` raise the event without
        /// a null check.
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> Disconnected = (sender, e) => { };

        private readonly ITracer tracer;
        /// <summary>
        /// This serializer is handed to the connection in `ConnectAsync`, so every message uses it.
        /// </summary>
        protected readonly IMessagingSerializer serializer = SerializationManager.Default;
        /// <summary>
        /// Obtained in the constructor; `StopAsync` disposes it and sets it to null.
        /// </summary>
        protected TaskRunner agentTaskRunner;
        private MessageHandlerManager messageHandlerManager;
        private IMessagingConnection connection;
        private IMessagingClient client;
        /// <summary>
        /// Non-null after the first `MonitorCompletion` call, which makes later calls no-ops.
        /// </summary>
        private Timer monitorCompletionTimer;

        /// <summary>
        /// Initializes the agent assigning default values.
        /// </summary>
        public Agent()
        {
            agentTaskRunner = TaskRunner.Get();
            tracer = Tracer.Get(GetType());
            HostAddress = IPAddress.Loopback.ToString();
            // These defaults apply unless a caller sets `HostAddress` or `Port` before
            // `StartAsync`; `AgentConsoleRunner` sets `Port`.
            Port = 1883;
        }

        /// <summary>
        /// Indicates whether the agent is up and running.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Indicates whether the agent is connected to the underlying communication channel.
        /// </summary>
        public bool IsConnected
        {
            // False before `ConnectAsync` and again after `StopAsync` clears `connection`.
            get { return connection != null && connection.IsConnected; }
        }

        /// <summary>
        /// The <see cref="IMessagingClient"/> instance once the agent is connected. Otherwise will be null.
        /// </summary>
        public IMessagingClient Client
        {
            // Null until `ConnectAsync` completes; `StopAsync` does not clear it.
            get { return client; }
        }

        /// <summary>
        /// The agent name. To be used by the user to identify the agent from the Xamarin Build Host console.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The agent version.
        /// </summary>
        public abstract string Version { get; }

        /// <summary>
        /// The address of the messaging server to connect to.
        /// </summary>
        public string HostAddress { get; set; }

        /// <summary>
        /// The communication port to be used while connecting to the messaging server.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The collection of <see cref="IRequestHandler"/> handlers registered for this agent.
        /// </summary>
        public IEnumerable<IRequestHandler> RegisteredHandlers
        {
            get
            {
                // The iterator body runs only when enumerated, and it reads the manager assigned
                // in `StartAsync`. Enumerate only between `StartAsync` and `StopAsync`, when the
                // manager is set.
                foreach (var handler in messageHandlerManager.RequestHandlers)
                {
                    yield return handler;
                }
            }
        }

        /// <summary>
        /// Indicates whether the agent is in development mode.
        /// </summary>
        public bool DeveloperMode { get; internal set; }

        /// <summary>
        /// When overloaded allows inheritors perform custom initialization on the main thread before connecting.
        /// </summary>
        /// <returns>
        /// A task that once completed it will let the agent start connecting.
        /// </returns>
        protected virtual Task InitializeOnMainThreadAsync()
        {
            // Called synchronously from `StartAsync` before its first await, so it runs on the
            // caller's thread. Later steps may continue on pool threads because of
            // `ConfigureAwait(false)`.
            return Task.FromResult(true);
        }

        /// <summary>
        /// When overloaded allows inheritors perform custom initialization after connecting.
        /// </summary>
        protected virtual Task InitializeAfterConnectionAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// When overloaded allows inheritors to register their own message handlers.
        /// </summary>
        /// <param name="manager">The manager used to register the handlers.</param>
        protected virtual Task RegisterCustomHandlersAsync(MessageHandlerManager manager)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Starts the agent and all its subsystems to handle messaging.
        /// </summary>
        /// <returns>
        /// The task representing the start.
        /// </returns>
        public async Task StartAsync()
        {
            // A repeat call returns at once; `IsRunning` becomes true only at the very end of a
            // successful start.
            if (IsRunning)
            {
                return;
            }

            var agentInfo = new AgentInfo(Name, Version);
            tracer.Info(Resources.Agent_Starting, agentInfo.Name, agentInfo.Version, Process.GetCurrentProcess().Id);

            // Errors are held as `ExceptionDispatchInfo`, so a later rethrow keeps the original
            // stack trace.
            var initializationErrors = new List<ExceptionDispatchInfo>();
            try
            {
                tracer.Info(Resources.Agent_Initializing);
                await InitializeOnMainThreadAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                initializationErrors.Add(ExceptionDispatchInfo.Capture(ex));
            }

            // Topic patterns containing `{agent}` or `{client}` get the agent name or client id
            // substituted.
            var topicGenerator = new TopicGenerator(new Dictionary<string, string>
            {
                { "{agent}", Name},
                { "{client}", agentInfo.ClientId }
            });

            // Connection failures are not caught here; they leave `StartAsync` faulted with
            // `IsRunning` still false.
            await ConnectAsync(agentInfo, topicGenerator)
                .ConfigureAwait(false);

            try
            {
                tracer.Info(Resources.Agent_Initializing);
                await InitializeAfterConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                initializationErrors.Add(ExceptionDispatchInfo.Capture(ex));
            }

            tracer.Info(Resources.Agent_RegisteringHandlers);
            // The manager needs the connected client, so it must be created after `ConnectAsync`.
            messageHandlerManager = new MessageHandlerManager(client, topicGenerator);
            await messageHandlerManager.RegisterHandlerAsync<PingMessage, AckMessage>(new PingHandler())
                .ConfigureAwait(false);
            await messageHandlerManager.RegisterHandlerAsync<GetAgentVersionMessage, AgentVersionResult>(new AgentVersionHandler(this))
                .ConfigureAwait(false);
            await messageHandlerManager.RegisterHandlerAsync<StopAgentMessage>(new StopAgentHandler(this))
                .ConfigureAwait(false);
            // A request for log files is answered by resending the same messages sent at start-up.
            await messageHandlerManager.RegisterHandlerAsync<ListMacLogFilesMessage>(new DefaultHandler<ListMacLogFilesMessage>(_ => SendLogFileMessages()))
                .ConfigureAwait(false);

            await RegisterCustomHandlersAsync(messageHandlerManager).ConfigureAwait(false);

            // Does nothing if the connection is not up.
            SendLogFileMessages();

            // With the default `HandleInitializationErrorAsync`, the first collected error is
            // rethrown here, so the start fails and `IsRunning` is never set.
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
                    await connection.DisconnectAsync()
                        .ConfigureAwait(false);
                    connection = null;
                }

                throw;
            }

            tracer.Info(Resources.Agent_Started, Name, Version);
            IsRunning = true;
        }

        /// <summary>
        /// Allows the agent to user custom code that should be called once it has finished.
        /// </summary>
        /// <param name="completionAction">The action to be performed once the agent has completed.</param>
        public void MonitorCompletion(Action completionAction)
        {
            // Only the first caller's action is used; later actions are ignored.
            if (monitorCompletionTimer != null)
            {
                return;
            }

            monitorCompletionTimer = new Timer();
            // With `AutoReset` false, the timer fires once per `Start`. The handler restarts it
            // only after a successful ping, so checks are 5 seconds apart and never overlap.
            monitorCompletionTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
            monitorCompletionTimer.AutoReset = false;
            monitorCompletionTimer.Enabled = true;
            monitorCompletionTimer.Elapsed += (sender, e) =>
            {
                // `IsRunning` is checked first, so `Client` is read only after a completed start,
                // when it is set.
                if (!IsRunning || !Client.IsConnected)
                {
                    completionAction.Invoke();
                    return;
                }

                try
                {
                    // A ping that throws is taken as a dead link and ends the monitoring.
                    client.Post(new PingMessage { ClientId = Client.Id });
                    monitorCompletionTimer.Start();
                }
                catch
                {
                    completionAction();
                }
            };
            monitorCompletionTimer.Start();
        }

        /// <summary>
        /// Stops the agent and disposes of allocated resources.
        /// </summary>
        /// <returns>
        /// The task representing the stop operation.
        /// </returns>
        public async Task StopAsync()
        {
            if (IsRunning)
            {
                tracer.Info(Resources.Agent_Stopping, Name);

                // Handlers are disposed first, so no requests are served during the disconnect.
                messageHandlerManager?.Dispose();
                messageHandlerManager = null;

                agentTaskRunner?.Dispose();
                agentTaskRunner = null;

                if (connection != null)
                {
                    // Unsubscribing before `DisconnectAsync` keeps this deliberate stop from
                    // reaching `OnDisconnected` and the `Disconnected` event.
                    connection.Disconnected -= OnConnectionDisconnected;
                    await connection.DisconnectAsync()
                        .ConfigureAwait(false);
                    connection = null;
                }

                IsRunning = false;
            }
        }

        /// <summary>
        /// Allows agent implementers to send any custom log files that should be passed to the server.
        /// </summary>
        protected virtual void SendCustomLogFileMessages()
        {
            // Do nothing by default. Avoids inheritors requiring to call base when calling this method.
        }

        /// <summary>
        /// When overloaded allows inheritors to handle initialization errors in an customized manner.
        /// </summary>
        /// <param name="initializationError">The error to be handled.</param>
        /// <returns>
        /// Return a completed task to signal the error has been handled or an already faulted task.
        /// </returns>
        protected virtual Task HandleInitializationErrorAsync(ExceptionDispatchInfo initializationError)
        {
            // `Throw` rethrows with the original stack trace, so the return below is never
            // reached. An override that returns a completed task lets the start go on.
            initializationError.Throw();
            return Task.FromResult(false);
        }

        /// <summary>
        /// Called once the underlying communication channel has been disconnected.
        /// </summary>
        protected virtual void OnDisconnected()
        {
            // Nothing to do by default. Avoids inheritors requiring to call the base.
        }

        private async Task ConnectAsync(AgentInfo agentInfo, ITopicGenerator topicGenerator)
        {
            tracer.Info(Resources.Agent_Connecting);

            // The messaging defaults are applied first; only the port is then replaced by the
            // agent's own.
            ProtocolConfiguration configuration = new ProtocolConfiguration().AsMessagingDefault();
            configuration.Port = this.Port;
            var mqttclient = new ClientInitializer(HostAddress).Initialize(configuration);
            var topicEvaluator = new TopicEvaluator(configuration);
            // The client id from `AgentInfo` is used as the MQTT credentials, and the same id is
            // used as the `{client}` topic value.
            var credentials = new ClientCredentials(agentInfo.ClientId);

            var messagingConfiguration = new MessagingConfiguration
            {
                DefaultMessagePriority = MessagePriority.Highest,
                DefaultWaitingTimeoutSecs = configuration.WaitingTimeoutSecs
            };

            connection = new MessagingConnection(
                    mqttclient, topicEvaluator, topicGenerator, this.serializer,
                    credentials, messagingConfiguration);
            connection.Disconnected += OnConnectionDisconnected;
            // With automatic reconnect off, a dropped link stays down and raises `Disconnected`,
            // which is what lets a host end.
            client = await connection.ConnectAsync(automaticReconnect: false)
                .ConfigureAwait(false);
        }

        private async Task HandleInitializationErrorsAsync(IEnumerable<ExceptionDispatchInfo> initializationErrors)
        {
            // Errors are handled in the order collected; the first handler that throws stops the
            // loop and the rest are not handled.
            foreach (var error in initializationErrors)
            {
                await HandleInitializationErrorAsync(error)
                    .ConfigureAwait(false);
            }
        }

        protected void SendLogFileMessages()
        {
            if (IsConnected)
            {
                // The file name comes from the tracing configuration with ".log" added; custom
                // files are sent right after it.
                client.Send(new MacLogFileMessage { LogFile = $"{TracingConfiguration.GetLogFileNameWithoutExtension()}.log" });
                SendCustomLogFileMessages();
            }
        }

        private void OnConnectionDisconnected(object sender, DisconnectedEventArgs e)
        {
            // Subclass cleanup runs before external subscribers hear of the drop.
            OnDisconnected();
            Disconnected(this, e);
        }
    }
}
