/*
 * Registers handler objects against a messaging client, subscribes each one to the receive streams
 * for its message type, and runs it whenever a matching message or request arrives. Handlers can
 * be passed in directly or found by scanning an assembly. In both cases reflection reads the type
 * arguments of the handler's closed generic base type and picks the generic RegisterHandlerAsync
 * overload by the name of its first parameter. Each registration adds its stream subscriptions to
 * handlerSubscriptions and the handler to requestHandlers; Dispose tears both down, and any
 * registration after that throws. Around every handler run, the nested MessageStatusSender can
 * publish a Handling status, then a Handled status with the elapsed milliseconds, while
 * NotifyHandlerExecutionStatus is on and the client is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Manages the message handlers and automatically subscribes and routes
    ///     publishers messages to the handlers.
    /// </summary>
    public class MessageHandlerManager : IDisposable
    {
        private static readonly ITracer tracer = Tracer.Get<MessageHandlerManager>();
        /// <summary>
        /// Stream subscriptions created by registration: a one-argument handler adds two (message
        /// stream and request stream), a two-argument handler adds one. They are disposed and
        /// cleared together in Dispose.
        /// </summary>
        private readonly IList<IDisposable> handlerSubscriptions;
        /// <summary>
        /// Every successfully registered handler, in registration order; exposed through
        /// RequestHandlers and cleared on dispose.
        /// </summary>
        private readonly List<IRequestHandler> requestHandlers;
        private readonly IMessagingClient client;
        /// <summary>
        /// Passed to MessageStatusMessage.Create when status messages are built; the manager uses
        /// it for nothing else.
        /// </summary>
        private readonly ITopicGenerator topicGenerator;
        private bool disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessageHandlerManager"/> class.
        /// </summary>
        /// <param name="client">The messaging client.</param>
        public MessageHandlerManager(IMessagingClient client, ITopicGenerator topicGenerator)
        {
            handlerSubscriptions = new List<IDisposable>();
            requestHandlers = new List<IRequestHandler>();
            this.client = client;
            this.topicGenerator = topicGenerator;
            NotifyHandlerExecutionStatus = false;
        }

        /// <summary>
        ///     Gets the messaging client.
        /// </summary>
        /// <value>The messaging client.</value>
        public IMessagingClient Client
        {
            get
            {
                return client;
            }
        }

        /// <summary>
        /// When true, each handler run is bracketed by Handling and Handled status messages sent
        /// through Client. The flag is read both at the start and at the end of a run, so switching
        /// it during a run can send only one of the two.
        /// </summary>
        public bool NotifyHandlerExecutionStatus { get; set; }

        public IEnumerable<IRequestHandler> RequestHandlers
        {
            get
            {
                // AsReadOnly wraps the live list, so callers see later registrations but cannot
                // add or remove entries.
                return requestHandlers.AsReadOnly();
            }
        }

        /// <summary>
        ///     Registers all the message handlers from the specified assembly.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        public async Task<bool> RegisterHandlersAsync(Assembly assembly)
        {
            // Find all the handler types in the assembly
            bool result = true;
            // Any concrete type assignable to the non-generic IRequestHandler is taken, whatever its
            // generic shape; each one is then instantiated and routed below.
            IEnumerable<Type> handlerTypes = assembly.GetTypes().Where(type => !type.IsAbstract && typeof(IRequestHandler).IsAssignableFrom(type));
            foreach (Type type in handlerTypes)
            {
                // Find the message and result type arguments by inspecting the generic base type
                Type genericType = GetGenericType(type);
                // A single type without a closed generic base stops the scan at once and returns
                // false. Handlers already registered earlier in the loop stay registered.
                if (genericType == null)
                {
                    // Bail out if no generic base type can be found
                    return false;
                }

                Type[] typeArguments = genericType.GetGenericArguments();
                // Arity picks the overload. A RequestHandler<Foo> base gives one argument, which
                // selects the method whose first parameter is named messageHandler,
                // RegisterHandlerAsync<TMessage>. RequestHandler<Foo, Bar> gives two arguments and
                // selects requestHandler, RegisterHandlerAsync<TMessage, TResult>. The non-generic
                // overload names its parameter handler, so it is never matched.
                string parameterName = typeArguments.Length == 1 ? "messageHandler" : "requestHandler";

                // Determine the correct RegisterHandlerAsync implementation to use
                MethodInfo registerMethod = GetType().GetMethods().First(x => x.Name == "RegisterHandlerAsync" && x.GetParameters().First().Name == parameterName)
                                                         .MakeGenericMethod(typeArguments);

                object handler = CreateHandler(type);
                // Invoke returns the generic overload's Task<bool> as object, so it is cast back
                // before it is awaited.
                result = await ((Task<bool>)registerMethod.Invoke(this, new[] { handler })).ConfigureAwait(false) && result;
            }

            return result;
        }

        /// <summary>
        ///     Registers a message handler to handle messages for the specified contract().
        /// </summary>
        /// <param name="handler">The handler.</param>
        public async Task<bool> RegisterHandlerAsync(IRequestHandler handler)
        {
            Type handlerType = handler.GetType();
            // Uses the same overload selection as RegisterHandlersAsync, but on the runtime type
            // of an existing instance. Returns false without subscribing when no closed generic
            // type is found.
            Type genericType = GetGenericType(handlerType);
            if (genericType == null)
            {
                return false; 
            }
            
            Type[] typeArguments = genericType.GetGenericArguments();
            string parameterName = typeArguments.Length == 1 ? "messageHandler" : "requestHandler";

            // Determine the correct RegisterHandlerAsync implementation to use
            MethodInfo registerMethod = GetType().GetMethods().First(x => x.Name == "RegisterHandlerAsync" && x.GetParameters().First().Name == parameterName)
                                                     .MakeGenericMethod(typeArguments);

            bool result = await ((Task<bool>)registerMethod.Invoke(this, new[] { handler })).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Subscribes the handler to the request stream for TMessage and answers each request with
        /// the handler's result through client.ReplyAsync. Returns false, after tracing, if getting
        /// the receiver or subscribing throws.
        /// </summary>
        public async Task<bool> RegisterHandlerAsync<TMessage, TResult>(IRequestHandler<TMessage, TResult> requestHandler)
	        where TMessage : class
	        where TResult : class
        {
            // This check sits before the try, so a disposed manager throws instead of returning
            // false.
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            tracer.Verbose(Resources.MessageHandlerManager_RegisteringRequestHandler, requestHandler.GetType().FullName);

            try
            {
                ITopicReceiver<IRequest<TMessage>> receiver = await client.Receiver.GetRequestReceiverAsync<TMessage>().ConfigureAwait(false);
                // The async lambda is passed as the OnNext action, so Subscribe does not await it.
                // Each request's reply runs on its own, and its failures are caught and traced
                // inside the lambda.
                IDisposable subscription = receiver.Stream.Subscribe(
                    async request =>
                    {
                        try
                        {
                            await client.ReplyAsync<TMessage, TResult>(
                                request,
                                async () =>
                                {
	                                // The status sender is created before the handler runs and
	                                // disposed once it finishes, including when it throws. The
	                                // reported elapsed time therefore covers HandleAsync only.
	                                using (MessageStatusSender<TMessage>.Create(this, request.Content))
	                                {
		                                TResult result = await requestHandler.HandleAsync(request.Content)
		                                                                      .ConfigureAwait(false);
	                                    return result;
	                                }
                                })
                                              .ConfigureAwait(false);
                        }
                        catch(Exception ex)
                        {
                            // Failures from the handler or from the reply are traced with the
                            // message type and not rethrown.
                            tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                        }
                    },
                    ex => tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage)));

                // The bookkeeping happens only after a successful subscribe, so a failed
                // registration leaves no entry in either list.
                handlerSubscriptions.Add(subscription);
                requestHandlers.Add(requestHandler);

                return true;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessageHandlerManager_Register_Error, typeof(TMessage));
                return false;
            }
        }

        /// <summary>
        ///     Registers a message handler to handle messages for the specified contract().
        /// </summary>
        /// <typeparam name="TMessage">The contract().</typeparam>
        /// <param name="messageHandler">The message handler.</param>
        public async Task<bool> RegisterHandlerAsync<TMessage>(IRequestHandler<TMessage> messageHandler)
			where TMessage : class
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            // A one-argument handler listens on two streams for the same TMessage. Plain messages
            // are handled with no reply. Requests are answered by ReplyAsync<TMessage> with no
            // result once the handler completes.
            tracer.Verbose(Resources.MessageHandlerManager_RegisteringMessageHandler, messageHandler.GetType().FullName);

            IDisposable messageSubscription = null;
            try
            {
                // Create a subscription for this topic and attach to the rx stream
                ITopicReceiver<TMessage> receiver = await client.Receiver.GetMessageReceiverAsync<TMessage>()
                                                                                   .ConfigureAwait(false);
                messageSubscription = receiver.Stream.Subscribe(
                    async message =>
                    {
                        try
                        {
                            using (MessageStatusSender<TMessage>.Create(this, message))
                            {
                                await messageHandler.HandleAsync(message).ConfigureAwait(false);
                            }
                        }
                        catch(Exception ex)
                        {
                            tracer.Error(ex, Resources.MessageHandlerManager_MessageHandlerError, typeof(TMessage));
                        }
                    },
                    ex => tracer.Error(ex, Resources.MessageHandlerManager_MessageHandlerError, typeof(TMessage)));

                // This receiver uses the same generated topic and contract priority as the message
                // receiver above, so the receiver finds the topic already recorded and does not
                // subscribe on the broker a second time.
                ITopicReceiver<IRequest<TMessage>> requestReceiver =
                    await client.Receiver.GetRequestReceiverAsync<TMessage>().ConfigureAwait(false);
                IDisposable requestSubscription = requestReceiver.Stream.Subscribe(
                    async request =>
                    {
                        try
                        {
                            await client.ReplyAsync<TMessage>(
                                request,
                                async () =>
                                {
                                    using (MessageStatusSender<TMessage>.Create(this, request.Content))
                                    {
                                        await messageHandler.HandleAsync(request.Content)
                                                            .ConfigureAwait(false);
                                    }
                                }).ConfigureAwait(false);
                        }
                        catch(Exception ex)
                        {
                            tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage));
                        }
                    },
                    ex => tracer.Error(ex, Resources.MessageHandlerManager_RequestHandlerError, typeof(TMessage)));

                handlerSubscriptions.Add(messageSubscription);
                handlerSubscriptions.Add(requestSubscription);
                requestHandlers.Add(messageHandler);

                return true;
            }
            catch (Exception ex)
            {
                if (messageSubscription != null) messageSubscription.Dispose();
                tracer.Error(ex, Resources.MessageHandlerManager_Register_Error, typeof(TMessage));
                return false;
            }
        }

	    /// <summary>Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.</summary>
	    public void Dispose()
	    {
	        Dispose(true);
            GC.SuppressFinalize(this);
	    }

	    /// <summary>Releases unmanaged and - optionally - managed resources.</summary>
	    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	    protected virtual void Dispose(bool disposing)
	    {
	        // Repeated calls return here; disposed is set only on the disposing path.
	        if (disposed)
	        {
	            return;
	        }

	        // Subscriptions are disposed from a ToList copy before both lists are cleared. The
	        // handler objects themselves are not disposed.
	        if (disposing)
	        {
		        // Dispose all the subscriptions
		        foreach (IDisposable handlerSubscription in handlerSubscriptions.ToList())
		        {
			        handlerSubscription.Dispose();
		        }

		        handlerSubscriptions.Clear();
	            requestHandlers.Clear();
	            disposed = true;
	        }
	    }

        /// <summary>
        ///     Creates a messaging handler.
        /// </summary>
        /// <param name="type">The type.</param>
        private object CreateHandler(Type type)
        {
            // GetConstructor finds a public constructor taking IMessagingClient, and this
            // manager's client is passed to it. Otherwise Activator needs a public parameterless
            // constructor and throws if there is none.
            return type.GetConstructor(new[] { typeof(IMessagingClient) }) == null
                       ? Activator.CreateInstance(type) : Activator.CreateInstance(type, client);
        }

        /// <summary>
        ///     Finds the first closed generic type in the hierarchy
        ///     of the given type.
        /// </summary>
        /// <param name="type">The type.</param>
        private Type GetGenericType(Type type)
        {
            // Walks up the base chain. For class A : RequestHandler<Foo>, A is not generic, so its
            // base RequestHandler<Foo> is returned. Open generic definitions are passed over,
            // reaching a type with no base returns null, and implemented interfaces are never
            // examined.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return type;
            }

            if (type.BaseType == null)
            {
                return null;
            }

            return GetGenericType(type.BaseType);
        }

        /// <summary>
        /// Disposable scope around one handler run. Create sends Handling and records the start
        /// time; Dispose sends Handled with the elapsed milliseconds.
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
                var instance = new MessageStatusSender<TMessage>(manager, message);

                instance.SendHandlingStatus();

                return instance;
            }

            private void SendHandlingStatus()
            {
                // Returns without sending when notification is off, or when the client is missing
                // or disconnected; in that case startHandlingDateTime is left unset.
                if(!manager.NotifyHandlerExecutionStatus || manager.Client == null || !manager.Client.IsConnected) 
                {
                    return;
                }

                manager.Client.Send(MessageStatusMessage.Create(message, manager.topicGenerator, manager.Client.Id, MessageStatus.Handling, 0));

                // Recorded after the send, so the time taken by the Handling send itself is not
                // counted.
                startHandlingDateTime = DateTime.UtcNow;
            }            

            private void SendHandledStatus() 
            {
                if(startHandlingDateTime == default(DateTime) || !manager.NotifyHandlerExecutionStatus || manager.Client == null || !manager.Client.IsConnected) 
                {
                    return;
                }

                // Elapsed time is truncated to whole milliseconds by the int cast; for example,
                // 12.8 ms is reported as 12.
                manager.Client.Send(MessageStatusMessage.Create(message, manager.topicGenerator, manager.Client.Id, MessageStatus.Handled, (int)(DateTime.UtcNow.Subtract(startHandlingDateTime).TotalMilliseconds)));
            }

            public void Dispose() 
            {
                this.SendHandledStatus();
            }
        }
    }
}
