namespace Xamarin.Messaging.Client
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    /// <summary>
    ///     Contract base to handler requests of type <see cref="TMessage"/> with no result.
    /// </summary>
    /// <typeparam name="TMessage">The handled message type.</typeparam>
    public abstract class RequestHandler<TMessage> : IRequestHandler<TMessage>
    {
        /// <summary>
        /// The tracer
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

        /// <summary>
        ///     Occurs after a message is handled.
        /// </summary>
        [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules",
            "SA1623:PropertySummaryDocumentationMustMatchAccessors",
            Justification = "Reviewed. Suppression is OK here.")]
        public event EventHandler<TMessage> Handled = (sender, e) =>
        {
            // do nothing
        };

        /// <summary>
        /// Gets the type of the message the handler will process as a request.
        /// </summary>
        public Type MessageType
        {
            get
            {
                return typeof(TMessage);
            }
        }

        /// <summary>
        /// Gets the type of the message result the handler will return as a response.
        /// </summary>
        public Type ResultType
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        ///     Executes the request handling with no result.
        /// </summary>
        /// <param name="message">A message of the contracted type to be processed.</param>
        /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
        public virtual async Task HandleAsync(TMessage message)
        {
            Guard.NotNull(() => message, message);

            if (!typeof(TMessage).IsAssignableFrom(message.GetType()))
            {
                throw new ArgumentException(
                    string.Format(Properties.Resources.RequestHandler_WrongType, "TMessage"));
            }

            await this.ExecuteAsync(message);
            this.OnHandled(message);
        }

        /// <summary>
        ///     Raises the <see cref="Handled"/> event.
        /// </summary>
        /// <param name="message">A message of the contracted type that was processed.</param>
        protected virtual void OnHandled(TMessage message)
        {
            this.Handled(this, message);
        }

        /// <summary>
        ///     Execute the request handling with no result.
        /// </summary>
        /// <param name="message">A message of the contracted type to be processed.</param>
        /// <returns>A <see cref="Task"/> object representing the asynchronous operation.</returns>
        protected abstract Task ExecuteAsync(TMessage message);
    }

    /// <summary>
    ///     Contract base to handler requests of type <see cref="TMessage"/> with non-void results.
    /// </summary>
    /// <typeparam name="TMessage">The handled message type.</typeparam>
    /// <typeparam name="TResult">Type returned by the action handler.</typeparam>
    public abstract class RequestHandler<TMessage, TResult> : IRequestHandler<TMessage, TResult>
    {
        /// <summary>
        /// The tracer object to use.
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

        /// <summary>
        ///     Occurs after a message is handled.
        /// </summary>
        [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules",
            "SA1623:PropertySummaryDocumentationMustMatchAccessors",
            Justification = "Reviewed. Suppression is OK here.")]
        public event EventHandler<Tuple<TMessage, TResult>> Handled = (sender, e) =>
        {
            // do nothing
        };

        /// <summary>
        /// Gets the type of the message the handler will process as a request.
        /// </summary>
        public Type MessageType
        {
            get
            {
                return typeof(TMessage);
            }
        }

        /// <summary>
        /// Gets the type of the message result the handler will return as a response.
        /// </summary>
        public Type ResultType
        {
            get
            {
                return typeof(TResult);
            }
        }

        /// <summary>
        ///     Executes the request handling with non-void results.
        /// </summary>
        /// <param name="message">A message of the contracted type to be processed.</param>
        /// <returns>A <see cref="Task{TResult}"/> object representing the asynchronous operation.</returns>
        public async Task<TResult> HandleAsync(TMessage message)
        {
            Guard.NotNull(() => message, message);

            if (!typeof(TMessage).IsAssignableFrom(message.GetType()))
            {
                throw new ArgumentException(
                    string.Format(Properties.Resources.RequestHandler_WrongType, "TMessage"));
            }

            var result = await this.ExecuteAsync(message);
            this.OnHandled(new Tuple<TMessage, TResult>(message, result));
            return result;
        }

        /// <summary>
        ///     Raises the <see cref="Handled"/> event.
        /// </summary>
        /// <param name="data">The message to be processed and the result of the handling.</param>
        protected virtual void OnHandled(Tuple<TMessage, TResult> data)
        {
            this.Handled(this, data);
        }

        /// <summary>
        ///     Executes the request handling with non-void results.
        /// </summary>
        /// <param name="message">A message of the contracted type to be processed.</param>
        /// <returns>A <see cref="Task{TResult}"/> object representing the asynchronous operation.</returns>
        protected abstract Task<TResult> ExecuteAsync(TMessage message);
    }
}
