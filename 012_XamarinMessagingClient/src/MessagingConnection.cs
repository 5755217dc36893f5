/*
 * Wraps an MQTT client: ConnectAsync connects with the stored credentials and a last-will message,
 * then builds a MessagingClient over the same inner client. Disconnects are reported through the
 * Disconnected event. Unexpected closes come from the inner client's Closed event and are mapped
 * to a DisconnectedReason. Deliberate disconnects are reported by DisposeAsync, which detaches
 * that handler first so a single close is not reported twice. Disposal is one-way: after
 * DisconnectAsync, Dispose or a failed connect, ConnectAsync throws ObjectDisposedException.
 */
namespace Xamarin.Messaging.Client
{
    using System;
    using System.Net.Mqtt;
    using System.Net.Mqtt.Client;
    using System.Net.Mqtt.Packets;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Threading.Tasks;
    using Contracts.Messages;
    using Contracts.Topics;
    using Exceptions;
    using Serialization;

    /// <summary>
    /// Represents a connection to a Xamarin Messaging Server.
    /// </summary>
    public class MessagingConnection : IMessagingConnection
    {
        private static readonly ITracer tracer = Tracer.Get<MessagingConnection>();

        private readonly IClient innerClient;
        private readonly ITopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly ClientCredentials credentials;
        private readonly MessagingConfiguration configuration;
        /// <summary>
        /// Set at the end of every disposing DisposeAsync call, including the one a failed connect
        /// triggers.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// True only while DisposeAsync is disconnecting; OnClientClosed ignores closes during that
        /// window.
        /// </summary>
        private bool disconnecting = false;
        private readonly object disconnectionLockObject = new object();

        /// <summary>
        /// Null until a connect succeeds, and null again after disposal.
        /// </summary>
        private IMessagingClient client;

        /// <summary>
        /// Occurs when this instance is disconnected from the message broker.
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> Disconnected = (sender, args) => { };

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagingConnection" /> class.
        /// </summary>
        /// <param name="innerClient">The inner client.</param>
        /// <param name="topicEvaluator">The topic evaluator.</param>
        /// <param name="topicGenerator">The topic generator.</param>
        /// <param name="serializer">The messaging serializer.</param>
        /// <param name="credentials">The client credentials.</param>
        /// <param name="configuration">The <see cref="Xamarin.Messaging.Client.MessagingConfiguration"/>.</param>
        public MessagingConnection(
            IClient innerClient,
            ITopicEvaluator topicEvaluator,
            ITopicGenerator topicGenerator,
            IMessagingSerializer serializer,
            ClientCredentials credentials,
            MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.topicEvaluator = topicEvaluator;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.credentials = credentials;
            this.configuration = configuration;

            // Stays subscribed until a deliberate disconnect removes it, so remote drops and
            // socket failures raise Disconnected.
            this.innerClient.Closed += this.OnClientClosed;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected to the message broker.
        /// </summary>
        /// <value><c>true</c> if this instance is connected otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get
            {
                // Depends on the messaging client rather than the inner client, so it is false
                // before a successful connect even if the socket is open.
                return this.client != null && this.client.IsConnected;
            }
        }

        /// <summary>
        /// Gets the messaging client.
        /// </summary>
        /// <value>The messaging client.</value>
        public IMessagingClient Client
        {
            get
            {
                return this.client;
            }
        }

        /// <summary>
        /// Gets the inner MQTT client.
        /// </summary>
        /// <value>The MQTT client.</value>
        public IClient MqttClient
        {
            get
            {
                return this.innerClient;
            }
        }

        /// <summary>
        /// Connects to the message broker.
        /// </summary>
        /// <param name="cleanSession">Uses a fresh session when connecting. Defaults to false.</param>
        /// <returns>Asynchronously returns the messaging client.</returns>
        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = false)
        {
            this.CheckDisposed();

            // Calling connect again on a live connection throws instead of reconnecting.
            if (this.IsConnected)
            {
                throw new MessagingException(Properties.Resources.MessagingConnection_ClientAlreadyConnected);
            }

            try
            {
                var lastWillMessage = MessagingConstants.GetLastWillMessage(this.credentials.ClientId);
                // The last-will message is built from the client id and uses at-least-once
                // delivery without retain. Under MQTT, the broker publishes it if this client
                // drops without a clean disconnect.
                var will = new Will(MessagingConstants.LastWillTopic, QualityOfService.AtLeastOnce, false, lastWillMessage);
                // When cleanSession is false, the broker may resume the earlier session kept for
                // this client id.
                if (this.client != null)
                {
                    this.client.Dispose();
                    this.client = null;
                }

                await this.innerClient.ConnectAsync(this.credentials, will, cleanSession).ConfigureAwait(false);
                // The messaging client is created only after the connect succeeds, so a failure
                // leaves IsConnected false.
                this.client = new MessagingClient(this.innerClient, this.topicEvaluator, this.topicGenerator, this.serializer, this.configuration);

                return this.client;
            }
            catch (ClientException clientEx)
            {
                string error = string.Empty;
                // A timeout wrapped in a ClientException produces the connection-incomplete
                // message; any other inner error produces the underlying-client message. Both
                // messages include the client id.
                if (clientEx.InnerException != null && clientEx.InnerException is TimeoutException)
                {
                    error = string.Format(Properties.Resources.MessagingConnection_ConnectionIncomplete, this.credentials.ClientId);
                }
                else
                {
                    error = string.Format(Properties.Resources.MessagingConnection_UnderlyingClientError, this.credentials.ClientId);
                }

                tracer.Error(clientEx, error);
                // A failed connect disposes the whole connection, so retrying needs a new
                // instance. Exceptions other than ClientException propagate without this cleanup.
                await this.DisconnectAsync().ConfigureAwait(false);

                throw new MessagingException(error, clientEx);
            }
        }

        /// <summary>
        /// Disconnects from the message broker.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await this.DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        void IDisposable.Dispose()
        {
            // Blocks the calling thread until the asynchronous disconnect completes.
            this.DisconnectAsync().Wait();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        /// resources.
        /// </param>
        protected virtual async Task DisposeAsync(bool disposing)
        {
            // Only the disposing path does any work, and it runs once.
            if (this.disposed || !disposing)
            {
                return;
            }

            try
            {
                // If the inner client is already disconnected, no Disconnected event is raised
                // here; only cleanup runs.
                if (this.innerClient != null && this.innerClient.IsConnected)
                {
                    this.disconnecting = true;
                    // Detaching before DisconnectAsync stops OnClientClosed from reporting the
                    // close this method causes.
                    this.innerClient.Closed -= this.OnClientClosed;
                    var closedTask = Observable.FromEventPattern<ClosedEventArgs>(
                            h => this.innerClient.Closed += h,
                            h => this.innerClient.Closed -= h)
                    .FirstOrDefaultAsync()
                    .ToTask();
                    await this.innerClient.DisconnectAsync().ConfigureAwait(false);

                    // We must give some time to the client to send the disconnect message.
                    var closed = await closedTask.ToObservable()
                    .Timeout(MessagingConstants.MessagingDisconnectTimeout);

                    // Reports a Closed reason with the broker's close message. If no Closed event
                    // arrives within the timeout, the resulting TimeoutException is reported as an
                    // Error below.
                    this.Disconnected(this, new DisconnectedEventArgs(DisconnectedReason.Closed, closed.EventArgs.Message));
                }
            }
            catch (Exception exception)
            {
                // Failures are traced as warnings and reported as an Error reason carrying the
                // exception message; they are not rethrown.
                tracer.Warn(exception, Properties.Resources.MessagingConnection_Dispose_Error);
                this.Disconnected(this, new DisconnectedEventArgs(DisconnectedReason.Error, exception.Message));
            }
            finally
            {
                // Runs on every disposing path, so the messaging client is always released and the
                // instance is marked disposed.
                if (this.client != null)
                {
                    this.client.Dispose();
                    this.client = null;
                }

                this.disconnecting = false;
                this.disposed = true;
            }
        }

        private void CheckDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("MessagingConnection");
            }
        }

        private void OnClientClosed(object sender, ClosedEventArgs e)
        {
            // A cheap check outside the lock, repeated inside it, drops closes that arrive during
            // a deliberate disconnect.
            if (this.disconnecting)
            {
                return;
            }

            // The lock makes concurrent Closed notifications raise Disconnected one at a time.
            lock (this.disconnectionLockObject)
            {
                if (this.disconnecting)
                {
                    return;
                }

                tracer.Verbose(
                    Properties.Resources.MessagingConnection_Disconnected,
                    e.Reason,
                    e.Message);
                // Any ClosedReason other than these three is traced but raises no event.
                switch (e.Reason)
                {
                    case ClosedReason.RemoteClosedConnection:
                        this.Disconnected(this, new DisconnectedEventArgs(DisconnectedReason.RemoteDisconnected, e.Message));
                        break;

                    case ClosedReason.ClientClosedConnection:
                        this.Disconnected(this, new DisconnectedEventArgs(DisconnectedReason.Closed, e.Message));
                        break;

                    case ClosedReason.SocketClosed:
                        this.Disconnected(this, new DisconnectedEventArgs(DisconnectedReason.Error, e.Message));
                        break;
                }
            }
        }
    }
}
