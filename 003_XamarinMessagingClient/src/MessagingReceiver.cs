/*
 * Turns the MQTT client's single incoming message stream into per-topic typed streams of messages,
 * requests and error exceptions. Each getter first checks state, then subscribes the topic on the
 * broker once per receiver. It then filters the shared stream by topic through the topic
 * evaluator, deserializes each payload and drops null results. The parameterless overloads take
 * the topic from the topic generator and the priority from the type; the topic-only overloads use
 * the configured default priority. Subscribed topics are remembered in a bag, which Dispose
 * empties.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Messaging receiver implementation.
    /// It is used for unsolicited messages receive and also to request peer reponse.
    /// </summary>
    public class MessagingReceiver : IMessagingReceiver
    {
        private readonly IMqttClient innerClient;
        private readonly IMqttTopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MessagingConfiguration configuration;

        /// <summary>
        /// Exact topic strings this receiver has already subscribed; not readonly because Dispose
        /// swaps the bag.
        /// </summary>
        private ConcurrentBag<string> topics;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagingReceiver"/> class.
        /// </summary>
        /// <param name="innerClient">The inner MQTT client.</param>
        /// <param name="topicEvaluator">The MQTT topic evaluator.</param>
        /// <param name="topicGenerator">The Messaging topic generator.</param>
        /// <param name="serializer">The messages serializer.</param>
        /// <param name="configuration">The messaging configuration.</param>
        public MessagingReceiver(IMqttClient innerClient, IMqttTopicEvaluator topicEvaluator, ITopicGenerator topicGenerator, IMessagingSerializer serializer, MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.topicEvaluator = topicEvaluator;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.configuration = configuration;
            this.topics = new ConcurrentBag<string>();
        }

        /// <summary>
        /// Gets an observable which filters the messages received by the given topic.
        /// </summary>
        /// <returns>An observable on top of the messageStream.</returns>
        /// <param name="topic">The topic to receive messages from.</param>
        /// <param name="priority">The subscribe priority.</param>
        /// <typeparam name="T">The message type.</typeparam>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic, MessagePriority priority)
            where T : class
        {
            this.ValidateState();

            await this.SubscribeTopicAsync(topic, priority).ConfigureAwait(false);
            // Each call builds its own filtered view over the shared MessageStream; only the
            // broker subscription is reused when the same topic string comes again.
            var stream = this.innerClient.MessageStream
                            .OfTopic(topic, this.topicEvaluator)
                            .OfMessage<T>(this.serializer)
                            .Where(x => x != null);
            var observable = new TopicObservable<T>(this.innerClient, topic, stream);
            return new TopicReceiver<T>(topic, observable);
        }

        /// <summary>
        /// Gets an observable which filters the messages received by the given topic.
        /// </summary>
        /// <returns>An observable on top of the messageStream.</returns>
        /// <param name="topic">The topic to receive messages from.</param>
        /// <typeparam name="T">The message type.</typeparam>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic)
            where T : class
        {
            var result = await GetMessageReceiverAsync<T>(topic, this.configuration.DefaultMessagePriority).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Gets an observable which filters the messages received by the corresponding message type.
        /// </summary>
        /// <returns>An observable on top of the messageStream.</returns>
        /// <typeparam name="T">The message type.</typeparam>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>()
            where T : class
        {
            // The topic comes from the topic generator for T, and the priority from
            // GetSubscribePriority on T's type.
            var result = await GetMessageReceiverAsync<T>(this.topicGenerator.GetSubscribeTopic<T>(), GetContractPriority<T>()).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Gets an observable which filters the requests received by the given topic.
        /// </summary>
        /// <returns>An observable on top of the messageStream.</returns>
        /// <param name="topic">Topic to receive requests from.</param>
        /// <param name="priority">The subscribe priority.</param>
        /// <typeparam name="T">Request message type.</typeparam>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic, MessagePriority priority)
            where T : class
        {
            this.ValidateState();

            await this.SubscribeTopicAsync(topic, priority).ConfigureAwait(false);
            // Requests whose Content is null never reach subscribers.
            var stream = this.innerClient.MessageStream
                            .OfTopic(topic, this.topicEvaluator)
                            .OfRequest<T>(this.serializer)
                            .Where(r => r.Content != null);

            var observable = new TopicObservable<IRequest<T>>(this.innerClient, topic, stream);
            return new TopicReceiver<IRequest<T>>(topic, observable);
        }

        /// <summary>
        /// Gets an observable which filters the requests received by the given topic.
        /// </summary>
        /// <returns>An observable on top of the messageStream.</returns>
        /// <param name="topic">Topic to receive requests from.</param>
        /// <typeparam name="T">Request message type.</typeparam>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic)
            where T : class
        {
            var result = await GetRequestReceiverAsync<T>(topic, this.configuration.DefaultMessagePriority).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Gets an observable which filters the requests received by the corresponding request type, using a default topic.
        /// </summary>
        /// <returns>An observable on top of the messageStream.</returns>
        /// <typeparam name="T">Request message type.</typeparam>
        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>()
            where T : class
        {
            var result = await GetRequestReceiverAsync<T>(this.topicGenerator.GetSubscribeTopic<T>(), GetContractPriority<T>()).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Gets an observable which filters the exceptions received by a given sender.
        /// </summary>
        /// <returns> An observable that receives <see cref="T:System.Exception" /> messages sent to given sender id.</returns>
        /// <param name="clientId">The sender id.</param>
        public async Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync(string clientId)
        {
            this.ValidateState();

            var topic = this.topicGenerator.GetErrorTopic("xma", clientId);
            // Error topics are subscribed with high priority whatever the configured default is.
            await this.SubscribeTopicAsync(topic, MessagePriority.High).ConfigureAwait(false);
            var stream = this.innerClient.MessageStream
                            .OfTopic(topic, this.topicEvaluator)
                            .OfError(this.serializer)
                            .Where(e => e != null);
            var observable = new TopicObservable<Exception>(this.innerClient, topic, stream);
            return new TopicReceiver<Exception>(topic, observable);
        }

        /// <summary>
        /// Gets an observable which filters the exceptions received from any sender.
        /// </summary>
        /// <returns> An observable that receives <see cref="T:System.Exception" /> messages sent by any sender.</returns>
        public Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync()
        {
            // In MQTT, "+" is the single-level wildcard, so in place of a client id it matches the
            // error topic of any id at that level.
            return GetExceptionReceiverAsync("+");
        }

        /// <summary>
        /// Releases all resources used by the messaging receiver.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all resource used by the messaging receiver.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Swaps in an empty bag atomically. No broker unsubscribe is sent, and later
                // getter calls throw because disposed is set.
                Interlocked.Exchange(ref this.topics, new ConcurrentBag<string>());
                this.disposed = true;
            }
        }

        private async Task SubscribeTopicAsync(string topic, MessagePriority priority)
        {
            // Comparison is exact string equality, so a wildcard topic and a concrete topic it
            // matches are subscribed separately.
            if (this.topics.Any(t => t == topic))
            {
                return;
            }

            try
            {
                // The message priority is mapped to an MQTT quality of service for the subscribe.
                await this.innerClient.SubscribeAsync(topic, priority.AsQualityOfService()).ConfigureAwait(false);
                // Recorded only after a successful subscribe, so a topic that failed is tried
                // again on the next call.
                this.topics.Add(topic);
            }
            catch (Exception e)
            {
                var error = string.Format(Resources.MessagingReceiver_SubscribeError, topic);
                // Any subscribe failure is rethrown as a MessagingException naming the topic, with
                // the original exception as its inner exception.
                throw new MessagingException(error, e);
            }
        }

        private MessagePriority GetContractPriority<T>()
        {
            return typeof(T).GetSubscribePriority();
        }

        private void ValidateState()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            // A disconnected client fails here, before any subscribe is sent.
            if (!this.innerClient.IsConnected)
            {
                throw new MessagingException(Resources.MessagingReceiver_UnderlyingClientDisconnected);
            }
        }
    }
}
