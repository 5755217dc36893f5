/*
 * Owns one MQTT client and turns it into a messaging session. ConnectAsync connects with a
 * last-will message and wraps the MQTT client in a MessagingClient; DisconnectAsync disconnects it
 * and disposes that wrapper. Disconnecting is final, because it marks the instance disposed and
 * any later ConnectAsync throws. The inner client's Disconnected event is mapped to this class's
 * Disconnected event with a messaging-level reason, except during a deliberate disconnect, which
 * raises the event itself.
 */
using System;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Messaging connection manager.
    /// Wraps the underlying MQTT protocol details into a simpler interface.
    /// </summary>
    public class MessagingConnection : IMessagingConnection, IDisposable
    {
        /// <summary>
        /// Occurs when the underlying TCP connection is lost.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = (sender, args) => { };

        private static readonly ITracer tracer = Tracer.Get<MessagingConnection>();

        private readonly IMqttClient innerClient;
        private readonly IMqttTopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MqttClientCredentials credentials;
        private readonly MessagingConfiguration configuration;

        private bool disposed;
        /// <summary>
        /// Set during DisposeAsync so OnClientDisconnected stays silent while this class reports
        /// the disconnect itself.
        /// </summary>
        private bool disconnecting;
        /// <summary>
        /// Null until a connect succeeds and null again after disconnect; IsConnected and Client
        /// read it.
        /// </summary>
        private IMessagingClient client;
        /// <summary>
        /// Serializes concurrent disconnect notifications from the inner client.
        /// </summary>
        private readonly object disconnectionLockObject = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagingConnection"/> class.
        /// </summary>
        /// <param name="innerClient">Inner MQTT client.</param>
        /// <param name="topicEvaluator">The MQTT topic evaluator.</param>
        /// <param name="topicGenerator">The Messaging topic generator.</param>
        /// <param name="serializer">The messages serializer.</param>
        /// <param name="credentials">MQTT client credentials.</param>
        /// <param name="configuration">The <see cref="MessagingConfiguration"/></param>
        public MessagingConnection(IMqttClient innerClient, IMqttTopicEvaluator topicEvaluator, ITopicGenerator topicGenerator, IMessagingSerializer serializer, MqttClientCredentials credentials, MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.topicEvaluator = topicEvaluator;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.credentials = credentials;
            this.configuration = configuration;

            // Hooked from construction until a deliberate disconnect, so drops that nobody
            // requested are reported.
            this.innerClient.Disconnected += this.OnClientDisconnected;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="MessagingConnection"/> is connected.
        /// </summary>
        /// <value><c>true</c> if is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get
            {
                // False before the first connect and after disconnect, because the client is null
                // then.
                return this.client != null && this.client.IsConnected;
            }
        }

        /// <summary>
        /// Gets the client instance.
        /// </summary>
        /// <value>The client.</value>
        public IMessagingClient Client
        {
            get
            {
                return this.client;
            }
        }

        /// <summary>
        /// Gets the MQTT client instance.
        /// </summary>
        /// <value>The client.</value>
        public IMqttClient MqttClient
        {
            get
            {
                return this.innerClient;
            }
        }

        /// <summary>
        /// Establishes a connection to the remote endpoint.
        /// </summary>
        /// <returns>ClientConnection instance.</returns>
        /// <param name="cleanSession">if set to <c>true</c>, any previous remote information will be discarded and cannot be recovered.</param>
        /// <exception cref="ObjectDisposedException">Thrown when calling this method after disposing this instance.</exception>
        /// <exception cref="MessagingException">If the client is already connected.</exception>
        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = false)
        {
            this.CheckDisposed();
            // Connecting while already connected is rejected rather than replacing the live
            // client.
            if (this.IsConnected)
            {
                throw new MessagingException(Resources.MessagingConnection_ClientAlreadyConnected);
            }

            try
            {
                // By MQTT rules the broker publishes this per-client will message on LastWillTopic
                // if the connection ends uncleanly; it uses QoS AtLeastOnce and is not retained.
                string lastWillMessage = MessagingContext.GetLastWillMessage(this.credentials.ClientId);
                var willMessage = new MqttLastWill(
                    MessagingContext.LastWillTopic,
                    MqttQualityOfService.AtLeastOnce,
                    false,
                    lastWillMessage);

                await this.innerClient.ConnectAsync(this.credentials, willMessage, cleanSession)
                                          .ConfigureAwait(false);
                // The wrapper is created only after the MQTT connect completes, so IsConnected
                // stays false when the connect fails.
                this.client = new MessagingClient(this.innerClient, this.topicEvaluator, this.topicGenerator, this.serializer, this.configuration);
                return this.client;
            }
            catch (MqttClientException clientEx)
            {
                string error = string.Empty;
                // A TimeoutException as inner exception picks the incomplete-connection message;
                // any other inner exception, or none, picks the underlying-client message.
                if (clientEx.InnerException == null || !(clientEx.InnerException is TimeoutException))
                {
                    error = string.Format(Resources.MessagingConnection_UnderlyingClientError, this.credentials.ClientId);
                }
                else
                {
                    error = string.Format(Resources.MessagingConnection_ConnectionIncomplete, this.credentials.ClientId);
                }

                tracer.Error(clientEx, error);
                // Disconnecting here also disposes this instance, so a failed connect cannot be
                // retried on the same object. Exceptions other than MqttClientException skip this
                // and propagate unchanged.
                await this.DisconnectAsync().ConfigureAwait(false);
                throw new MessagingException(error, clientEx);
            }
        }

        /// <summary>
        /// Disconnect this <see cref="MessagingConnection"/>.
        /// </summary>
        /// <returns>A <see cref="Task"/></returns>
        public async Task DisconnectAsync()
        {
            // Disconnect and disposal are the same operation.
            await this.DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        void IDisposable.Dispose()
        {
            // Blocks the calling thread until the async disconnect finishes.
            this.DisconnectAsync().Wait();
        }

        /// <summary>
        /// Dispose Asyn method.
        /// </summary>
        /// <param name="disposing">Disposing parameter.</param>
        /// <returns>Task to be executed.</returns>
        protected virtual async Task DisposeAsync(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                try
                {
                    // Only a connected inner client is disconnected; in every case the finally
                    // block still disposes the wrapper and marks the instance disposed.
                    if (this.innerClient != null && this.innerClient.IsConnected)
                    {
                        this.disconnecting = true;
                        // Unhooked before disconnecting, so the self-initiated drop is not also
                        // reported through OnClientDisconnected.
                        this.innerClient.Disconnected -= this.OnClientDisconnected;
                        // Waits at most MessagingDisconnectTimeout for the inner client's next
                        // Disconnected event. If none arrives, the timeout throws into the catch
                        // below, which reports an Error reason instead of Closed.
                        var innerClientDisconnectedAwaiter = Observable.FromEventPattern<MqttEndpointDisconnected>(
                            eventHandler => this.innerClient.Disconnected += eventHandler,
                            eventHandler => this.innerClient.Disconnected -= eventHandler)
                            .FirstOrDefaultAsync()
                            .Timeout(MessagingContext.MessagingDisconnectTimeout)
                            .GetAwaiter();
                        await this.innerClient.DisconnectAsync().ConfigureAwait(false);
                        var innerClientDisconnected = await innerClientDisconnectedAwaiter;

                        // Invoke the Broker Disconnected event
                        this.Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Closed, innerClientDisconnected.EventArgs.Message));
                    }
                }
                catch (Exception exc)
                {
                    tracer.Warn(exc, Resources.MessagingConnection_Dispose_Error);
                    this.Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, exc.Message));
                }
                finally
                {
                    // Runs on success and failure alike, so after DisposeAsync the client is null,
                    // the flag is cleared and the instance is disposed.
                    this.client?.Dispose();
                    this.client = null;
                    this.disconnecting = false;
                    this.disposed = true;
                }
            }
        }

        private void CheckDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("MessagingConnection");
            }
        }

        private void OnClientDisconnected(object sender, MqttEndpointDisconnected e)
        {
            // Checked outside the lock and again inside it, so events during a deliberate
            // disconnect are skipped without taking the lock.
            if (!this.disconnecting)
            {
                lock (disconnectionLockObject)
                {
                    if (!this.disconnecting)
                    {
                        tracer.Verbose(Resources.MessagingConnection_Disconnected, e.Reason, e.Message);
                        // Reasons other than the three mapped here raise no event.
                        switch (e.Reason)
                        {
                            case DisconnectedReason.RemoteDisconnected:
                                this.Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.RemoteDisconnected, e.Message));
                                break;
                            case DisconnectedReason.SelfDisconnected:
                                this.Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Closed, e.Message));
                                break;
                            case DisconnectedReason.Error:
                                this.Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Message));
                                break;
                        }
                    }
                }
            }
        }
    }
}
