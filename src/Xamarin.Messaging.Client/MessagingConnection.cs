/*
 * Wraps an MQTT client in a connection that connects with a last-will message and, once connected,
 * builds a MessagingClient over the same MQTT client. Disconnecting waits for the MQTT
 * Disconnected event. ConnectAsync and DisposeAsync share the client field, which IsConnected
 * reads, and a semaphore that starts at zero, which OnClientDisconnected releases and DisposeAsync
 * waits on with a timeout. Disconnecting through DisconnectAsync, Dispose or a failed connect
 * marks the instance disposed, so it cannot be connected again. OnClientDisconnected maps the MQTT
 * disconnect reason to a ClientDisconnectedReason and raises Disconnected.
 */
using System;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Provides a higher layer abstraction for dealing with a MQTT connection
    /// </summary>
	public class MessagingConnection : IMessagingConnection
	{
        private static readonly ITracer tracer = Tracer.Get<MessagingConnection>();
		private readonly IMqttClient innerClient;
        private readonly IMqttTopicEvaluator topicEvaluator;
	    private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MqttClientCredentials credentials;
        private readonly MessagingConfiguration configuration;
        /// <summary>
        /// Starts at 0 with a maximum of 1, so the wait in DisposeAsync lasts until
        /// OnClientDisconnected releases it or the timeout passes.
        /// </summary>
        private readonly SemaphoreSlim disconnectionSignal = new SemaphoreSlim(0, 1);
        private bool disposed;
        /// <summary>
        /// Null until ConnectAsync succeeds and null again after disposal; IsConnected and Client
        /// both read it.
        /// </summary>
        private IMessagingClient client;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessagingConnection"/> class.
        /// </summary>
        /// <param name="innerClient">The MQTT client to use internally.</param>
        /// <param name="topicEvaluator">The topic evaluator.</param>
        /// <param name="serializer">The serializer.</param>
        /// <param name="credentials">The credentials.</param>
        /// <param name="configuration">The messaging configuration.</param>
        public MessagingConnection(IMqttClient innerClient,IMqttTopicEvaluator topicEvaluator, ITopicGenerator topicGenerator, IMessagingSerializer serializer, MqttClientCredentials credentials, MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.topicEvaluator = topicEvaluator;
	        this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.credentials = credentials;
            this.configuration = configuration;

            // Stays attached for the instance's lifetime and is removed in DisposeAsync's finally
            // block.
            this.innerClient.Disconnected += OnClientDisconnected;
        }

        /// <summary>
        ///     Occurs when the client disconnects.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> Disconnected;

        /// <summary>
        ///     Gets a value indicating whether this <see cref="IMessagingConnection"/> is connected.
        /// </summary>
        /// <value><c>true</c> if connected; otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get
            {
                return client != null && client.IsConnected;
            }
        }

        /// <summary>
        ///     Gets the client.
        /// </summary>
        public IMessagingClient Client
        {
            get
            {
                return client;
            }
        }

        /// <summary>
        ///     Gets the MQTT client used to communicate with the broker.
        /// </summary>
        public IMqttClient MqttClient
        {
            get
            {
                return innerClient;
            }
        }

        /// <summary>
        ///     Connects this instance asynchronously with the optional for a cleaned session.
        /// </summary>
        /// <param name="cleanSession">if set to <c>true</c> clean the session.</param>
        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = false)
        {
            CheckDisposed();
            
            // A second connect on a live connection throws. After disposal, CheckDisposed throws
            // first.
            if (IsConnected) 
            {
                throw new MessagingException(Resources.MessagingConnection_ClientAlreadyConnected);
            }

            try
            {
                string lastWillMessage = MessagingContext.GetLastWillMessage(credentials.ClientId);
                // Under MQTT, the broker publishes this will to LastWillTopic if the client drops
                // without a clean disconnect; it is sent with at-least-once delivery.
                var lastWill = new MqttLastWill(MessagingContext.LastWillTopic, MqttQualityOfService.AtLeastOnce, false, lastWillMessage);        
                // Connect to the broker with the credentials
                await innerClient.ConnectAsync(credentials, lastWill, cleanSession).ConfigureAwait(false);
                // The MessagingClient is created only after the broker accepts the connection, so
                // a failed connect leaves client null.
                client = new MessagingClient(innerClient, topicEvaluator, this.topicGenerator, serializer, configuration);

                return client;
            }
            catch (MqttClientException clientEx)
            {
                string error = string.Empty;

                // A TimeoutException as the inner exception yields the connection-incomplete
                // message. Any other inner exception, or none, yields the generic
                // underlying-client message. Both messages include the client id.
                if(clientEx.InnerException == null || !(clientEx.InnerException is TimeoutException))
                {
                    error = string.Format(Resources.MessagingConnection_UnderlyingClientError, credentials.ClientId);
                }
                else
                {
                    error = string.Format(Resources.MessagingConnection_ConnectionIncomplete, credentials.ClientId);
                }

                tracer.Error(clientEx, error);
                // Disconnecting here disposes this connection, so a retry needs a new
                // MessagingConnection.
                await this.DisconnectAsync().ConfigureAwait(false);
                throw new MessagingException(error, clientEx);
            }
        }

        /// <summary>
        ///     Disconnects this instance asynchronously.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        #region IDisposable implementation

        /// <summary>
        ///     Disconnects this instance synchronously.
        /// </summary>
        void IDisposable.Dispose()
        {
            DisconnectAsync().Wait();
        }

        protected virtual async Task DisposeAsync(bool disposing)
        {
            if(disposed)
            {
                return;
            }

            if(disposing)
            {
                try
                {
                    // When the MQTT client is already disconnected, nothing is sent or awaited,
                    // but the finally block still runs and marks the instance disposed.
                    if(innerClient == null || !innerClient.IsConnected)
                    {
                        return;
                    }

                    await innerClient.DisconnectAsync().ConfigureAwait(false);
                    // WaitAsync with a timeout returns false instead of throwing, so disposal goes
                    // on even if the Disconnected event never arrives.
                    await this.disconnectionSignal.WaitAsync(MessagingContext.MessagingDisconnectTimeout).ConfigureAwait(false);
                }
                catch(Exception ex)
                {                    
                    tracer.Warn(ex, Resources.MessagingConnection_Dispose_Error);
                    // Failures during disconnect are traced as a warning and reported to
                    // Disconnected subscribers with reason Error.
                    Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, ex.Message));
                }
                finally
                {
                    innerClient.Disconnected -= OnClientDisconnected;
                    client?.Dispose();
                    client = null;
                    disposed = true;
                }
            }
        }

        private void CheckDisposed() 
        {
            if(disposed) 
            {
                throw new ObjectDisposedException(nameof(MessagingConnection));
            }
        }

        #endregion

        #region Event Handling
        
        private void OnClientDisconnected(object sender, MqttEndpointDisconnected e)
        {
            tracer.Verbose(Resources.MessagingConnection_Disconnected, e.Reason, e.Message);

            // Only the three listed reasons raise Disconnected; any other reason is only traced.
            // In every case the semaphore is signalled afterwards, which ends a pending wait in
            // DisposeAsync.
            switch(e.Reason)
            {
                case DisconnectedReason.SelfDisconnected:
                {
                    this.Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Closed, e.Message));
                    break;
                }
                case DisconnectedReason.RemoteDisconnected:
                {
                    this.Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.RemoteDisconnected, e.Message));
                    break;
                }
                case DisconnectedReason.Error:
                {
                    this.Disconnected?.Invoke(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Message));
                    break;
                }
            }

            disconnectionSignal.TryRelease();
        }

        #endregion
    }
}
