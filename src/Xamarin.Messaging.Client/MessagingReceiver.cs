/*
 * Turns the MQTT client's single incoming message stream into typed per-topic receivers for
 * messages, requests and errors. Each Get method first checks that the receiver is not disposed
 * and that the MQTT client is connected. It then subscribes to the topic on the broker at most
 * once and builds an observable that keeps non-null messages matching the topic, deserializes them
 * and drops null results. Overloads without a topic take it from the topic generator and take the
 * priority from the contract type. Overloads given only a topic use the configured default
 * priority.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Default implementation of a messaging receiver.
    /// </summary>
    /// <seealso cref="Client.IMessagingReceiver" />
    public class MessagingReceiver : IMessagingReceiver
    {
        private readonly IMqttClient innerClient;
        private readonly IMqttTopicEvaluator topicEvaluator;
        private readonly ITopicGenerator topicGenerator;
        private readonly IMessagingSerializer serializer;
        private readonly MessagingConfiguration configuration;
        /// <summary>
        /// Topics subscribed on the broker through this receiver. Dispose replaces the bag with an
        /// empty one, which is why the field is not readonly.
        /// </summary>
        private ConcurrentBag<string> topics;
        private bool disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessagingReceiver"/> class.
        /// </summary>
        /// <param name="innerClient">The inner MQTT client.</param>
        /// <param name="topicEvaluator">The topic evaluator.</param>
        /// <param name="serializer">The serializer.</param>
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
        ///     Gets a receiver for a specific topic asynchronously.
        /// </summary>
        /// <typeparam name="T">The contract().</typeparam>
        /// <param name="topic">The topic.</param>
        /// <param name="priority">The subscription priority.</param>
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic, MessagePriority priority) 
            where T : class
        {
            ValidateState();

            // Ensure we are subscribed on the server to the topic
            await SubscribeTopicAsync(topic, priority).ConfigureAwait(false);

            // Every receiver filters the shared MessageStream on its own, so two receivers on one
            // topic each see every matching message.
            IObservable<T> stream = innerClient.MessageStream
                                               .Where(m => m != null)
                                               .OfTopic(topic, topicEvaluator)
                                               .OfMessage<T>(serializer)
                                               .Where(c => c != null);

            var topicObservable = new TopicObservable<T>(innerClient, topic, stream);
            return new TopicReceiver<T>(topic, topicObservable);
        }
	    
        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic) where T : class
        {
            var receiver = await GetMessageReceiverAsync<T>(topic, configuration.DefaultMessagePriority).ConfigureAwait(false);
	        return receiver;
        }

        public async Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>() where T : class
        {
			// The topic comes from the generator for T and the QoS from T's subscribe priority.
			// Message and request receivers for the same T therefore share one broker
			// subscription.
			var receiver = await GetMessageReceiverAsync<T>(topicGenerator.GetSubscribeTopic<T>(), GetContractPriority<T>()).ConfigureAwait(false);
			return receiver;			
        }

        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic, MessagePriority priority) where T : class
        {
            ValidateState();

            // Ensure we are subscribed on the server to the topic
	        await SubscribeTopicAsync(topic, priority).ConfigureAwait(false);

            // Requests are kept only when their deserialized Content is non-null.
            IObservable<IRequest<T>> stream = innerClient.MessageStream
                .Where(m => m != null)
                .OfTopic(topic, topicEvaluator)
                .OfRequest<T>(serializer)
                .Where(r => r.Content != null);

            var topicObservable = new TopicObservable<IRequest<T>>(innerClient, topic, stream);
            return new TopicReceiver<IRequest<T>>(topic, topicObservable);
        }

        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic) where T : class
        {
            var receiver = await GetRequestReceiverAsync<T>(topic, configuration.DefaultMessagePriority).ConfigureAwait(false);
            return receiver;
        }

        public async Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>() where T : class
        {
            var receiver = await GetRequestReceiverAsync<T>(topicGenerator.GetSubscribeTopic<T>(), GetContractPriority<T>()).ConfigureAwait(false);
            return receiver;
        }

        /// <summary>
        ///     Gets a receiver for the errors of the specified client asynchronously.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        public async Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync(string clientId)
        {
            ValidateState();

            // The error topic is built from a fixed prefix and the client id, and it is always
            // subscribed at High priority.
            string topic = topicGenerator.GetErrorTopic("xma", clientId);

            // Ensure we are subscribed on the server to the topic
            await SubscribeTopicAsync(topic, MessagePriority.High).ConfigureAwait(false);

            IObservable<Exception> stream = innerClient.MessageStream
                                               .Where(m => m != null)
                                               .OfTopic(topic, topicEvaluator)
                                               .OfError(serializer)
                                               .Where(e => e != null);

            var topicObservable = new TopicObservable<Exception>(innerClient, topic, stream);
            return new TopicReceiver<Exception>(topic, topicObservable);
        }

        public Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync()
        {
            // "+" is MQTT's single-level wildcard. Passed as the client id, it lets the topic
            // match errors from any client, provided the generator puts the id in one topic level.
            return GetExceptionReceiverAsync("+");
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Swapping in an empty bag forgets the recorded topics; no unsubscribe is sent to the
            // broker. Later Get calls fail ValidateState.
            if (disposing)
            {
                // Remove all the topics we were subscribed to
                Interlocked.Exchange<ConcurrentBag<string>>(ref topics, new ConcurrentBag<string>());
                disposed = true;
            }
        }

        /// <summary>
        /// Topics are compared by exact string, so overlapping wildcard topics are subscribed
        /// separately. A topic is recorded only after the broker subscribe succeeds, so a failed
        /// subscribe is tried again on the next call.
        /// </summary>
        private async Task SubscribeTopicAsync(string topic, MessagePriority priority)
        {
            // Make sure we are only subscribed to a topic once
            if (this.topics.Any(t => t == topic))
            {
                return;
            }

            try
            {
	            await innerClient.SubscribeAsync(topic, priority.AsQualityOfService()).ConfigureAwait(false);
                this.topics.Add(topic);   
            }
            catch(Exception ex)
            {
                string error = string.Format(Resources.MessagingReceiver_SubscribeError, topic);
                // Any subscribe failure surfaces as a MessagingException naming the topic, with
                // the original exception as its inner exception.
                throw new Exceptions.MessagingException(error, ex);
            }
        }

        private MessagePriority GetContractPriority<T>()
        {
            return typeof(T).GetSubscribePriority();
        }

        private void ValidateState()
        {
            if(disposed)
	        {
		        throw new ObjectDisposedException(GetType().FullName);
	        }

	        // Checked on every Get call, since subscribing needs a live broker connection.
	        if(!innerClient.IsConnected)
	        {
		        throw new Exceptions.MessagingException(Resources.MessagingReceiver_UnderlyingClientDisconnected);
	        }
        }
    }
}
