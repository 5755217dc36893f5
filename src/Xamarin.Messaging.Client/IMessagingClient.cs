using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     An interface for a CMP MQTT messaging class
    /// </summary>
    /// <remarks>
    ///     Provides all the facilities to receive and send all the types of 
    ///     messages.
    /// </remarks>
    public interface IMessagingClient : IDisposable
    {
        /// <summary>
        ///     Gets the id of this client
        /// </summary>
        /// <remarks>
        ///     This must be a unique id across all clients of a same connection. 
        ///     Other client instances sharing the same id will be disconnected 
        ///     upon connect.
        /// </remarks>
        string Id { get; }

        /// <summary>
        ///     Gets a value indicating whether this client is connected to its parent connection.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        ///     Listen to unsolicited messages sent to this client
        /// </summary>
        /// <remarks>
        ///     These can include response messages as well as notifications 
        ///     sent by agents.
        /// </remarks>
        event EventHandler<MessageUndelivered> MessageUndelivered;

        /// <summary>
        ///     Gets an <see cref="IMessagingReceiver"/>
        /// </summary>
        IMessagingReceiver Receiver { get; }

        #region Send methods 

        /// <summary>
        ///     Sends a fire-and-forget message
        /// </summary>
        /// <typeparam name="T">Type for the message</typeparam>
        /// <param name="message">Message contents</param>
        /// <param name="topic">Message topic to send</param>
        /// <param name="priority">Priority for this message</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        void Send<T>(T message, string topic, MessagePriority priority, bool retain = false) where T : class;

        /// <summary>
        ///     Sends a fire-and-forget message
        /// </summary>
        /// <typeparam name="T">Type for the message</typeparam>
        /// <param name="message">Message contents</param>
        /// <param name="topic">Message topic to send</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        void Send<T>(T message, string topic, bool retain = false) where T : class;

        /// <summary>
        ///     Sends a fire-and-forget message
        /// </summary>
        /// <typeparam name="T">Type for the message</typeparam>
        /// <param name="message">Message contents</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        void Send<T>(T message, bool retain = false) where T : class;

        #endregion

        #region Request methods

        /// <summary>
        ///     Sends a request to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <typeparam name="TResult">Type for the result</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="priority">Priority for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Result for this request</returns>
        Task<TResult> PostAsync<TMessage, TResult>(TMessage request, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Sends a request to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <typeparam name="TResult">Type for the result</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="priority">Priority fot this request</param>
        /// <param name="cancellationToken">Cancellation token for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Result for this request</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task<TResult> PostAsync<TMessage, TResult>(TMessage request, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Sends a request to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <typeparam name="TResult">Type for the result</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Result for this request</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task<TResult> PostAsync<TMessage, TResult>(TMessage request, string topic, bool retain = false, int timeoutSecs = 0)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Sends a request to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <typeparam name="TResult">Type of the result</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="cancellationToken">Cancellation token for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Result for this request</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task<TResult> PostAsync<TMessage, TResult>(TMessage request, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Sends a request to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <typeparam name="TResult">Type for the result</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Result for this request</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task<TResult> PostAsync<TMessage, TResult>(TMessage request, bool retain = false, int timeoutSecs = 0)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Sends a request to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <typeparam name="TResult">Type for the result</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="cancellationToken">Cancellation token for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Result for this request</returns>
        Task<TResult> PostAsync<TMessage, TResult>(TMessage request, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
                where TMessage : class
                where TResult : class;

        #endregion

        #region Commanding methods

        /// <summary>
        ///     Sends a command to the agent
        /// </summary>
        /// <typeparam name="TMessage">Type for the message</typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="priority">Priority fot this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Task for this send operation</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task PostAsync<TMessage>(TMessage request, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0)
              where TMessage : class;

        /// <summary>
        ///     Send commands asynchronously to the agent
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="priority">Priority fot this request</param>
        /// <param name="cancellationToken">Cancellation token for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Task for this send operation</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task PostAsync<TMessage>(TMessage request, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class;

        /// <summary>
        ///     Send commands asynchronously to the agent
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Task for this send operation</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task PostAsync<TMessage>(TMessage request, string topic, bool retain = false, int timeoutSecs = 0)
              where TMessage : class;

        /// <summary>
        ///     Send commands asynchronously to the agent
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="topic">Request topic to send</param>
        /// <param name="cancellationToken">Cancellation token for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Task for this send operation</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task PostAsync<TMessage>(TMessage request, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class;

        /// <summary>
        ///     Send commands asynchronously to the agent
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Task for this send operation</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task PostAsync<TMessage>(TMessage request, bool retain = false, int timeoutSecs = 0) where TMessage : class;

        /// <summary>
        ///     Send commands asynchronously to the agent
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Message contents</param>
        /// <param name="cancellationToken">Cancellation token for this request</param>
        /// <param name="retain">If true, the message will be retained at the agent to be delivered to new clients connected to it</param>
        /// <param name="timeoutSecs">An optional timeout in seconds for this request to complete</param>
        /// <returns>Task for this send operation</returns>
        /// <remarks>
        ///     Use the <see cref="CancellationToken"/> to cancel the request, use the timeout 
        ///     parameter for a request that is automatically cancelled if no response is
        ///     returned in the specified time limit.
        /// </remarks>
        Task PostAsync<TMessage>(TMessage request, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0) where TMessage : class;

        #endregion

        #region Reply methods

        /// <summary>
        ///     Send a reply to a request onto a defined topic asynchronously.
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="request">Request to reply to</param>
        /// <param name="priority">Priority for the response</param>
        /// <param name="replyFunctionAsync">Function to process a response for the request asynchronously</param>
        /// <returns>A task for this awaitable method</returns>
        Task ReplyAsync<TMessage, TResult>(IRequest<TMessage> request, MessagePriority priority, Func<Task<TResult>> replyFunctionAsync)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Send a reply to a request onto a defined topic asynchronously.
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="request">Request to reply to</param>
        /// <param name="replyFunctionAsync">Function to process a response for the request asynchronously</param>
        /// <returns>A task for this awaitable method</returns>
        Task ReplyAsync<TMessage, TResult>(IRequest<TMessage> request, Func<Task<TResult>> replyFunctionAsync)
            where TMessage : class
            where TResult : class;

        /// <summary>
        ///     Send a reply to a message onto a defined topic asynchronously.
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Request to reply to</param>
        /// <param name="priority">Priority for the response</param>
        /// <param name="replyActionAsync">Function to process a response for the request asynchronously</param>
        /// <returns>A task for this awaitable method</returns>
        Task ReplyAsync<TMessage>(IRequest<TMessage> request, MessagePriority priority, Func<Task> replyActionAsync)
            where TMessage : class;

        /// <summary>
        ///     Send a reply to a message onto a defined topic asynchronously.
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="request">Request to reply to</param>
        /// <param name="replyActionAsync">Function to process a response for the request asynchronously</param>
        /// <returns>A task for this awaitable method</returns>
        Task ReplyAsync<TMessage>(IRequest<TMessage> request, Func<Task> replyActionAsync)
            where TMessage : class;

        #endregion

        #region Throw method

        /// <summary>
        ///     Throw an exception to the subscriber of a given response.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exception"></param>
        /// <returns></returns>
        Task ThrowAsync<T>(T exception) where T : Exception;

        #endregion
    }
}
