/*
 * Wraps an MQTT client to send one-way messages, run request/response exchanges and send replies
 * or errors back, all as serialized messages built with ApplicationMessageBuilder. Send blocks
 * until the publish completes. PostAsync subscribes to a response filter for the target topic,
 * publishes the request with a fresh correlation id, then waits for the first received message
 * carrying that id on the response or error topic. ReplyAsync answers a request on the requester's
 * response topic, or on its error topic when the reply is an exception. Optional status messages
 * are published around each post.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Mqtt;
using System.Net.Mqtt.Client;
using System.Net.Mqtt.Packets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
  /// <summary>
  /// Represent a messaging channel over MQTT protocol.
  /// </summary>
  public class MessagingClient : IMessagingClient
  {
    private readonly MessagingConfiguration configuration;
    private readonly ITopicGenerator topicGenerator;
    private readonly IMessagingSerializer serializer;

    /// <summary>
    /// Response topic filters this client has already subscribed to, so a filter found here is not
    /// subscribed again; this class only adds entries and never removes them.
    /// </summary>
    private readonly ConcurrentBag<string> responseTopicFilters;

    /// <summary>
    /// The underlying MQTT connection, shared with the receiver built in the constructor and closed
    /// by Dispose; Id and IsConnected tolerate it being null.
    /// </summary>
    private IClient innerClient;

    /// <summary>
    /// Set only by Dispose(true); ValidateState checks it so send, post, reply and throw operations
    /// on a disposed client raise ObjectDisposedException.
    /// </summary>
    private bool disposed;

    private static readonly ITracer tracer = Tracer.Get<MessagingClient>();

    /// <summary>
    /// Starts with an empty handler so PostAsync can raise the event without a null check even when
    /// nobody has subscribed.
    /// </summary>
    public event EventHandler<ReceiverNotFound> ReceiverNotFound = (sender, e) =>
    {
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="MessagingClient" /> class.
    /// </summary>
    /// <param name="innerClient">The underlying MQTT client.</param>
    /// <param name="topicEvaluator">The topic evaluator.</param>
    /// <param name="topicGenerator">The topic generator.</param>
    /// <param name="serializer">The serializer.</param>
    /// <param name="configuration">The configuration</param>
    public MessagingClient(
      IClient innerClient,
      ITopicEvaluator topicEvaluator,
      ITopicGenerator topicGenerator,
      IMessagingSerializer serializer,
      MessagingConfiguration configuration)
    {
      this.innerClient = innerClient;
      this.configuration = configuration;
      this.topicGenerator = topicGenerator;
      this.serializer = serializer;

      responseTopicFilters = new ConcurrentBag<string>();
      // The receiver is built on the same inner client, topic evaluator, generator, serializer and
      // configuration as this client.
      Receiver = new MessagingReceiver(innerClient, topicEvaluator, topicGenerator, serializer, configuration);
    }

    /// <summary>
    /// Gets the this application instance identifier.
    /// </summary>
    /// <value>The identifier.</value>
    public string Id
    {
      // Null when there is no inner client; otherwise used as the sender id and as the first level
      // of this client's response topics.
      get { return innerClient?.Id; }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is connected.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is connected; otherwise, <c>false</c>.
    /// </value>
    public bool IsConnected
    {
      get { return innerClient != null && innerClient.IsConnected; }
    }

    /// <summary>
    /// Gets the receiver.
    /// </summary>
    /// <value>The receiver.</value>
    public IMessagingReceiver Receiver { get; private set; }

    /// <summary>
    /// Publish a new message to the topic for message type with specified priority.
    /// </summary>
    /// <typeparam name="T">The type of message.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="topic">The topic.</param>
    /// <param name="priority">The message priority.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <exception cref="MessagingException">applicationId</exception>
    public void Send<T>(T message, string topic, MessagePriority priority, bool retain = false)
      where T : class
    {
      // Runs before the try block, so a disposed or disconnected client surfaces as
      // ObjectDisposedException or MessagingException without the send-error wrapping below.
      ValidateState();

      // Read once so the sender id in the message and the id in any error text are the same value.
      var id = Id;
      try
      {
        // Create message
        var builder = new ApplicationMessageBuilder(serializer);
        // The generator may scope the topic using the message itself; error texts below report the
        // topic as passed in, not the scoped one.
        var scopedTopic = topicGenerator.GetTopic(topic, message);
        builder.BuildTopic(scopedTopic);
        builder.BuildSenderId(id);
        builder.BuildContent(message);

        var applicationMessage = builder.GetMessage();

        tracer.Verbose(Resources.MessagingClient_SendingMessage, typeof(T).FullName, applicationMessage.Topic);
        // Wait blocks the calling thread until the publish finishes and reports publish failures
        // as an AggregateException, handled by the next catch.
        innerClient.PublishAsync(applicationMessage, priority.AsQualityOfService(), retain).Wait();
      }
      catch (AggregateException e)
      {
        // Unwraps the aggregate and wraps its first inner exception in a MessagingException, so
        // callers see the same exception type as from the general catch below.
        var defaultMessage = string.Format(Resources.MessagingClient_SendError, id, topic);
        tracer.Error(e.InnerException, defaultMessage);
        var exception = new MessagingException(defaultMessage, e.InnerException);
        var edi = ExceptionDispatchInfo.Capture(exception);
        edi.Throw();
      }
      catch (Exception e)
      {
        // Failures raised before the publish, such as from topic generation or serialization,
        // arrive here unwrapped and are wrapped the same way.
        var defaultMessage = string.Format(Resources.MessagingClient_SendError, id, topic);
        tracer.Error(e, defaultMessage);
        throw new MessagingException(defaultMessage, e);
      }
    }

    /// <summary>
    /// Publish a new message to the topic for message type.
    /// </summary>
    /// <typeparam name="T">The type of message.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="topic">The topic.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <exception cref="MessagingException">applicationId</exception>
    public void Send<T>(T message, string topic, bool retain = false)
      where T : class
    {
      // Delegates to the full overload, so validation, tracing and error wrapping are identical.
      Send(message, topic, configuration.DefaultMessagePriority, retain);
    }

    /// <summary>
    /// Publish a new message.
    /// </summary>
    /// <typeparam name="T">The type of the message.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <remarks>Only for internal use.</remarks>
    /// <exception cref="MessagingException">applicationId</exception>
    public void Send<T>(T message, bool retain = false)
      where T : class
    {
      // Topic and priority are derived from the type T rather than from the message instance.
      Send(message, topicGenerator.GetPublishTopic<T>(), GetContractPriority<T>(), retain);
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <typeparam name="TResponse">Type of response to receive.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="topic">The topic.</param>
    /// <param name="priority">The message priority.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task with response. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(
      TRequest message,
      string topic,
      MessagePriority priority,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
      where TResponse : class
    {
      // Passes CancellationToken.None, so this overload ends only on a reply, an error, a
      // disconnect or a timeout.
      var response = await PostAsync<TRequest, TResponse>(message, topic, priority, CancellationToken.None, retain, timeoutSecs).ConfigureAwait(false);
      return response;
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient" />.
    /// </summary>
    /// <typeparam name="TRequest"> Type of request to queue when targeted client is offline. </typeparam>
    /// <typeparam name="TResponse"> Type of response to receive. </typeparam>
    /// <param name="message"> The message. </param>
    /// <param name="topic"> The topic. </param>
    /// <param name="priority"> The message priority. </param>
    /// <param name="cancellationToken"> The cancellation token. </param>
    /// <param name="retain"> if set to <c>true</c> the broker should retain this message as last known value. </param>
    /// <param name="timeoutSecs"> The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task with response. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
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
      // Validation and topic evaluation sit outside the try, so their exceptions reach the caller
      // as thrown, with no ReceiverNotFound event and no status update.
      ValidateState();
      var clientId = Id;
      var evaluatedTopic = topicGenerator.GetTopic(topic, message);

      try
      {
        // Checked before any subscribe or publish, so an already cancelled token sends nothing;
        // the catch below reports Cancelled status and wraps the exception in a
        // MessagingException.
        cancellationToken.ThrowIfCancellationRequested();

        // Subscribing before publishing means the broker already routes replies to this client
        // when the receiver answers; an MQTT broker does not deliver non-retained messages
        // published before a subscription exists.
        await SubscribeReponseTopicAsync(message, evaluatedTopic, priority).ConfigureAwait(false);

        // Create message
        var correlationId = Guid.NewGuid();
        // A fresh correlation id for each post lets the response observable pick this request's
        // reply out of all messages arriving on the shared response filter.
        var builder = new ApplicationMessageBuilder(serializer);
        builder.BuildTopic(evaluatedTopic);
        builder.BuildSenderId(clientId);
        builder.BuildCorrelationId(correlationId);
        builder.BuildContent(message);

        // status message
        var dateTimeBeforePostingMessage = DateTime.UtcNow;
        // The start time is taken before the Posting status is published, so the elapsed time
        // reported with Responded covers status publishing, the request publish and the wait.
        UpdateStatus(message, MessageStatus.Posting);

        var applicationMessage = builder.GetMessage();
        tracer.Verbose(Resources.MessagingClient_SendingRequest, typeof(TRequest).FullName, applicationMessage.Topic);
        // Both topics are built with this client's own Id, so only replies addressed to this
        // client can match.
        var responseTopic = GetResponseTopic(evaluatedTopic);
        var errorTopic = GetErrorTopic(evaluatedTopic);

        // The response observable is subscribed before publishing so a quick reply is not missed.
        // ToTask(cancellationToken) ends the wait with an OperationCanceledException on
        // cancellation, while an expired Timeout throws TimeoutException, which falls to the
        // general catch.
        var responseTask = GetResponseObservable(correlationId, timeoutSecs, responseTopic, errorTopic).ToTask(cancellationToken);

        // Awaited rather than blocked on as in Send; publish failures reach the general catch and
        // become a MessagingException.
        await innerClient.PublishAsync(applicationMessage, priority.AsQualityOfService(), retain).ConfigureAwait(false);

        // Checked again after publishing: a cancellation during subscribe or publish stops before
        // the wait, though the request has already been sent.
        cancellationToken.ThrowIfCancellationRequested();
        var responseMessage = await responseTask.ConfigureAwait(false);

        // FirstOrDefaultAsync yields null when the inner client's message stream completes before
        // any matching message arrives.
        if (responseMessage == null)
        {
          // When client gets disconnected
          var exceptionMessage = string.Format(Resources.MessagingClient_PublishIncomplete, clientId, evaluatedTopic);
          throw new ClientDisconnectedException(exceptionMessage);
        }

        // An error reply is deserialized into an exception and rethrown inside this try, so the
        // catches below apply by its type: a ReceiverNotFoundException raises the ReceiverNotFound
        // event, a MessagingRemoteException is rethrown as is, and any other type is wrapped in a
        // MessagingException.
        if (responseMessage.IsError())
        {
          var exception = responseMessage.GetError(serializer);
          // ExceptionDispatchInfo rethrows the deserialized exception without resetting its stack
          // trace.
          var edi = ExceptionDispatchInfo.Capture(exception);
          edi.Throw();
        }

        // Content is deserialized as TResponse, which the untyped overloads set to object. The
        // Responded status then reports elapsed time truncated to whole milliseconds, so 1250.7 ms
        // is reported as 1250.
        var response = responseMessage.GetContent<TResponse>(serializer);

        // status message
         UpdateStatus(message, MessageStatus.Responded, (int)DateTime.UtcNow.Subtract(dateTimeBeforePostingMessage).TotalMilliseconds);

        tracer.Verbose(Resources.MessagingClient_ReceivedResponse, typeof(TRequest).FullName, responseMessage.Topic);
        return response;
      }
      catch (ReceiverNotFoundException)
      {
        // Logs the failure, raises the event with the sender id and evaluated topic, then rethrows
        // unchanged, so both event handlers and the awaiting caller learn of it.
        tracer.Error(Resources.MessagingClient_ReceiverNotFound, clientId, evaluatedTopic);
        ReceiverNotFound(this, new ReceiverNotFound { SenderId = clientId, Topic = evaluatedTopic });
        throw;
      }
      catch (ClientDisconnectedException e)
      {
        // Rethrown unwrapped, including the exception thrown above for a null response.
        tracer.Error(e, e.Message);
        throw;
      }
      catch (MessagingRemoteException e)
      {
        // Rethrown unchanged, so callers can catch MessagingRemoteException directly and see the
        // receiver's error.
        tracer.Error(e, Resources.MessagingClient_PublishReceiverError, evaluatedTopic, clientId);
        throw;
      }
      catch (OperationCanceledException e)
      {
        // Reached through ThrowIfCancellationRequested or through cancellation of the response
        // wait; traced as a warning, reported as Cancelled status, then wrapped.
        var cancelledMessage = string.Format(Resources.MessagingClient_PostCancelled, clientId, evaluatedTopic);
        tracer.Warn(e, cancelledMessage);
        UpdateStatus(message, MessageStatus.Cancelled);
        throw new MessagingException(cancelledMessage, e);
      }
      catch (Exception e)
      {
        // Everything else, including TimeoutException from the wait and publish failures, becomes
        // a MessagingException naming this client and the evaluated topic.
        var defaultMessage = string.Format(Resources.MessagingClient_PostError, clientId, evaluatedTopic);
        tracer.Error(e, defaultMessage);
        throw new MessagingException(defaultMessage, e);
      }
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <typeparam name="TResponse">Type of response to receive.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="topic">The topic.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task with response. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(
      TRequest message,
      string topic,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
      where TResponse : class
    {
      // Fills in the configured default priority and passes no cancellation token.
      var response = await PostAsync<TRequest, TResponse>(message, topic, configuration.DefaultMessagePriority, retain, timeoutSecs).ConfigureAwait(false);
      return response;
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <typeparam name="TResponse">Type of response to receive.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="topic">The topic.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task with response. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(
      TRequest message,
      string topic,
      CancellationToken cancellationToken,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
      where TResponse : class
    {
      // Fills in the configured default priority and passes the token through.
      var response = await PostAsync<TRequest, TResponse>(message, topic, configuration.DefaultMessagePriority, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
      return response;
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <typeparam name="TResponse">Type of response to receive.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task with response. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    /// <remarks>Only for internal use.</remarks>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Not public")]
    public async Task<TResponse> PostAsync<TRequest, TResponse>(
      TRequest message,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
      where TResponse : class
    {
      // Topic and priority come from the TRequest type, as in the type-only Send overload.
      var response = await PostAsync<TRequest, TResponse>(message, topicGenerator.GetPublishTopic<TRequest>(), GetContractPriority<TRequest>(), retain, timeoutSecs).ConfigureAwait(false);
      return response;
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <typeparam name="TResponse">Type of response to receive.</typeparam>
    /// <param name="message">The message.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task with response. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    /// <remarks>Only for internal use.</remarks>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Not public")]
    public async Task<TResponse> PostAsync<TRequest, TResponse>(
       TRequest message,
       CancellationToken cancellationToken,
       bool retain = false,
       int timeoutSecs = 0)
       where TRequest : class
       where TResponse : class
    {
      // Topic and priority come from the TRequest type, with the token passed through.
      var response = await PostAsync<TRequest, TResponse>(message, topicGenerator.GetPublishTopic<TRequest>(), GetContractPriority<TRequest>(), cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
      return response;
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient" />.
    /// </summary>
    /// <typeparam name="TRequest"> Type of request. </typeparam>
    /// <param name="request"> The request. </param>
    /// <param name="topic"> The topic to publish. </param>
    /// <param name="priority"> The message priority. </param>
    /// <param name="retain"> if set to <c>true</c> the broker should retain this message as last known value. </param>
    /// <param name="timeoutSecs"> The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    public async Task PostAsync<TRequest>(
      TRequest request,
      string topic,
      MessagePriority priority,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
    {
      // Uses object as the response type, and the deserialized reply is discarded; error replies,
      // timeouts and cancellation still surface as exceptions.
      await PostAsync<TRequest, object>(request, topic, priority, retain, timeoutSecs).ConfigureAwait(false);
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient" />.
    /// </summary>
    /// <typeparam name="TRequest"> Type of request. </typeparam>
    /// <param name="request"> The request. </param>
    /// <param name="topic"> The topic to publish. </param>
    /// <param name="priority"> The message priority. </param>
    /// <param name="cancellationToken"> The cancellation token. </param>
    /// <param name="retain"> if set to <c>true</c> the broker should retain this message as last known value. </param>
    /// <param name="timeoutSecs"> The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    public async Task PostAsync<TRequest>(
      TRequest request,
      string topic,
      MessagePriority priority,
      CancellationToken cancellationToken,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
    {
      // The untyped form of the priority-and-token overload; the reply content is discarded.
      await PostAsync<TRequest, object>(request, topic, priority, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request.</typeparam>
    /// <param name="request">The request.</param>
    /// <param name="topic">The topic to publish.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns>An awaitable task.</returns>
    /// <exception cref="MessagingException">applicationId
    /// or
    /// topic</exception>
    /// <exception cref="ReceiverNotFound">Targeted application does not exist or message has been queued</exception>
    public async Task PostAsync<TRequest>(
      TRequest request,
      string topic,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
    {
      // The untyped form using the configured default priority.
      await PostAsync<TRequest, object>(request, topic, retain, timeoutSecs).ConfigureAwait(false);
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient" />.
    /// </summary>
    /// <typeparam name="TRequest"> Type of request. </typeparam>
    /// <param name="request"> The request. </param>
    /// <param name="topic"> The topic to publish. </param>
    /// <param name="cancellationToken"> The cancellation token. </param>
    /// <param name="retain"> if set to <c>true</c> the broker should retain this message as last known value. </param>
    /// <param name="timeoutSecs"> The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns> An awaitable task. </returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">
    /// Targeted application does not exist or message has been queued
    /// </exception>
    public async Task PostAsync<TRequest>(
      TRequest request,
      string topic,
      CancellationToken cancellationToken,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
    {
      // The untyped form using the configured default priority, with the token passed through.
      await PostAsync<TRequest, object>(request, topic, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <param name="request">The request.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns>An awaitable task.</returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">Targeted application does not exist or message has been queued</exception>
    /// <remarks>Only for internal use.</remarks>
    public async Task PostAsync<TRequest>(
      TRequest request,
      bool retain = false,
      int timeoutSecs = 0)
      where TRequest : class
    {
      // The untyped form with topic and priority taken from TRequest.
      await PostAsync<TRequest, object>(request, retain, timeoutSecs).ConfigureAwait(false);
    }

    /// <summary>
    /// Post message to the topic for message type with specified priority, but lets native implementation
    /// to queue messages when no receiver is alive. This is specially important during mobile app startup and native
    /// application does not have enough time to instantiate <see cref="IMessagingClient"/>.
    /// </summary>
    /// <typeparam name="TRequest">Type of request to queue when targeted client is offline.</typeparam>
    /// <param name="request">The request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="retain">if set to <c>true</c> the broker should retain this message as last known value.</param>
    /// <param name="timeoutSecs">The timeout in seconds, zero to leave the configured default. <value>-1</value> means forever.</param>
    /// <returns>An awaitable task.</returns>
    /// <exception cref="MessagingException">
    /// applicationId
    /// or
    /// topic
    /// </exception>
    /// <exception cref="ReceiverNotFound">Targeted application does not exist or message has been queued</exception>
    /// <remarks>Only for internal use.</remarks>
    public async Task PostAsync<TRequest>(
       TRequest request,
       CancellationToken cancellationToken,
       bool retain = false,
       int timeoutSecs = 0)
       where TRequest : class
    {
      // The untyped form with topic and priority taken from TRequest, with the token passed
      // through.
      await PostAsync<TRequest, object>(request, cancellationToken, retain, timeoutSecs).ConfigureAwait(false);
    }

    /// <summary>
    /// The reply function helper to use in durable request response handlers.
    /// </summary>
    /// <typeparam name="TRequest"> Type of the request. </typeparam>
    /// <typeparam name="TResponse"> The type of the response. </typeparam>
    /// <param name="request"> The request. </param>
    /// <param name="priority"> The message priority. </param>
    /// <param name="replyFunctionAsync"> The reply function asynchronous. </param>
    /// <returns> An awaitable task. </returns>
    /// <exception cref="MessagingException">No one is listen for that topic response</exception>
    public async Task ReplyAsync<TRequest, TResponse>(
      IRequest<TRequest> request,
      MessagePriority priority,
      Func<Task<TResponse>> replyFunctionAsync)
      where TRequest : class
      where TResponse : class
    {
      // Validation happens before the try, so on a disposed or disconnected client no error reply
      // is attempted and the exception reaches the caller.
      ValidateState();
      var clientId = Id;
      // The request is read as Request<TRequest> to reach its correlation id, topic and sender id.
      var requestInstance = request as Request<TRequest>;

      try
      {
        var correlationId = requestInstance.CorrelationId;
        // The reply function runs inside the try, so any exception it throws becomes an error
        // reply to the requester instead of escaping directly.
        var response = await replyFunctionAsync().ConfigureAwait(false);

        // Returning an Exception from the reply function routes it to the requester's error topic;
        // anything else, including null, goes to the response topic. Both topics are keyed by the
        // requester's SenderId.
        var responseTopic = response is Exception ? topicGenerator.GetErrorTopic(requestInstance.Topic, requestInstance.SenderId) : topicGenerator.GetResponseTopic(requestInstance.Topic, requestInstance.SenderId);

        var builder = new ApplicationMessageBuilder(serializer);
        builder.BuildTopic(responseTopic);
        builder.BuildSenderId(clientId);
        // Copying the request's correlation id lets the requester's response observable match this
        // reply.
        builder.BuildCorrelationId(correlationId);
        builder.BuildContent(response);

        var applicationMessage = builder.GetMessage();
        tracer.Verbose(Resources.MessagingClient_SendingReply, typeof(TRequest).FullName, applicationMessage.Topic);
        // Replies are never retained, whatever the request used.
        await innerClient.PublishAsync(applicationMessage, priority.AsQualityOfService(), false).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        // Any failure in the reply function, topic building or publish is wrapped in a
        // MessagingRemoteException and sent to the requester's error topic at High priority
        // through ThrowAsync.
        var exceptionMessage = string.Format(Resources.MessagingClient_ReplyError, clientId, requestInstance.Topic);
        tracer.Error(e, exceptionMessage);

        var exception = new MessagingRemoteException(exceptionMessage, e);
        await ThrowAsync(request, exception).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// The reply function helper to use in durable request response handlers.
    /// </summary>
    /// <typeparam name="TRequest">Type of the request.</typeparam>
    /// <typeparam name="TResponse">The type of the response.</typeparam>
    /// <param name="request">The request.</param>
    /// <param name="replyFunctionAsync">The reply function asynchronous.</param>
    /// <returns>An awaitable task.</returns>
    /// <exception cref="MessagingException">No one is listen for that topic response</exception>
    public async Task ReplyAsync<TRequest, TResponse>(
      IRequest<TRequest> request,
      Func<Task<TResponse>> replyFunctionAsync)
      where TRequest : class
      where TResponse : class
    {
      // Uses the configured default priority.
      await ReplyAsync(request, configuration.DefaultMessagePriority, replyFunctionAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// The reply function helper to use in durable request response handlers.
    /// </summary>
    /// <typeparam name="TRequest"> Type of the request. </typeparam>
    /// <param name="request"> The request. </param>
    /// <param name="priority"> The message priority. </param>
    /// <param name="replyActionAsync"> The reply action to invoke when requester is waiting for a response. </param>
    /// <returns> An awaitable task. </returns>
    /// <exception cref="MessagingException">No one is listen for that topic response</exception>
    public async Task ReplyAsync<TRequest>(
       IRequest<TRequest> request,
       MessagePriority priority,
       Func<Task> replyActionAsync)
       where TRequest : class
    {
      // Adapts an action with no result to the typed overload; it returns null, which ReplyAsync
      // sends on the response topic as empty content so the requester's wait completes.
      await ReplyAsync<TRequest, object>(
        request,
        priority,
        async () =>
        {
          await replyActionAsync();
          return null;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The reply function helper to use in durable request response handlers.
    /// </summary>
    /// <typeparam name="TRequest">Type of the request.</typeparam>
    /// <param name="request">The request.</param>
    /// <param name="replyActionAsync">The reply action to invoke when requester is waiting for a response.</param>
    /// <returns>An awaitable task.</returns>
    /// <exception cref="MessagingException">No one is listen for that topic response</exception>
    public async Task ReplyAsync<TRequest>(
      IRequest<TRequest> request,
      Func<Task> replyActionAsync)
      where TRequest : class
    {
      // Uses the configured default priority.
      await ReplyAsync(request, configuration.DefaultMessagePriority, replyActionAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws the specified exception to client
    /// </summary>
    /// <typeparam name="T">Type of exception.</typeparam>
    /// <param name="exception">The exception.</param>
    /// <returns>An awaitable task</returns>
    /// <exception cref="MessagingException">No one is listen for that topic response</exception>
    public async Task ThrowAsync<T>(T exception)
      where T : Exception
    {
      // Unlike replies, this error carries no correlation id and goes to the error topic for the
      // fixed topic "xma" and this client's own Id, so it does not depend on any pending request.
      ValidateState();
      var clientId = Id;

      // Application generic topic to not require sending to a response
      var topic = topicGenerator.GetErrorTopic("xma", clientId);
      try
      {
        var builder = new ApplicationMessageBuilder(serializer);
        builder.BuildTopic(topic);
        builder.BuildSenderId(clientId);
        builder.BuildContent(exception);

        var applicationMessage = builder.GetMessage();
        tracer.Verbose(Resources.MessagingClient_ThrowingException, exception.GetType().FullName, applicationMessage.Topic);
        // Always published with QoS AtLeastOnce and not retained, whatever the configured default
        // priority is.
        await innerClient.PublishAsync(applicationMessage, QualityOfService.AtLeastOnce, false).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        // Failures are wrapped in a MessagingException and thrown to the caller; unlike
        // ReplyAsync, nothing is sent back over the broker.
        var defaultMessage = string.Format(Resources.MessagingClient_ThrowError, clientId, topic);
        tracer.Error(e, defaultMessage);

        throw new MessagingException(defaultMessage, e);
      }
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
      // Managed cleanup runs through Dispose(true); finalization is then suppressed for this
      // instance.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
      // Repeated calls return here, so the receiver and inner client are released once.
      if (disposed)
      {
        return;
      }

      if (disposing)
      {
        // The receiver, built on the same inner client, is disposed before that client is closed.
        Receiver?.Dispose();
        innerClient?.Close();

        disposed = true;
      }
    }

    /// <summary>
    /// Guards send, post, reply and throw operations: a disposed client throws
    /// ObjectDisposedException, and a missing or disconnected inner client throws
    /// MessagingException naming the client Id, which may be null.
    /// </summary>
    private void ValidateState()
    {
      if (disposed)
      {
        throw new ObjectDisposedException("MessagingClient");
      }

      if (innerClient == null || !innerClient.IsConnected)
      {
        throw new MessagingException(string.Format(Resources.MessagingClient_UnderlyingClientDisconnected, Id));
      }
    }

    /// <summary>
    /// Subscribes this client to the response filter for the evaluated topic unless it already did,
    /// and returns the filter. The filter is recorded only after the subscribe succeeds, so a
    /// failed subscribe is tried again on the next post.
    /// </summary>
    private async Task<string> SubscribeReponseTopicAsync<T>(
      T message,
      string evaluatedTopic,
      MessagePriority priority)
    {
      var dynamicResponsepTopicFilter = GetResponseTopicFilter(evaluatedTopic);
      // For example, with Id "a1", two posts to topic "t/x" share one subscription to "a1/+/t/x".
      if (responseTopicFilters.Any(t => t == dynamicResponsepTopicFilter))
      {
        // We have already subscribed
        return dynamicResponsepTopicFilter;
      }

      try
      {
        // The subscription QoS follows the request's priority.
        await innerClient.SubscribeAsync(dynamicResponsepTopicFilter, priority.AsQualityOfService()).ConfigureAwait(false);
      }
      catch (ClientException e)
      {
        // Broker subscription failures become a MessagingException, which PostAsync's general
        // catch wraps again.
        var defaultMessage = string.Format(Resources.MessagingClient_SubscribeError, evaluatedTopic);
        throw new MessagingException(defaultMessage, e);
      }

      responseTopicFilters.Add(dynamicResponsepTopicFilter);

      return dynamicResponsepTopicFilter;
    }

    /// <summary>
    /// Sends an exception as the reply to a request. Because the reply function returns an
    /// Exception, ReplyAsync picks the error topic, and High priority is used regardless of the
    /// request's priority.
    /// </summary>
    private async Task ThrowAsync<TRequest>(IRequest<TRequest> request, Exception exception)
      where TRequest : class
    {
      await ReplyAsync<TRequest, Exception>(request, MessagePriority.High, async () => await Task.Run(() => exception)).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a single-value observable over every message the inner client receives, ending with
    /// the first message that answers the given correlation id, optionally bounded by a timeout.
    /// </summary>
    [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "By design")]
    private IObservable<ApplicationMessage> GetResponseObservable(
      Guid correlationId,
      int timeoutSecs,
      string responseTopic,
      string errorTopic)
    {
      // ObserveOn runs the matching and the result on a new thread instead of the inner client's
      // receive thread. A message matches when it carries this correlation id on the response or
      // error topic, or an empty correlation id on the error topic, so uncorrelated errors also
      // end the wait.
      var observable = innerClient.Receiver
        .ObserveOn(NewThreadScheduler.Default)
        .FirstOrDefaultAsync(msg =>
          (msg.GetHeader(serializer).CorrelationId == correlationId && (msg.Topic == responseTopic || msg.Topic == errorTopic)) ||
          (msg.GetHeader(serializer).CorrelationId == Guid.Empty && msg.Topic == errorTopic)
      );

      // -1 waits indefinitely, so only a match, completion of the stream or cancellation ends the
      // wait.
      if (timeoutSecs == -1)
      {
        return observable;
      }

      // Positive values are seconds; zero and negatives other than -1 fall back to
      // DefaultWaitingTimeoutSecs. For example, 5 waits 5 s, while 0 or -3 wait the configured
      // default.
      var timeout = timeoutSecs > 0 ? TimeSpan.FromSeconds(timeoutSecs) : TimeSpan.FromSeconds(configuration.DefaultWaitingTimeoutSecs);
      return observable.Timeout(timeout);
    }

    /// <summary>
    /// Publishes a status message about a request only when ReportMessageStatus is on.
    /// </summary>
    private void UpdateStatus<T>(T message, MessageStatus status, int totalMs = 0)
      where T : class
    {
      if (!configuration.ReportMessageStatus)
      {
        return;
      }

      // Goes through the blocking, type-based Send, so a failure surfaces as MessagingException in
      // the caller's flow. The message records the request, this client's Id, the status and
      // elapsed milliseconds; the ms value is zero except for Responded.
      this.Send(MessageStatusMessage.Create(message, topicGenerator, Id, status, totalMs), false);
    }

    /// <summary>
    /// Uses MQTT's single-level wildcard between the client Id and the topic. For example, Id "a1"
    /// and topic "t/x" give "a1/+/t/x", which matches any one topic level in that position.
    /// </summary>
    private string GetResponseTopicFilter(string topic)
    {
      return $"{Id}/+/{topic}";
    }

    /// <summary>
    /// Response and error topics are addressed to this client's Id. ReplyAsync calls the same
    /// generator methods with the requester's SenderId.
    /// </summary>
    private string GetResponseTopic(string topic)
    {
      return topicGenerator.GetResponseTopic(topic, Id);
    }

    private string GetErrorTopic(string topic)
    {
      return topicGenerator.GetErrorTopic(topic, Id);
    }

    /// <summary>
    /// The priority declared for the message type through GetPublishPriority, used by the type-only
    /// Send and PostAsync overloads.
    /// </summary>
    private MessagePriority GetContractPriority<T>()
    {
      return typeof(T).GetPublishPriority();
    }
  }
}
