/*
 * Wraps a connected MQTT client so an application can publish typed messages, run request/response
 * exchanges, and send replies and errors. Every public operation first checks that the client is
 * neither disposed nor disconnected. It then builds a message with ApplicationMessageBuilder
 * (topic, sender Id, an optional correlation Id, serialized content) and publishes it on the inner
 * client. Posts subscribe once per request topic to a per-client response filter, publish with a
 * fresh correlation Id, then wait on the inner client's message stream for a matching response or
 * error until a timeout or cancellation ends the wait. Replies copy the request's correlation Id
 * back to the requester's response or error topic, and when configured, status messages record
 * each post as sent, succeeded or cancelled. The many overloads only fill in the default priority,
 * the contract's publish topic and priority, or an empty cancellation token before delegating to
 * the core Send, PostAsync and ReplyAsync methods.
 */
namespace Xamarin.Messaging.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net.Mqtt;
    using System.Net.Mqtt.Sdk;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Tasks;

    using Exceptions;

    using Serialization;

    /// <summary>
    /// The messaging client to send and receive messages from/to the messaging hub.
    /// </summary>
    public class MessagingClient : IMessagingClient, IDisposable
    {
        /// <summary>
        /// One tracer is shared by every instance; each failure path below logs through it before
        /// it throws or reports.
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get<MessagingClient>();

        /// <summary>
        /// Supplies the default priority for overloads that take none, the default wait in seconds
        /// for posts, and the switch that turns status reporting on.
        /// </summary>
        private readonly MessagingConfiguration configuration;

        private readonly ITopicGenerator topicGenerator;

        private readonly IMessagingSerializer serializer;

        /// <summary>
        /// Response topic filters this client has already subscribed to, so later posts on the same
        /// request topic skip the subscribe round trip. A concurrent bag lets parallel posts add
        /// entries without a lock.
        /// </summary>
        private readonly ConcurrentBag<string> responseTopicFilters;

        /// <summary>
        /// Shared with the receiver created in the constructor; all publishing, subscribing and
        /// response matching go through this one connection.
        /// </summary>
        private IMqttClient innerClient;

        /// <summary>
        /// Set once managed disposal has run; ValidateState checks it so that every later operation
        /// fails with ObjectDisposedException.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagingClient"/> class.
        /// </summary>
        /// <param name="innerClient">The MQTT client instance (connected) that will be used to send/receive messages.</param>
        /// <param name="topicEvaluator">The MQTT topic evaluator.</param>
        /// <param name="topicGenerator">The topic generator.</param>
        /// <param name="serializer">The serializer to be used.</param>
        /// <param name="configuration">The messaging client configuration.</param>
        public MessagingClient(
            IMqttClient innerClient,
            IMqttTopicEvaluator topicEvaluator,
            ITopicGenerator topicGenerator,
            IMessagingSerializer serializer,
            MessagingConfiguration configuration)
        {
            this.innerClient = innerClient;
            this.configuration = configuration;
            this.topicGenerator = topicGenerator;
            this.serializer = serializer;
            this.responseTopicFilters = new ConcurrentBag<string>();
            // The receiver is built over the same inner client, topic generator, serializer and
            // configuration, so incoming requests and outgoing replies share one connection and
            // one topic scheme; Dispose releases both.
            this.Receiver = new MessagingReceiver(this.innerClient, topicEvaluator, this.topicGenerator, this.serializer, this.configuration);
        }

        /// <summary>
        /// Occurs when a message cannot be delivered to a client (<see cref="PostAsync{TRequest,TResponse}(TRequest,string,MessagePriority,bool,int)"/>).
        /// </summary>
        public event EventHandler<MessageUndelivered> MessageUndelivered;

        /// <summary>
        /// Gets the messaging client Id.
        /// </summary>
        public string Id => innerClient?.Id;

        /// <summary>
        /// Gets a value indicating whether this instance is connected to the messaging hub.
        /// </summary>
        public bool IsConnected
        {
            // A missing inner client counts as disconnected rather than throwing, which lets
            // callers probe state without a null check.
            get { return this.innerClient != null && this.innerClient.IsConnected; }
        }

        /// <summary>
        /// Gets the messaging receiver.
        /// </summary>
        public IMessagingReceiver Receiver { get; private set; }

        /// <summary>
        /// Sends a message of the specified type.
        /// </summary>
        /// <param name="message">The message that will be sent.</param>
        /// <param name="topic">The MQTT's topic for the message.</param>
        /// <param name="priority">The MQTT's QoS.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <typeparam name="T">The type of message that will be sent.</typeparam>
        /// <exception cref="MessagingException"/>
        public void Send<T>(T message, string topic, MessagePriority priority, bool retain = false)
            where T : class
        {
            // Runs outside the try, so a disposed or disconnected client throws its own exception
            // unwrapped and unlogged instead of the send-error MessagingException.
            this.ValidateState();
            // Captured before the try so that both catch blocks can name the sender in their error
            // text.
            var senderId = this.Id;
            try
            {
                // The topic is resolved from the given topic and the message itself, so the same
                // topic argument can produce different broker topics for different messages; no
                // correlation Id is set because no reply is awaited.
                var builder = new ApplicationMessageBuilder(this.serializer)
                                  .BuildTopic(this.topicGenerator.GetTopic<T>(topic, message))
                                  .BuildSenderId(senderId)
                                  .BuildContent(message);
                var mqttMessage = builder.GetMessage();
                tracer.Verbose(Properties.Resources.MessagingClient_SendingMessage, typeof(T).FullName, mqttMessage.Topic);
                // Blocks the calling thread until the publish completes; a failing publish
                // therefore arrives wrapped in an AggregateException, which the first catch
                // unwraps.
                this.innerClient.PublishAsync(mqttMessage, priority.AsQualityOfService(), retain).Wait();
            }
            catch (AggregateException ex)
            {
                // Only the inner exception is kept as the cause, so callers see the real publish
                // failure rather than the aggregate wrapper.
                var error = string.Format(Properties.Resources.MessagingClient_SendError, senderId, topic);
                tracer.Error(ex.InnerException, error);
                var exception = new MessagingException(error, ex.InnerException);
                // Throwing through ExceptionDispatchInfo raises the new MessagingException here;
                // the original failure survives only as its inner exception.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
            catch (Exception ex)
            {
                // Covers failures raised before the wait, for example while resolving the topic or
                // serializing the content, and wraps them the same way.
                var error = string.Format(Properties.Resources.MessagingClient_SendError, senderId, topic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
        }

        /// <summary>
        /// Sends a message of the specified type.
        /// </summary>
        /// <param name="message">The message that will be sent.</param>
        /// <param name="topic">The MQTT's topic for the message.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <typeparam name="T">The type of message that will be sent.</typeparam>
        /// <exception cref="MessagingException"/>
        public void Send<T>(T message, string topic, bool retain = false)
            where T : class
        {
            // Only the priority is defaulted from configuration; the topic and retain flag pass
            // through unchanged.
            this.Send(message, topic, this.configuration.DefaultMessagePriority, retain);
        }

        /// <summary>
        /// Sends the specified message to the hub.
        /// </summary>
        /// <param name="message">The message that will be sent.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <typeparam name="T">The type of message that will be published.</typeparam>
        /// <exception cref="MessagingException"/>
        public void Send<T>(T message, bool retain = false)
            where T : class
        {
            // Both the topic and the QoS come from the message type, so a contract type alone
            // fixes where and how it is published.
            this.Send(message, this.topicGenerator.GetPublishTopic<T>(), this.GetContractPriority<T>(), retain);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="message">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="priority">The MQTT's QoS.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task{TResponse}"/> object, which will return the response message from the client that processes the request.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(
            TRequest message,
            string topic,
            MessagePriority priority,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // Delegates with CancellationToken.None, so only the timeout or a missing response can
            // end the wait early.
            return await this
                       .PostAsync<TRequest, TResponse>(message, topic, priority, CancellationToken.None, retain, timeoutSecs)
                       .ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="message">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="priority">The MQTT's QoS.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task{TResponse}"/> object, which will return the response message from the client that processes the request.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(
            TRequest message,
            string topic,
            MessagePriority priority,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // Outside the try, so disposal and disconnection errors reach the caller as thrown,
            // without a status update, a MessageUndelivered event or a wrap.
            this.ValidateState();
            var clientId = this.Id;
            // Also outside the try: the evaluated topic is needed by every catch block for logging
            // and the event, and a failure here propagates unwrapped.
            var evaluatedTopic = this.topicGenerator.GetTopic<TRequest>(topic, message);
            try
            {
                // Checked before subscribing so that an already cancelled token costs no broker
                // round trip; the resulting OperationCanceledException is reported as a cancelled
                // post.
                cancellationToken.ThrowIfCancellationRequested();
                // Must finish before publishing, otherwise a fast reply could arrive on a topic
                // this client has not yet subscribed to; a subscribe failure surfaces as a
                // MessagingException through the catch blocks below.
                await this.SubscribeReponseTopicAsync(message, evaluatedTopic, priority).ConfigureAwait(false);

                // A fresh correlation Id per call is what lets GetResponseObservable tell this
                // post's reply apart from replies to other posts on the same topic.
                var correlationId = Guid.NewGuid();
                var builder = new ApplicationMessageBuilder(this.serializer)
                                  .BuildTopic(evaluatedTopic)
                                  .BuildSenderId(clientId)
                                  .BuildCorrelationId(correlationId)
                                  .BuildContent(message);
                // Taken before the Sent status is published, so the elapsed time reported on
                // success includes the status message, the publish and the wait. For example, 1.25
                // seconds in total is reported as 1250 ms.
                var dateTimeBeforePostingMessage = DateTime.UtcNow;
                // Reported before the request is actually published; with status reporting on, a
                // Send failure here aborts the post through the generic catch.
                this.UpdateStatus(message, MessageStatus.Sent);
                var mqttMessage = builder.GetMessage();
                tracer.Verbose(Properties.Resources.MessagingClient_SendingRequest, typeof(TRequest).FullName, mqttMessage.Topic);
                // Both topics are derived from the evaluated request topic and this client's Id,
                // the same inputs the replier uses to choose where to answer.
                var responseTopic = this.GetResponseTopic(evaluatedTopic);
                var errorTopic = this.GetErrorTopic(evaluatedTopic);
                // ToTask ties the wait to the token, so cancelling it faults the task with an
                // OperationCanceledException that the cancel catch block handles; a Timeout from
                // the observable raises TimeoutException, which falls through to the last catch
                // block and arrives wrapped in a MessagingException.
                var responseTask = this.GetResponseObservable(
                    correlationId,
                    timeoutSecs,
                    responseTopic,
                    errorTopic).ToTask(cancellationToken);
                // The request goes out with the caller's QoS and retain flag; the response wait is
                // already listening, so a fast reply is not missed.
                await this.innerClient.PublishAsync(mqttMessage, priority.AsQualityOfService(), retain).ConfigureAwait(false);
                // A second cancellation check after publishing avoids waiting for the response
                // when the caller has already given up.
                cancellationToken.ThrowIfCancellationRequested();
                var responseMessage = await responseTask.ConfigureAwait(false);
                // FirstOrDefaultAsync yields null when the message stream completes without a
                // matching message, which happens when the inner client's stream ends, so it is
                // reported as a disconnection.
                if (responseMessage is null)
                {
                    var error = string.Format(Properties.Resources.MessagingClient_PublishIncomplete, clientId, evaluatedTopic);
                    throw new ClientDisconnectedException(error);
                }

                // An error reply carries a serialized exception instead of a response; it is
                // matched either by this post's correlation Id or, on the error topic, by an empty
                // correlation Id.
                if (responseMessage.IsError())
                {
                    // The exception rebuilt from the error message is rethrown with its recorded
                    // stack, so the typed catch blocks below match on its real type, such as
                    // ReceiverNotFoundException or MessagingRemoteException.
                    var exception = responseMessage.GetError(this.serializer);
                    var capturedException = ExceptionDispatchInfo.Capture(exception);
                    capturedException.Throw();
                }

                // Deserializes the content as TResponse; the overloads without a response type use
                // object, so their result is simply discarded.
                var response = responseMessage.GetContent<TResponse>(this.serializer);
                // Elapsed milliseconds are truncated to an int; for example 1250.9 ms becomes
                // 1250.
                this.UpdateStatus(message, MessageStatus.Succeeded, (int)DateTime.UtcNow.Subtract(dateTimeBeforePostingMessage).TotalMilliseconds);
                tracer.Verbose(Properties.Resources.MessagingClient_ReceivedResponse, typeof(TRequest).FullName, responseMessage.Topic);
                return response;
            }
            catch (ReceiverNotFoundException)
            {
                // A missing receiver is the one outcome that also raises MessageUndelivered, so
                // subscribers learn which sender and topic went unanswered; the exception is then
                // rethrown unchanged.
                tracer.Error(Properties.Resources.MessagingClient_ReceiverNotFound, clientId, evaluatedTopic);
                // The event is raised on whatever thread resumed this method, which can be a Rx
                // scheduler thread, because of ConfigureAwait(false) and ObserveOn in the wait.
                this.MessageUndelivered?.Invoke(this, new MessageUndelivered { SenderId = clientId, Topic = evaluatedTopic });
                throw;
            }
            catch (ClientDisconnectedException ex)
            {
                // Disconnections and remote errors are logged and rethrown as they are, not
                // wrapped, so callers can catch those types directly.
                tracer.Error(ex, ex.Message);
                throw;
            }
            catch (MessagingRemoteException ex)
            {
                tracer.Error(ex, Properties.Resources.MessagingClient_PublishReceiverError, evaluatedTopic, clientId);
                throw;
            }
            catch (OperationCanceledException ex)
            {
                // Covers both the explicit token checks and a token cancelled during the wait;
                // only this path reports the Cancelled status.
                var error = string.Format(Properties.Resources.MessagingClient_PostCancelled, clientId, evaluatedTopic);
                tracer.Warn(ex, error);
                // When status reporting is on, this publishes one more message; if that Send
                // fails, its MessagingException replaces the cancellation wrap.
                this.UpdateStatus(message, MessageStatus.Cancelled);
                throw new MessagingException(error, ex);
            }
            catch (Exception ex)
            {
                // Everything else, including timeouts, subscribe failures and serialization
                // errors, is logged and wrapped so callers see a MessagingException with the cause
                // inside.
                var error = string.Format(Properties.Resources.MessagingClient_PostError, clientId, evaluatedTopic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="message">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task{TResponse}"/> object, which will return the response message from the client that processes the request.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(
            TRequest message,
            string topic,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // Fills in the configured default priority and keeps the explicit topic; it resolves
            // to the priority overload without a token.
            return await this
                       .PostAsync<TRequest, TResponse>(
                           message,
                           topic,
                           this.configuration.DefaultMessagePriority,
                           retain,
                           timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="message">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task{TResponse}"/> object, which will return the response message from the client that processes the request.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(
            TRequest message,
            string topic,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // Same defaulting as above, but keeps the caller's token so the wait can be cancelled.
            return await this
                       .PostAsync<TRequest, TResponse>(
                           message,
                           topic,
                           this.configuration.DefaultMessagePriority,
                           cancellationToken,
                           retain,
                           timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="message">The request message to be posted to the hub.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task{TResponse}"/> object, which will return the response message from the client that processes the request.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(
            TRequest message,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // Topic and priority both come from the request contract type, so only the request
            // object is needed.
            return await this
                       .PostAsync<TRequest, TResponse>(
                           message,
                           this.topicGenerator.GetPublishTopic<TRequest>(),
                           this.GetContractPriority<TRequest>(),
                           retain,
                           timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="message">The request message to be posted to the hub.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task{TResponse}"/> object, which will return the response message from the client that processes the request.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(
            TRequest message,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            // Contract-derived topic and priority plus the caller's token.
            return await this
                       .PostAsync<TRequest, TResponse>(
                           message,
                           this.topicGenerator.GetPublishTopic<TRequest>(),
                           this.GetContractPriority<TRequest>(),
                           cancellationToken,
                           retain,
                           timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="request">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="priority">The MQTT's QoS.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task PostAsync<TRequest>(
            TRequest request,
            string topic,
            MessagePriority priority,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
        {
            // Waits for a reply like any post but uses object as the response type, so the
            // returned content is ignored; error replies, timeouts and cancellation still throw.
            await this.PostAsync<TRequest, object>(request, topic, priority, retain, timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="request">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="priority">The MQTT's QoS.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task PostAsync<TRequest>(
            TRequest request,
            string topic,
            MessagePriority priority,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
        {
            // Response-less post with an explicit priority and token.
            await this.PostAsync<TRequest, object>(request, topic, priority, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="request">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task PostAsync<TRequest>(
            TRequest request,
            string topic,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
        {
            // Response-less post using the configured default priority.
            await this.PostAsync<TRequest, object>(request, topic, retain, timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="request">The request message to be posted to the hub.</param>
        /// <param name="topic">The topic the request will be sent on.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task PostAsync<TRequest>(
            TRequest request,
            string topic,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
        {
            // Response-less post with the default priority and a cancellation token.
            await this.PostAsync<TRequest, object>(request, topic, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="request">The request message to be posted to the hub.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task PostAsync<TRequest>(
            TRequest request,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
        {
            // Response-less post whose topic and priority come from the request contract.
            await this.PostAsync<TRequest, object>(request, retain, timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the specified request message to the hub and waits for its response.
        /// </summary>
        /// <param name="request">The request message to be posted to the hub.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="retain">A flag that indicates whether the message should be marked to be retained by the broker.</param>
        /// <param name="timeoutSecs">The custom request waiting timeout in seconds. If no value or 0 is specified, default configured value will be used. If -1 is specified, the timeout will be disabled.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        /// <exception cref="MessagingException"/>
        /// <exception cref="MessagingRemoteException"/>
        /// <exception cref="TimeoutException"/>
        public async Task PostAsync<TRequest>(
            TRequest request,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TRequest : class
        {
            // Response-less post with contract-derived topic and priority and a cancellation
            // token.
            await this.PostAsync<TRequest, object>(request, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
        }

        /// <summary>
        /// Replies to a request.
        /// </summary>
        /// <param name="request">The request that is being answered.</param>
        /// <param name="priority">The MQTT's QoS for this response.</param>
        /// <param name="replyFunctionAsync">The reply function.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        public async Task ReplyAsync<TRequest, TResponse>(
            IRequest<TRequest> request,
            MessagePriority priority,
            Func<Task<TResponse>> replyFunctionAsync)
            where TRequest : class
            where TResponse : class
        {
            // Outside the try, so a disposed or disconnected client throws to the replier directly
            // instead of being turned into an error reply.
            this.ValidateState();
            var clientId = this.Id;
            // The concrete request type carries the correlation Id, original topic and sender Id
            // needed to address the reply.
            var requestInstance = request as Request<TRequest>;
            try
            {
                // Copying the requester's correlation Id is what lets the requester's wait in
                // PostAsync recognise this reply among others on the same topic.
                var correlationId = requestInstance.CorrelationId;
                // The caller's work runs here, inside the try, so an exception it throws becomes
                // an error reply to the requester instead of escaping.
                var response = await replyFunctionAsync().ConfigureAwait(false);
                // An Exception returned as the response is routed to the requester's error topic,
                // where PostAsync treats it as an error; anything else goes to its response topic.
                // Both are built from the request's topic and sender Id.
                var responseTopic = response is Exception
                                        ? this.topicGenerator.GetErrorTopic(
                                            requestInstance.Topic,
                                            requestInstance.SenderId)
                                        : this.topicGenerator.GetResponseTopic(
                                            requestInstance.Topic,
                                            requestInstance.SenderId);
                // Replies set the correlation Id but, unlike requests, are never retained.
                var builder = new ApplicationMessageBuilder(this.serializer)
                                  .BuildTopic(responseTopic)
                                  .BuildSenderId(clientId)
                                  .BuildCorrelationId(correlationId)
                                  .BuildContent(response);
                var mqttMessage = builder.GetMessage();
                tracer.Verbose(Properties.Resources.MessagingClient_SendingReply, typeof(TRequest).FullName, mqttMessage.Topic);
                // The retain flag is fixed to false, so a reply is delivered only to subscribers
                // present at publish time.
                await this.innerClient.PublishAsync(mqttMessage, priority.AsQualityOfService(), false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The log and the error message name the replying client and the request topic,
                // not the requester.
                var error = string.Format(Properties.Resources.MessagingClient_ReplyError, clientId, requestInstance.Topic);
                tracer.Error(ex, error);
                var exception = new MessagingRemoteException(error, ex);
                // The failure is not rethrown to the replier; it is wrapped in
                // MessagingRemoteException and sent to the requester as an error reply, so the
                // requester's PostAsync fails with it instead of waiting for the timeout.
                await this.ThrowAsync(request, exception).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Replies to a request.
        /// </summary>
        /// <param name="request">The request that is being answered.</param>
        /// <param name="replyFunctionAsync">The reply function.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        public async Task ReplyAsync<TRequest, TResponse>(IRequest<TRequest> request, Func<Task<TResponse>> replyFunctionAsync)
            where TRequest : class
            where TResponse : class
        {
            // Uses the configured default priority for the reply.
            await this.ReplyAsync(request, this.configuration.DefaultMessagePriority, replyFunctionAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Replies to a request.
        /// </summary>
        /// <param name="request">The request that is being answered.</param>
        /// <param name="priority">The MQTT's QoS for this response.</param>
        /// <param name="replyActionAsync">The reply function.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        public async Task ReplyAsync<TRequest>(IRequest<TRequest> request, MessagePriority priority, Func<Task> replyActionAsync)
            where TRequest : class
        {
            // Adapts an action with no result to the response-producing form by answering null, so
            // the requester's wait still completes once the action finishes.
            await this.ReplyAsync<TRequest, object>(
                request,
                priority,
                async () =>
                    {
                        // Any exception from the action propagates into the core ReplyAsync and
                        // becomes an error reply.
                        await replyActionAsync();
                        return null;
                    }).ConfigureAwait(false);
        }

        /// <summary>
        /// Replies to a request.
        /// </summary>
        /// <param name="request">The request that is being answered.</param>
        /// <param name="replyActionAsync">The reply function.</param>
        /// <typeparam name="TRequest">The type of the request.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        public async Task ReplyAsync<TRequest>(IRequest<TRequest> request, Func<Task> replyActionAsync)
            where TRequest : class
        {
            // Default-priority form of the action-based reply.
            await this.ReplyAsync(request, this.configuration.DefaultMessagePriority, replyActionAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Generates an unhandled exception for the current request.
        /// </summary>
        /// <param name="exception">The exception to be thrown.</param>
        /// <typeparam name="T">The exception type.</typeparam>
        /// <returns>A <see cref="Task"/> object.</returns>
        public async Task ThrowAsync<T>(T exception)
            where T : Exception
        {
            // Outside the try, so disposal and disconnection errors are not wrapped into the
            // throw-error MessagingException.
            this.ValidateState();
            var clientId = this.Id;
            // The error topic is built from a fixed first segment and this client's Id, not from
            // any request, so this report is not tied to a particular post.
            var topic = this.topicGenerator.GetErrorTopic("xma", clientId);
            try
            {
                var builder = new ApplicationMessageBuilder(this.serializer)
                                  .BuildTopic(topic)
                                  .BuildSenderId(clientId)
                                  .BuildContent(exception);
                var mqttMessage = builder.GetMessage();
                tracer.Verbose(Properties.Resources.MessagingClient_ThrowingException, exception.GetType().FullName, mqttMessage.Topic);
                // Always published with at-least-once QoS and no retain, whatever the configured
                // default priority.
                await this.innerClient.PublishAsync(mqttMessage, MqttQualityOfService.AtLeastOnce, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Unlike a reply failure, a failure to publish the exception is thrown to the
                // caller, wrapped in MessagingException.
                var error = string.Format(Properties.Resources.MessagingClient_ThrowError, clientId, topic);
                tracer.Error(ex, error);
                throw new MessagingException(error, ex);
            }
        }

        /// <summary>
        /// Dispose <see cref="IMqttClient"/> object.
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed because all cleanup happens in the managed path.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are no-ops once the managed path has completed.
            if (this.disposed) return;
            if (disposing)
            {
                // The receiver is released before the connection it shares, so it does not outlive
                // the inner client it listens on.
                this.Receiver?.Dispose();
                this.innerClient?.Dispose();
                // Only the managed path sets the flag, so a call with disposing false leaves the
                // client usable.
                this.disposed = true;
            }
        }

        /// <summary>
        /// Validates the state of the client.
        /// </summary>
        /// <exception cref="ObjectDisposedException">
        /// </exception>
        /// <exception cref="MessagingException">
        /// </exception>
        private void ValidateState()
        {
            // Checked first, so a disposed client reports disposal rather than disconnection.
            if (this.disposed) throw new ObjectDisposedException("MessagingClient");
            // Both a missing and a disconnected inner client are rejected; the message includes
            // the client Id, which may be null when the inner client is missing.
            if (this.innerClient == null || !this.innerClient.IsConnected)
            {
                throw new MessagingException(string.Format(Properties.Resources.MessagingClient_UnderlyingClientDisconnected, this.Id));
            }
        }

        /// <summary>
        /// Ensures this client is subscribed to the response filter for the evaluated request
        /// topic, subscribing only the first time a given filter is seen and returning the filter.
        /// </summary>
        private async Task<string> SubscribeReponseTopicAsync<T>(T message, string evaluatedTopic, MessagePriority priority)
        {
            // One filter covers every response topic under this client's Id for the request topic,
            // so the subscription depends on the topic and not on the individual request.
            var responseTopicFilter = this.GetResponseTopicFilter(evaluatedTopic);
            // A filter already in the bag has been subscribed successfully, so the broker call is
            // skipped.
            if (this.responseTopicFilters.Any(t => t == responseTopicFilter)) return responseTopicFilter;

            try
            {
                // Subscribes with the caller's QoS, so the first post on a topic decides the
                // subscription QoS for later posts on that topic.
                await this.innerClient.SubscribeAsync(responseTopicFilter, priority.AsQualityOfService())
                          .ConfigureAwait(false);
            }
            catch (MqttClientException ex)
            {
                // Only MqttClientException is translated here; other failures propagate unchanged
                // to PostAsync's catch blocks.
                var error = string.Format(Properties.Resources.MessagingClient_SubscribeError, evaluatedTopic);
                throw new MessagingException(error, ex);
            }

            // Added only after the subscribe succeeds, so a failed subscribe is attempted again on
            // the next post to the same topic.
            this.responseTopicFilters.Add(responseTopicFilter);
            return responseTopicFilter;
        }

        /// <summary>
        /// Sends an exception as the reply to a request by passing a reply function that returns
        /// the exception, which ReplyAsync routes to the error topic at at-least-once QoS.
        /// </summary>
        private async Task ThrowAsync<TRequest>(IRequest<TRequest> request, Exception exception)
            where TRequest : class
        {
            // Task.Run only wraps the existing exception in a completed task so it fits the reply
            // function's signature.
            await this.ReplyAsync<TRequest, Exception>(
                request,
                MessagePriority.AtLeastOnce,
                async () => await Task.Run(() => exception)).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the wait for a post's reply: the first message on the inner client's stream that
        /// matches the correlation Id on the response or error topic, or carries an empty
        /// correlation Id on the error topic.
        /// </summary>
        private IObservable<MqttApplicationMessage> GetResponseObservable(
            Guid correlationId,
            int timeoutSecs,
            string responseTopic,
            string errorTopic)
        {
            // ObserveOn moves header deserialization and matching onto a new thread, away from the
            // inner client's dispatch thread; FirstOrDefaultAsync ends the sequence after the
            // first match, or with null if the stream completes first.
            var observable = this.innerClient.MessageStream.Where(msg => msg != null)
                                .ObserveOn(NewThreadScheduler.Default)
                                .Where(msg => msg.GetHeader(this.serializer).CorrelationId.Equals(correlationId) && (msg.Topic == responseTopic || msg.Topic == errorTopic)
                                              || msg.GetHeader(this.serializer).CorrelationId.Equals(Guid.Empty) && msg.Topic == errorTopic)
                                .FirstOrDefaultAsync();
            // A timeout of -1 waits indefinitely; a positive value waits that many seconds; 0 or
            // any other negative value falls back to the configured default. For example, 0 with a
            // default of 30 waits 30 s, and -5 also waits 30 s.
            return timeoutSecs != -1 ? observable.Timeout(
                timeoutSecs > 0 ? TimeSpan.FromSeconds(timeoutSecs) : TimeSpan.FromSeconds(this.configuration.DefaultWaitingTimeoutSecs)) : observable;
        }

        /// <summary>
        /// Publishes a status message for a post when the configuration enables it; otherwise it
        /// does nothing.
        /// </summary>
        private void UpdateStatus<T>(T message, MessageStatus status, int totalMs = 0)
            where T : class
        {
            // With reporting off, posts publish nothing beyond the request itself.
            if (this.configuration.ReportMessageStatus)
            {
                // Goes through the contract-based Send overload, so the status message uses its
                // own publish topic and priority and inherits Send's blocking publish and
                // MessagingException on failure.
                this.Send(MessageStatusMessage.Create(message, this.topicGenerator, this.Id, status, totalMs), false);
            }
        }

        /// <summary>
        /// Uses MQTT's single-level wildcard: with Id "c1" and topic "a/b" the filter is
        /// "c1/+/a/b", which matches "c1/x/a/b" for any one segment x.
        /// </summary>
        private string GetResponseTopicFilter(string topic) => $"{this.Id}/+/{topic}";

        /// <summary>
        /// Builds the response topic from the request topic and this client's Id, the same inputs
        /// ReplyAsync uses with the requester's sender Id.
        /// </summary>
        private string GetResponseTopic(string topic) => this.topicGenerator.GetResponseTopic(topic, this.Id);

        /// <summary>
        /// Builds the error topic from the request topic and this client's Id, matching where
        /// ReplyAsync sends exception replies.
        /// </summary>
        private string GetErrorTopic(string topic) => this.topicGenerator.GetErrorTopic(topic, this.Id);

        /// <summary>
        /// Reads the QoS from the contract type; the overloads without a topic pair it with the
        /// type's publish topic.
        /// </summary>
        private MessagePriority GetContractPriority<T>() => typeof(T).GetPublishPriority();
    }
}
