/*
 * Passes each incoming message or request to the registered handler for its message type, using
 * the client's typed receive streams. Handlers are registered directly, or found by reflection in
 * an assembly. Reflection picks the one- or two-type-argument generic registration from the
 * handler's closed generic base class. Each registration keeps the Rx subscriptions it creates,
 * and Dispose releases them all; registering after that throws. Around each handler call a nested
 * helper sends Handling and Handled status messages through the client, but only when
 * NotifyHandlerExecutionStatus is on and the client is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Default message handler manager.
    /// Provides facilities to register handles for specific messages.
    /// </summary>
    public class MessageHandlerManager : IDisposable
    {
        /// <summary>
        /// Subscriptions created by the generic registrations: one per request handler and two per
        /// message handler. Dispose releases them together.
        /// </summary>
        private readonly IList<IDisposable> handlerSubscriptions;

        /// <summary>
        /// Handlers whose subscriptions were set up successfully; exposed through RequestHandlers
        /// and cleared on dispose.
        /// </summary>
        private readonly List<IRequestHandler> requestHandlers;

        private static readonly ITracer tracer = Tracer.Get<MessageHandlerManager>();

        /// <summary>
        /// Supplies the receivers that registrations subscribe to and the reply path, and is the
        /// target of status messages. It is also passed to handler constructors that accept one.
        /// </summary>
        private readonly IMessagingClient client;
        /// <summary>
        /// Read only by MessageStatusSender when it builds status messages.
        /// </summary>
        private readonly ITopicGenerator topicGenerator;

        /// <summary>
        /// Set only by Dispose(true); checked at the start of both generic registrations.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Default constructor which accepts a client instance to operate on.
        /// </summary>
        /// <param name="client">Messaging client.</param>
        /// <param name="topicGenerator">TopicGenerator.</param>
        public MessageHandlerManager(IMessagingClient client, ITopicGenerator topicGenerator)
        {
            this.handlerSubscriptions = new List<IDisposable>();
            this.requestHandlers = new List<IRequestHandler>();

            this.client = client;
            this.topicGenerator = topicGenerator;
            // Status notifications stay off until a caller turns them on.
            this.NotifyHandlerExecutionStatus = false;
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
        /// Gets or sets a value indicating whether a message or request handler execution
        /// status should be notified to the remote sender.
        /// </summary>
        /// <value><c>true</c> if the message or request handler execution status has to be notified, otherwise <c>false</c>.</value>
        public bool NotifyHandlerExecutionStatus { get; set; }

        /// <summary>
        /// Gets a read-only list of registered request handlers.
        /// </summary>
        /// <value>A list of request handlers.</value>
        public IEnumerable<IRequestHandler> RequestHandlers
        {
            get
            {
                // AsReadOnly wraps the live list rather than copying it, so later registrations
                // and the clear on dispose show through the returned view.
                return this.requestHandlers.AsReadOnly();
            }
        }

        /// <summary>
        /// Registers all handlers found in the given assembly.
        /// </summary>
        /// <returns><c>true</c>, if every handler was registered, <c>false</c> otherwise.</returns>
        /// <param name="assembly">Assembly.</param>
        public async Task<bool> RegisterHandlersAsync(Assembly assembly)
        {
            var result = true;
            // Selects every type in the assembly assignable to IRequestHandler, in the order
            // GetTypes returns them.
            var handlers = from type in assembly.GetTypes()
                           where typeof(IRequestHandler).IsAssignableFrom(type)
                           where !type.IsAbstract
                           select type;

            foreach (var handler in handlers)
            {
                // Resolves the closed generic base. For example, class Ping :
                // RequestHandler<PingMessage> yields RequestHandler<PingMessage>. If there is
                // none, the method returns false at once, and handlers already processed stay
                // registered.
                var handlerType = GetGenericType(handler);
                if (handlerType == null)
                {
                    return false;
                }

                var typesArray = handlerType.GetGenericArguments();
                // One type argument (the message) selects the overload whose first parameter is
                // messageHandler; two (message and result) select the requestHandler overload. The
                // non-generic overload's parameter is named handler, so it never matches.
                var parameterName = typesArray.Length == 1 ? "messageHandler" : "requestHandler";

                // Closes the chosen generic method over the base class's type arguments so it can
                // be invoked with an object-typed instance.
                var registerAsync = this.GetType()
                                        .GetMethods()
                                        .First(x => x.Name == "RegisterHandlerAsync" && x.GetParameters().First().Name == parameterName)
                                        .MakeGenericMethod(typesArray);
                // The instance is created before its registration is attempted.
                var handlerInstance = CreateHandler(handler);
                // Invoke returns the async method's Task<bool>, and awaiting it surfaces the
                // ObjectDisposedException of a disposed manager. The overall result stays true
                // only while every registration attempted reports true.
                result = await ((Task<bool>)registerAsync.Invoke(this, new[] { handlerInstance }))
                                    .ConfigureAwait(false) && result;
            }

            return result;
        }

        /// <summary>
        /// Dynamically registers a request handler  and starts the subscription process.
        /// </summary>
        /// <returns><c>true</c>, if handler was registered, <c>false</c> otherwise.</returns>
        /// <param name="handler">The request handler to register.</param>
        /// <exception cref="System.ObjectDisposedException">Calling this method after disposing it.</exception>
        public async Task<bool> RegisterHandlerAsync(IRequestHandler handler)
        {
            // Same reflection dispatch as RegisterHandlersAsync, applied to an existing instance,
            // so a caller holding only the non-generic IRequestHandler type can still reach the
            // typed overloads.
            var handlerType = handler.GetType();
            var genericType = GetGenericType(handlerType);
            if (genericType == null)
            {
                return false;
            }
            var typesArray = genericType.GetGenericArguments();
            var parameterName = typesArray.Length == 1 ? "messageHandler" : "requestHandler";

            var registerAsync = this.GetType()
                                    .GetMethods()
                                    .First(x => x.Name == "RegisterHandlerAsync" && x.GetParameters().First().Name == parameterName)
                                    .MakeGenericMethod(typesArray);
            return await ((Task<bool>)registerAsync.Invoke(this, new[] { handler })).ConfigureAwait(false);
        }

        /// <summary>
        /// Registers a request handler dynamically and starts the subscription process.
        /// </summary>
        /// <returns><c>true</c> if handler is successfully registered, false otherwise.</returns>
        /// <param name="requestHandler">The request handler instance.</param>
        /// <typeparam name="TMessage">The request message type.</typeparam>
        /// <typeparam name="TResult">Request response type.</typeparam>
        /// <exception cref="System.ObjectDisposedException">Thrown when calling this method after disposing it.</exception>
        public async Task<bool> RegisterHandlerAsync<TMessage, TResult>(IRequestHandler<TMessage, TResult> requestHandler)
            where TMessage : class
            where TResult : class
        {
            // Thrown inside an async method, so the caller sees it when the returned task is
            // awaited, not at the call itself.
            if (this.disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            tracer.Verbose(Resources.MessageHandlerManager_RegisteringRequestHandler, requestHandler.GetType().FullName);

            try
            {
                // Subscribes on the topic the receiver derives from TMessage. A subscribe failure
                // lands in the outer catch and yields false with nothing recorded.
                var receiver = await this.client.Receiver.GetRequestReceiverAsync<TMessage>().ConfigureAwait(false);
                // The async lambda becomes an async void observer: each request starts its handler
                // and returns at the first await, so requests can be handled concurrently.
                // Exceptions must be caught inside, because they never reach the error callback.
                var requestSubscription = receiver.Stream.Subscribe(
                    async request =>
                    {
                        try
                        {
                            // The handler call is wrapped in a delegate handed to ReplyAsync
                            // together with the request; the delegate returns the handler's
                            // TResult.
                            await client.ReplyAsync<TMessage, TResult>(
                                request,
                                async () =>
                                {
                                    // The using scope sends Handling before the handler starts and
                                    // Handled when the handler ends, including when it throws.
                                    using (MessageStatusSender<TMessage>.Create(this, request.Content))
                                    {
                                        return await requestHandler.HandleAsync(request.Content).ConfigureAwait(false);
                                    }
                                }).ConfigureAwait(false);
                        }
                        catch (Exception exc)
                        {
                            tracer.Error(exc, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                        }
                    },
                    (ex) =>
                    {
                        // Called when the stream itself fails; in Rx an error ends the sequence,
                        // so this subscription delivers nothing more.
                        tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                    });

                // Recorded only after the subscription exists, so a failed registration leaves no
                // entry in either list.
                this.handlerSubscriptions.Add(requestSubscription);
                this.requestHandlers.Add(requestHandler);

                return true;
            }
            catch (Exception e)
            {
                tracer.Error(e, Resources.MessageHandlerManager_Register_Error, typeof(TMessage));
                return false;
            }
        }

        /// <summary>
        /// Registers a broadcast message handler dynamically and starts the subscription process.
        /// </summary>
        /// <returns><c>true</c> if handler is successfully registered, false otherwise.</returns>
        /// <param name="messageHandler">The message handler instance.</param>
        /// <typeparam name="TMessage">The message type.</typeparam>
        /// <exception cref="System.ObjectDisposedException">Thrown when calling this method after disposing it.</exception>
        public async Task<bool> RegisterHandlerAsync<TMessage>(IRequestHandler<TMessage> messageHandler) where TMessage : class
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            tracer.Verbose(Resources.MessageHandlerManager_RegisteringMessageHandler, messageHandler.GetType().FullName);

            IDisposable messageSubscription = null;
            try
            {
                // A one-type handler listens to both plain messages and requests of TMessage, so
                // the same HandleAsync serves fire-and-forget sends and requests that expect an
                // answer.
                var messageReceiver = await this.client.Receiver.GetMessageReceiverAsync<TMessage>().ConfigureAwait(false);
                messageSubscription = messageReceiver.Stream.Subscribe(
                    async (message) =>
                        {
                            try
                            {
                                using (MessageStatusSender<TMessage>.Create(this, message))
                                {
                                    await messageHandler.HandleAsync(message).ConfigureAwait(false);
                                }
                            }
                            catch (Exception exc)
                            {
                                tracer.Error(exc, Resources.MessageHandlerManager_MessageHandlerError, typeof(TMessage));
                            }
                        },
                    (ex) =>
                    {
                        tracer.Error(ex, Resources.MessageHandlerManager_MessageHandlerError, typeof(TMessage));
                    });

                var requestReceiver = await this.client.Receiver.GetRequestReceiverAsync<TMessage>().ConfigureAwait(false);
                var requestSubscription = requestReceiver.Stream.Subscribe(
                    async request =>
                    {
                        try
                        {
                            // The result-less ReplyAsync overload is used here, because
                            // HandleAsync returns no value.
                            await client.ReplyAsync<TMessage>(
                                request,
                                async () =>
                                {
                                    using (MessageStatusSender<TMessage>.Create(this, request.Content))
                                    {
                                        await messageHandler.HandleAsync(request.Content).ConfigureAwait(false);
                                    }
                                }).ConfigureAwait(false);
                        }
                        catch (Exception exc)
                        {
                            tracer.Error(exc, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                        }
                    },
                    (ex) =>
                    {
                        tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                    });
                    
                // Both subscriptions and the single handler entry are recorded only after both
                // subscribes have succeeded.
                this.handlerSubscriptions.Add(messageSubscription);
                this.handlerSubscriptions.Add(requestSubscription);
                this.requestHandlers.Add(messageHandler);

                return true;
            }
            catch (Exception e)
            {
                if (messageSubscription != null)
                {
                    messageSubscription.Dispose();
                }

                tracer.Error(e, Resources.MessageHandlerManager_Register_Error, typeof(TMessage));
                return false;
            }
        }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the registered handler subscriptions.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // unsubscribe any registered handlers subscriptions
                foreach (var subscription in this.handlerSubscriptions.ToList())
                {
                    subscription.Dispose();
                }

                this.handlerSubscriptions.Clear();
                this.requestHandlers.Clear();

                // Set only on the disposing path; Dispose(false) leaves the manager usable.
                this.disposed = true;
            }
        }

        private object CreateHandler(Type type)
        {
            // Handlers with a constructor taking IMessagingClient get this manager's client.
            // Others need a public parameterless constructor, or Activator.CreateInstance throws
            // MissingMethodException, which RegisterHandlersAsync does not catch.
            if (type.GetConstructor(new[] { typeof(IMessagingClient) }) != null)
            {
                return Activator.CreateInstance(type, client);
            }
            
            return Activator.CreateInstance(type);
        }

        private Type GetGenericType(Type type)
        {
            // Open definitions such as RequestHandler<> are skipped. The walk follows base classes
            // only, not implemented interfaces, and returns null once it passes object.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return type;
            }
            return type.BaseType == null ? null : GetGenericType(type.BaseType);
        }

        /// <summary>
        /// Disposable scope around one handler call: Create sends Handling and starts the clock,
        /// and Dispose sends Handled with the elapsed time.
        /// </summary>
        private class MessageStatusSender<TMessage> : IDisposable
        {
            private MessageHandlerManager manager;
            private TMessage message;
            private DateTime startHandlingDateTime;

            private MessageStatusSender(MessageHandlerManager manager, TMessage message)
            {
                this.manager = manager;
                this.message = message;
            }

            public static MessageStatusSender<TMessage> Create(MessageHandlerManager manager, TMessage message)
            {
                var statusSender = new MessageStatusSender<TMessage>(manager, message);
                // Handling is sent before the instance is returned, so it goes out before the
                // handler's first line runs.
                statusSender.SendHandlingStatus();
                return statusSender;
            }

            private void SendHandlingStatus()
            {
                // The setting and the connection are checked again on each send, so Handling and
                // Handled are decided independently.
                if (this.manager.NotifyHandlerExecutionStatus
                    && this.manager.Client != null
                    && this.manager.Client.IsConnected)
                {
#pragma warning disable 4014
                    this.manager.Client.Send(
                        MessageStatusMessage.Create(
                            this.message,
                            this.manager.topicGenerator,
                            this.manager.Client.Id,
                            MessageStatus.Handling,
                            0));
#pragma warning restore 4014
                    // The start time is recorded only when Handling was actually sent.
                    this.startHandlingDateTime = DateTime.UtcNow;
                }
            }

            private void SendHandledStatus()
            {
                if (this.manager.NotifyHandlerExecutionStatus
                    && this.manager.Client != null
                    && this.manager.Client.IsConnected)
                {
#pragma warning disable 4014
                    // Reports the milliseconds elapsed since Handling; for example, a start 1.25 s
                    // before dispose gives 1250. Handling itself carries 0 in the same argument.
                    this.manager.Client.Send(
                        MessageStatusMessage.Create(
                            this.message,
                            this.manager.topicGenerator,
                            this.manager.Client.Id,
                            MessageStatus.Handled,
                            (int)DateTime.UtcNow.Subtract(this.startHandlingDateTime).TotalMilliseconds));
#pragma warning restore 4014
                }
            }

            public void Dispose()
            {
                this.SendHandledStatus();
            }
        }
    }
}
