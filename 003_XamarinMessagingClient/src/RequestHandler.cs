/*
 * Base for handlers that take a message and produce no result. HandleAsync rejects a null message,
 * awaits the subclass's ExecuteAsync and then raises Handled with the same message. ResultType
 * returns null.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Base class for a request handler.
    /// </summary>
    /// <typeparam name="TMessage">The message type.</typeparam>
    public abstract class RequestHandler<TMessage> : IRequestHandler<TMessage>
    {
        private static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

        /// <summary>
        /// Occurs when the <see cref="IRequestHandler{TMessage}"/> is handled.
        /// </summary>
        public event EventHandler<TMessage> Handled = delegate
        {
        };

        /// <summary>
        /// Subclasses put the actual work here; HandleAsync calls it once per message.
        /// </summary>
        protected abstract Task ExecuteAsync(TMessage message);

        /// <summary>
        /// Gets the type of the message.
        /// </summary>
        /// <value>The type of the message.</value>
        public Type MessageType
        {
            get
            {
                return typeof(TMessage);
            }
        }

        /// <summary>
        /// Gets the request's result type.
        /// </summary>
        /// <value>Request result type.</value>
        public Type ResultType { get { return null; } }

        /// <summary>
        /// Handles the message and raises the <see cref="Handled"/> event.
        /// </summary>
        /// <param name="message">The message instance.</param>
        /// <returns>A task</returns>
        /// <exception cref="System.ArgumentException">Thrown when the contract is not of the right type.</exception>
        public virtual async Task HandleAsync(TMessage message)
        {
            Guard.NotNull(() => message, message);
            if (!typeof(TMessage).IsAssignableFrom(message.GetType()))
            {
                throw new ArgumentException(
                    string.Format(Resources.RequestHandler_WrongType, nameof(TMessage)));
            }

            // No ConfigureAwait here, so the continuation resumes on the caller's synchronization
            // context when there is one. An exception from ExecuteAsync propagates, and Handled is
            // then not raised.
            await ExecuteAsync(message);
            OnHandled(message);
        }

        /// <summary>
        /// Raises the <see cref="Handled"/> event.
        /// </summary>
        /// <param name="message">The message instance.</param>
        protected virtual void OnHandled(TMessage message)
        {
            // Raised without a null check, because the event starts out with an empty delegate
            // attached.
            this.Handled(this, message);
        }
    }
}
