namespace Xamarin.Messaging.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net.Mqtt;
    using System.Net.Mqtt.Client;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Client;
    using Client.Serialization;
    using Common;
    using Exceptions;
    using Properties;

    /// <summary>
    /// Messaging receiver implementation.
    /// </summary>
    public class MessagingReceiver : IMessagingReceiver
    {
        private readonly IClient innerClient;
        private readonly ITopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MessagingConfiguration configuration;

        private ConcurrentBag<string> topics;
        private bool disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessagingReceiver"/> class.
        /// </summary>
        /// <param name="innerClient">The MQTTt client.</param>
        /// <param name="topicEvaluator">The MQTT topic evaluator.</param>
        /// <param name="topicGenerator">The topic generator.</param>
        /// <param name="serializer">The message serializer.</param>
        /// <param name="configuration">The configurations.</param>
        public MessagingReceiver(
            IClient innerClient,
            ITopicEvaluator topicEvaluator,
            ITopicGenerator topicGenerator,
            IMessagingSerializer serializer,
            MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.topicEvaluator = topicEvaluator;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.configuration = configuration;

            this.topics = new ConcurrentBag<string>();
        }

        /// <summary>
        /// Gets the message receiver for the <see cref="topic"/>.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="topic">The topic to receive from.</param>
        /// <param name="priority">The message priority.</param>
        /// <returns>A receiver of the specified topic.</returns>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic, MessagePriority priority) where T : class
        {
            this.ValidateState();

            await this.SubscribeTopicAsync(topic, priority)
                .ConfigureAwait(false);

            IObservable<T> observable = Observable.Where(
                this.innerClient.Receiver.OfMessage<T>(
                    m => this.topicEvaluator.Matches(m.Topic, topic),
                    this.serializer),
                c => c != null);

            TopicObservable<T> topicObservable = new TopicObservable<T>(this.innerClient, topic, observable);
            return new TopicReceiver<T>(topic, topicObservable);
        }

        /// <summary>
        /// Gets the message receiver for the <see cref="topic"/> using the default priority.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="topic">The topic to receive from.</param>
        /// <returns>A receiver of the specified topic.</returns>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic) where T : class
        {
            return await this.GetMessageReceiverAsync<T>(topic, this.configuration.DefaultMessagePriority)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the message receiver for <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <returns>A receiver that received <see cref="T"/> messages.</returns>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>() where T : class
        {
            return await this.GetMessageReceiverAsync<T>(this.topicGenerator.GetSubscribeTopic<T>(), this.GetContractPriority<T>())
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the request receiver for the <see cref="topic"/>.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="topic">The topic to receive request from.</param>
        /// <param name="priority">The message priority.</param>
        /// <returns>A receiver of the specified topic.</returns>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic, MessagePriority priority) where T : class
        {
            this.ValidateState();

            await this.SubscribeTopicAsync(topic, priority)
                .ConfigureAwait(false);

            IObservable<IRequest<T>> observable = Observable.Where(
                this.innerClient.Receiver.OfRequest<T>(
                    m => this.topicEvaluator.Matches(m.Topic, topic),
                    this.serializer),
                r => r.Content != null);

            TopicObservable<IRequest<T>> topicObservable = new TopicObservable<IRequest<T>>(this.innerClient, topic, observable);
            return new TopicReceiver<IRequest<T>>(topic, topicObservable);
        }

        /// <summary>
        /// Gets the request receiver for the <see cref="topic"/> using the default priority.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="topic">The topic to receive from.</param>
        /// <returns>A receiver of the specified topic.</returns>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic) where T : class
        {
            return await this.GetRequestReceiverAsync<T>(topic, this.configuration.DefaultMessagePriority)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the request receiver for <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <returns>A receiver that received <see cref="T"/> messages.</returns>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>() where T : class
        {
            return await this.GetRequestReceiverAsync<T>(this.topicGenerator.GetSubscribeTopic<T>(), this.GetContractPriority<T>())
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a receiver for messages of cross-cutting concerns that end up in an error state.
        /// </summary>
        /// <param name="clientId">The message client identifier.</param>
        /// <returns>
        ///     A receiver that provides a notification whenever a reply is sent with the specified correlation id.
        /// </returns>
        public async Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync(string clientId)
        {
            this.ValidateState();
            string topic = this.topicGenerator.GetErrorTopic("xma", clientId);

            await this.SubscribeTopicAsync(topic, MessagePriority.LeastOnce)
                .ConfigureAwait(false);

            IObservable<Exception> observable = Observable.Where(
                this.innerClient.Receiver.OfError(
                    e => this.topicEvaluator.Matches(e.Topic, topic),
                    this.serializer),
                e => e != null);

            TopicObservable<Exception> topicObservable = new TopicObservable<Exception>(
                this.innerClient,
                topic,
                observable);

            return new TopicReceiver<Exception>(topic, topicObservable);
        }

        /// <summary>
        /// Gets a receiver for messages of cross-cutting concerns that end up in an error state.
        /// </summary>
        /// <returns>
        ///     A receiver that provides a notification whenever a reply is sent with the specified correlation id.
        /// </returns>
        public Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync()
        {
            return this.GetExceptionReceiverAsync("+");
        }

        /// <summary>
        ///    Releases all resource used by this <see cref="MessagingReceiver" />
        ///     class instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases all resources used by this <see cref="MessagingReceiver" />.
        /// </summary>
        /// <param name="disposing">A value indicating whether or not the class is disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                Interlocked.Exchange(ref this.topics, new ConcurrentBag<string>());
                this.disposed = true;
            }
        }

        private async Task SubscribeTopicAsync(string topic, MessagePriority priority)
        {
            if (this.topics.Any(t => t == topic))
            {
                return; // already subscribed to this topic
            }

            try
            {
                await this.innerClient.SubscribeAsync(topic, priority.AsQualityOfService())
                    .ConfigureAwait(false);
                this.topics.Add(topic);
            }
            catch (Exception ex)
            {
                string message = string.Format(Resources.MessagingReceiver_SubscribeError, topic);
                throw new MessagingException(message, ex);
            }
        }

        private MessagePriority GetContractPriority<T>()
        {
            Type type = typeof(T);

            return type.GetSubscribePriority();
        }

        private void ValidateState()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            if (!this.innerClient.IsConnected)
            {
                throw new MessagingException(Resources.MessagingReceiver_UnderlyingClientDisconnected);
            }
        }
    }
}
