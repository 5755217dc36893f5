/*
 * Registers handlers on the client's receivers and keeps the resulting subscriptions until
 * disposal. Handlers arrive one at a time or from a scan of an assembly's types. In both paths
 * reflection finds the closed generic type in the handler's class chain and counts its type
 * arguments to pick the matching generic RegisterHandlerAsync overload: one argument means a
 * message handler, two mean a request handler that returns a result. Each handled message or
 * request runs inside a MessageStatusSender scope, which can send Handling and Handled status
 * messages around the handler. Handler errors are traced rather than propagated, and after Dispose
 * any further registration throws ObjectDisposedException.
 */
namespace Xamarin.Messaging.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles the registration of message and request handlers.
    /// </summary>
    public class MessageHandlerManager : IDisposable
    {
        private static readonly ITracer tracer = Tracer.Get<MessageHandlerManager>();

        /// <summary>
        /// Holds the subscriptions from every registration so that Dispose can end them all
        /// together.
        /// </summary>
        private readonly IList<IDisposable> handlerSubscriptions = new List<IDisposable>();
        /// <summary>
        /// Holds each registered handler once, even a message handler that owns two subscriptions;
        /// RequestHandlers exposes it.
        /// </summary>
        private readonly List<IRequestHandler> requestHandlers = new List<IRequestHandler>();

        private readonly IMessagingClient client;
        private readonly ITopicGenerator topicGenerator;

        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageHandlerManager"/> class.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="topicGenerator">The topic generator.</param>
        public MessageHandlerManager(IMessagingClient client, ITopicGenerator topicGenerator)
        {
            this.client = client;
            this.topicGenerator = topicGenerator;
            // Status notifications stay off until a caller enables them. The value is read again
            // for every handled message, so it can be changed at any time.
            this.NotifyHandlerExecutionStatus = false;
        }

        /// <summary>
        /// Gets the client.
        /// <para>
        /// The client used to perform the handler operations.
        /// </para>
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
        /// Gets or sets a value indicating whether a message should be sent to each client notifying this
        /// client is starting to handle a message.
        /// </summary>
        public bool NotifyHandlerExecutionStatus { get; set; }

        /// <summary>
        /// Gets the registered request handler.
        /// </summary>
        /// <value>The request handler.</value>
        public IEnumerable<IRequestHandler> RequestHandlers
        {
            get
            {
                // AsReadOnly wraps the live list, so callers see later registrations but cannot
                // add or remove handlers.
                return this.requestHandlers.AsReadOnly();
            }
        }

        /// <summary>
        /// Registers the request handlers from the given assembly.
        /// </summary>
        /// <param name="assembly">The assembly to search request handlers.</param>
        public async Task RegisterHandlersAsync(Assembly assembly)
        {
            // Any type assignable to IRequestHandler is a candidate, including interfaces and
            // abstract types. Abstract types and those with no closed generic type in their class
            // chain are skipped below.
            var types = assembly.GetTypes().Where(type => typeof(IRequestHandler).IsAssignableFrom(type));
            foreach (var type in types)
            {
                // Only base classes are walked, not interfaces. For a class whose base is closed
                // as X<Ping, Pong>, the arguments are [Ping, Pong] and they become TMessage and
                // TResult.
                var handlerType = this.GetGenericType(type);
                if (handlerType == null || type.IsAbstract)
                {
                    continue;
                }

                var genericArguments = handlerType.GetGenericArguments();
                // The overloads are told apart only by the name of their first parameter, so
                // renaming either parameter breaks this lookup. The non-generic overload's
                // parameter is named handler and is never chosen here. One type argument selects
                // the message overload; any other count selects the request overload.
                var parameterName = genericArguments.Length == 1 ? "messageHandler" : "requestHandler";
                var method = this.GetType()
                    .GetMethods()
                    .First(x => x.Name == "RegisterHandlerAsync" && x.GetParameters().First().Name == parameterName);

                // MakeGenericMethod throws if the argument count or the class constraints do not
                // fit, for example three arguments against the two-parameter overload.
                var genericMethod = method.MakeGenericMethod(genericArguments);
                // CreateHandler builds the instance, passing this manager's client when the
                // handler accepts one.
                var instance = this.CreateHandler(type);
                // Awaiting inside the loop registers handlers one after another. If one fails, the
                // scan stops and the handlers already registered stay registered.
                await ((Task)genericMethod.Invoke(this, new object[] { instance })).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Registers the given handler.
        /// </summary>
        /// <param name="handler">The handler to register.</param>
        public async Task RegisterHandlerAsync(IRequestHandler handler)
        {
            var handlerType = handler.GetType();
            // Uses the same resolution as the assembly scan, but works on an existing instance
            // instead of creating one.
            var genericType = this.GetGenericType(handlerType);
            if (genericType == null)
            {
                // A handler with no closed generic type in its class chain is ignored without an
                // error and is not added to RequestHandlers.
                return;
            }

            var genericArguments = genericType.GetGenericArguments();
            var parameterName = genericArguments.Length == 1 ? "messageHandler" : "requestHandler";
            var method =
                this.GetType()
                    .GetMethods().First(
                        x => x.Name == "RegisterHandlerAsync" && x.GetParameters().First().Name == parameterName);

            var genericMethod = method.MakeGenericMethod(genericArguments);
            await ((Task)genericMethod.Invoke(this, new object[] { handler })).ConfigureAwait(false);
        }

        /// <summary>
        /// Registers the resource handler.
        /// </summary>
        /// <typeparam name="TMessage">The type of the message.</typeparam>
        /// <param name="requestHandler">The request handler implementation.</param>
        public async Task RegisterHandlerAsync<TMessage, TResult>(IRequestHandler<TMessage, TResult> requestHandler)
            where TMessage : class
            where TResult : class
        {
            // Registration fails fast after Dispose instead of adding subscriptions that nothing
            // would release.
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            tracer.Verbose(
                Properties.Resources.MessageHandlerManager_RegisteringRequestHandler,
                requestHandler.GetType().FullName);

            // Each request of TMessage is answered through ReplyAsync with the handler's result.
            var topicReceiver = await this.client.Receiver.GetRequestReceiverAsync<TMessage>().ConfigureAwait(false);
            // The async lambda is not awaited by Subscribe, so the next request can be delivered
            // before the previous handler finishes. The second delegate traces errors that the
            // stream itself reports.
            var subscription = topicReceiver.Stream.Subscribe(
            async request =>
            {
                try
                {
                    // The handler runs inside the delegate passed to ReplyAsync, so the status
                    // scope covers only the handler call that produces the reply.
                    await this.client.ReplyAsync<TMessage, TResult>(
                        request,
                        async () =>
                        {
                            // Create sends Handling before the handler starts. Leaving the using
                            // block sends Handled, even when the handler throws.
                            using (MessageStatusSender<TMessage>.Create(this, request.Content))
                            {
                                return await requestHandler.HandleAsync(request.Content).ConfigureAwait(false);
                            }
                        }).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Errors from the reply or the handler are traced with the message type and
                    // are not rethrown, so they never reach the subscription.
                    tracer.Error(
                        exception,
                        Properties.Resources.MessageHandlerManager_RequestHandlerError,
                        typeof(TMessage));
                }
            },
            ex => tracer.Error(
                ex,
                Properties.Resources.MessageHandlerManager_RequestHandlerError,
                typeof(TMessage)));
            // The subscription is stored only after Subscribe has returned, so Dispose releases
            // only live subscriptions.
            this.handlerSubscriptions.Add(subscription);

            this.requestHandlers.Add(requestHandler);
        }

        /// <summary>
        /// Registers the message handler.
        /// </summary>
        /// <typeparam name="TMessage">The type of the message.</typeparam>
        /// <param name="messageHandler">The message handler.</param>
        public async Task RegisterHandlerAsync<TMessage>(IRequestHandler<TMessage> messageHandler)
            where TMessage : class
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            tracer.Verbose(
                Properties.Resources.MessageHandlerManager_RegisteringMessageHandler,
                messageHandler.GetType().FullName);

            // A message handler gets two subscriptions: this one receives plain messages, and the
            // one below receives requests of the same type.
            var messageTopicReceiver = await this.client.Receiver.GetMessageReceiverAsync<TMessage>().ConfigureAwait(false);
            IDisposable messageSubscription = messageTopicReceiver.Stream.Subscribe(
            async message =>
            {
                try
                {
                    using (MessageStatusSender<TMessage>.Create(this, message))
                    {
                        await messageHandler.HandleAsync(message).ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    tracer.Error(
                        exception,
                        Properties.Resources.MessageHandlerManager_MessageHandlerError,
                        typeof(TMessage));
                }
            },
            ex => tracer.Error(
                ex,
                Properties.Resources.MessageHandlerManager_MessageHandlerError,
                typeof(TMessage)));

            // Requests of TMessage are answered through the overload of ReplyAsync that takes no
            // result, because the handler returns none.
            var requestTopicReceiver = await client.Receiver.GetRequestReceiverAsync<TMessage>().ConfigureAwait(false);
            IDisposable requestSubscription = requestTopicReceiver.Stream.Subscribe(
                async request =>
                {
                    try
                    {
                        await this.client.ReplyAsync<TMessage>(
                            request,
                            async () =>
                            {
                                using (MessageStatusSender<TMessage>.Create(this, request.Content))
                                {
                                    await messageHandler.HandleAsync(request.Content).ConfigureAwait(false);
                                }
                            }).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        tracer.Error(
                            exception,
                            Properties.Resources.MessageHandlerManager_RequestHandlerError,
                            typeof(TMessage));
                    }
                },
                ex => tracer.Error(
                    ex,
                    Properties.Resources.MessageHandlerManager_RequestHandlerError,
                    typeof(TMessage)));

            // Both subscriptions are stored so that Dispose ends message delivery and request
            // delivery together.
            this.handlerSubscriptions.Add(messageSubscription);
            this.handlerSubscriptions.Add(requestSubscription);

            this.requestHandlers.Add(messageHandler);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        /// resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once disposal has completed.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Iterates over a copy, then clears both lists, so RequestHandlers is empty
                // afterwards.
                foreach (var handlerSubscription in this.handlerSubscriptions.ToList())
                {
                    handlerSubscription.Dispose();
                }

                this.handlerSubscriptions.Clear();
                this.requestHandlers.Clear();

                // The flag is set only on the disposing path; Dispose(false) leaves all state
                // unchanged.
                this.disposed = true;
            }
        }

        private object CreateHandler(Type type)
        {
            // Looks for a public constructor that takes exactly one IMessagingClient; if found,
            // this manager's client is passed in.
            var constructor = type.GetConstructor(new[] { typeof(IMessagingClient) });
            if (constructor != null)
            {
                return Activator.CreateInstance(type, this.client);
            }

            // Otherwise the type needs a public parameterless constructor, or
            // Activator.CreateInstance throws MissingMethodException.
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Recursively walks the class chain and returns the first constructed generic type. For
        /// Handler : Base&lt;Ping&gt; it returns Base&lt;Ping&gt;. If it reaches System.Object,
        /// whose BaseType is null, it returns null.
        /// </summary>
        private Type GetGenericType(Type type)
        {
            // A constructed type such as Handler<Ping> is returned as itself; open definitions are
            // passed over and the walk continues upward.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return type;
            }

            if (type.BaseType == null)
            {
                return null;
            }

            return this.GetGenericType(type.BaseType);
        }

        /// <summary>
        /// Handles message status notifications.
        /// </summary>
        /// <typeparam name="TMessage">The message type.</typeparam>
        private class MessageStatusSender<TMessage> : IDisposable
        {
            /// <summary>
            /// One instance exists per handled message and lives for that message's using block.
            /// </summary>
            private MessageHandlerManager manager;
            private TMessage message;
            /// <summary>
            /// Set only when a Handling status was actually sent; Handled uses it to compute the
            /// elapsed time.
            /// </summary>
            private DateTime startHandlingDateTime;

            private MessageStatusSender(MessageHandlerManager manager, TMessage message)
            {
                this.manager = manager;
                this.message = message;
            }

            /// <summary>
            /// Creates the <see cref="MessageStatusSender{TMessage}"/> instance. 
            /// It sends the first (handling) message status notification.
            /// </summary>
            /// <param name="manager">The response / message handler manager.</param>
            /// <param name="message">The handled message.</param>
            /// <returns>The <see cref="MessageStatusSender{TMessage}"/> instance.</returns>
            public static MessageStatusSender<TMessage> Create(MessageHandlerManager manager, TMessage message)
            {
                var sender = new MessageStatusSender<TMessage>(manager, message);
                // Handling is sent here, and the constructor is private, so every instance has
                // already attempted the first notification.
                sender.SendHandlingStatus();

                return sender;
            }

            /// <summary>
            /// Sends the status message using the <see cref="MessageHandlerManager.Client"/>.
            /// </summary>
            private void SendHandlingStatus()
            {
                // All three conditions are checked on each send. If notifications are off, there
                // is no client or the client is disconnected, nothing is sent and no error is
                // raised.
                if (this.manager.NotifyHandlerExecutionStatus &&
                    this.manager.Client != null &&
                    this.manager.Client.IsConnected)
                {
                    // The Handling status always reports a duration of 0. Retain is false, so the
                    // broker does not keep the status for later subscribers.
                    this.manager.Client.Send(
                        MessageStatusMessage.Create(
                            this.message,
                            this.manager.topicGenerator,
                            this.manager.Client.Id,
                            Contracts.Messages.MessageStatus.Handling,
                            0),
                        retain: false);
                    // The start time is taken after Send returns, so the reported duration does
                    // not include the Handling send itself.
                    this.startHandlingDateTime = DateTime.UtcNow;
                }
            }

            /// <summary>
            /// Sends the status message using the <see cref="MessageHandlerManager.Client"/>.
            /// </summary>
            private void SendHandledStatus()
            {
                if (this.startHandlingDateTime != default(DateTime) &&
                    this.manager.NotifyHandlerExecutionStatus &&
                    this.manager.Client != null &&
                    this.manager.Client.IsConnected)
                {
                    // The duration is elapsed milliseconds truncated to int: a start at
                    // 10:00:00.000 and an end at 10:00:01.250 give 1250.
                    this.manager.Client.Send(
                        MessageStatusMessage.Create<TMessage>(
                            this.message,
                            this.manager.topicGenerator,
                            this.manager.Client.Id,
                            Contracts.Messages.MessageStatus.Handled,
                            (int)(DateTime.UtcNow - this.startHandlingDateTime).TotalMilliseconds),
                        retain: false);
                }
            }

            /// <summary>
            /// Disposes this instance, sending a <see cref="Contracts.Messages.MessageStatus.Handled"/>
            /// status message using the <see cref="MessageHandlerManager.Client"/>.
            /// </summary>
            /// <remarks>
            /// Requires this instance to be constructed with <see cref="Create"/>, which first
            /// send a <see cref="Contracts.Messages.MessageStatus.Handling"/> message.
            /// </remarks>
            public void Dispose()
            {
                // Each call sends a Handled status, because Dispose keeps no state to prevent a
                // repeat.
                this.SendHandledStatus();
            }
        }
    }
}
