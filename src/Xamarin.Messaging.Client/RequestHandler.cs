/*
 * Base classes for handlers: one for messages that need no reply and one for requests that return
 * a result. In each, HandleAsync rejects a null message, checks its runtime type and runs the
 * subclass's ExecuteAsync, then raises Handled through the overridable OnHandled. The request
 * variant also returns ExecuteAsync's result. MessageHandlerManager tells the two apart by how
 * many generic arguments the closed base type has. It routes one-argument handlers to both message
 * and request streams, and two-argument handlers to request replies.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Base class for handling messages sent without an expected response
    /// </summary>
    /// <typeparam name="TMessage">The type of the message to handle.</typeparam>
    public abstract class RequestHandler<TMessage> : IRequestHandler<TMessage>
    {
        private static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

        #region IRequestHandler implementation

        #region IRequestHandler<TMessage> implementation

        /// <summary>
        ///     Gets the type of the message.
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
        ///     Gets the type of the result.
        /// </summary>
        /// <value>The type of the result.</value>
        public Type ResultType
        {
            get
            {
                // Null marks a handler with no result; the two-argument class reports
                // typeof(TResult) here.
                return null;
            }
        }

        /// <summary>
        ///     Handles the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <exception cref="ArgumentException"></exception>
        public virtual async Task HandleAsync(TMessage message)
        {
            Guard.NotNull(() => message, message);

            if(!typeof(TMessage).IsAssignableFrom(message.GetType()))
            {
                throw new ArgumentException(string.Format(Resources.RequestHandler_WrongType, "TMessage"));
            }

            // Handled is raised only after ExecuteAsync completes. If ExecuteAsync throws, the
            // exception propagates and no Handled event is raised. The await has no
            // ConfigureAwait(false), so the continuation resumes on any captured context.
            await ExecuteAsync(message);
            OnHandled(message);
        }

        /// <summary>
        ///     Called when the message has been handled
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnHandled(TMessage message)
        {
            Handled(this, message);
        }

        /// <summary>
        ///     Executes the handler logic asynchronously
        /// </summary>
        /// <param name="message">The message.</param>
        protected abstract Task ExecuteAsync(TMessage message);

        /// <summary>
        /// Starts with an empty delegate, so OnHandled can invoke it without a null check when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler<TMessage> Handled = (sender, e) =>
                                                      {
                                                      };

        #endregion

        #endregion
    }

    /// <summary>
    ///     Base class for handling requests that expects responses
    /// </summary>
    /// <typeparam name="TMessage">The type of the message.</typeparam>
    /// <typeparam name="TResult">The type of the result.</typeparam>
    public abstract class RequestHandler<TMessage, TResult> : IRequestHandler<TMessage, TResult>
    {
        private static readonly ITracer tracer = Tracer.Get<IRequestHandler>();

        #region IRequestHandler<TMessage,TResult> implementation

        #region IRequestHandler implementation

        /// <summary>
        ///     Gets the type of the message.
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
        ///     Gets the type of the result.
        /// </summary>
        /// <value>The type of the result.</value>
        public Type ResultType
        {
            get
            {
                return typeof(TResult);
            }
        }

        /// <summary>
        ///     Handles the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <exception cref="ArgumentException"></exception>
        public async Task<TResult> HandleAsync(TMessage message)
        {
            // Unlike the one-argument HandleAsync, this method is not virtual, so subclasses
            // customize it only through ExecuteAsync and OnHandled.
            Guard.NotNull(() => message, message);

            if(!typeof(TMessage).IsAssignableFrom(message.GetType()))
            {
                throw new ArgumentException(string.Format(Resources.RequestHandler_WrongType, "TMessage"));
            }

            TResult result;
            result = await ExecuteAsync(message);
            // The message and result are paired in a Tuple for the event. The result goes back to
            // the caller, such as the reply path in MessageHandlerManager, only after the Handled
            // subscribers have run.
            OnHandled(new Tuple<TMessage, TResult>(message, result));
            return result;
        }

        /// <summary>
        ///     Called when the message has been handled
        /// </summary>
        /// <param name="data">The message and the result.</param>
        protected virtual void OnHandled(Tuple<TMessage, TResult> data)
        {
            Handled(this, data);
        }

        /// <summary>
        ///     Executes the handler logic
        /// </summary>
        /// <param name="message">The message to process.</param>
        /// <returns></returns>
        protected abstract Task<TResult> ExecuteAsync(TMessage message);

        /// <summary>
        /// Empty default delegate, as in the one-argument class, so raising the event needs no null
        /// check.
        /// </summary>
        public event EventHandler<Tuple<TMessage, TResult>> Handled = (sender, e) =>
                                                                      {
                                                                      };

        #endregion
	    #endregion
    }
}
