using System.Net.Mqtt;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public static class IMessagingClientExtensions
    {
        /// <summary>
        /// Sends a message with MessagePriority to any listening client
        /// </summary>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        public static void Send<T>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false)
            where T : class, new()
        {
            client.Send(new T(), topic, priority, retain);
        }

        /// <summary>
        /// Sends a message to any listening client
        /// </summary>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        public static void Send<T>(this IMessagingClient client, string topic, bool retain = false)
            where T : class, new()
        {
            client.Send(new T(), topic, retain);
        }

        /// <summary>
        /// Sends a message to any listening client
        /// </summary>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        public static void Send<T>(this IMessagingClient client, bool retain = false)
            where T : class, new()
        {
            client.Send(new T(), retain);
        }

        /// <summary>
        /// Asynchronously sends a request, and waits for a response
        /// </summary>
        /// <param name="topic">Topic where this message will be sent</param>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <typeparam name="TResult">Response message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Response message returned by the message handler</returns>
        public static Task<TResult> PostAsync<TMessage, TResult>(
            this IMessagingClient client,
            string topic,
            MessagePriority priority,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, priority, retain, timeoutSecs);
        }

        public static Task<TResult> PostAsync<TMessage, TResult>(
            this IMessagingClient client,
            string topic,
            MessagePriority priority,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, priority, cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Asynchronously sends a request, and waits for a response
        /// </summary>
        /// <param name="topic">Topic where this message will be sent</param>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <typeparam name="TResult">Response message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Response message returned by the message handler</returns>
        public static Task<TResult> PostAsync<TMessage, TResult>(
            this IMessagingClient client,
            string topic,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, retain, timeoutSecs);
        }

        public static Task<TResult> PostAsync<TMessage, TResult>(
            this IMessagingClient client,
            string topic,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Asynchronously sends a request, and waits for a response
        /// </summary>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <typeparam name="TResult">Response message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Response message returned by the message handler</returns>
        public static Task<TResult> PostAsync<TMessage, TResult>(
            this IMessagingClient client,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), retain, timeoutSecs);
        }

        /// <summary>
        /// Asynchronously sends a request, and waits for a response
        /// </summary>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <typeparam name="TResult">Response message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Response message returned by the message handler</returns>
        public static Task<TResult> PostAsync<TMessage, TResult>(
            this IMessagingClient client,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Asynchronously sends a request, and does not wait for a response
        /// </summary>
        /// <param name="topic">Topic where this message will be sent</param>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Awaitable task</returns>
        public static Task PostAsync<TMessage>(
            this IMessagingClient client,
            string topic,
            MessagePriority priority,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync(new TMessage(), topic, priority, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(
            this IMessagingClient client,
            string topic,
            MessagePriority priority,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync(new TMessage(), topic, priority, cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Asynchronously sends a request, and does not wait for a response
        /// </summary>
        /// <param name="topic">Topic where this message will be sent</param>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Awaitable task</returns>
        public static Task PostAsync<TMessage>(
            this IMessagingClient client,
            string topic,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync(new TMessage(), topic, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(
            this IMessagingClient client,
            string topic,
            CancellationToken cancellationToken,
            bool retain = false,
            int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync(new TMessage(), topic, cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Asynchronously sends a request, and does not wait for a response
        /// </summary>
        /// <param name="retain">Specifies if the message should be marked as retain.</param>
        /// <typeparam name="TMessage">Request message type</typeparam>
        /// <param name="timeoutSecs">Response waiting time</param>
        /// <returns>Awaitable task</returns>
        public static Task PostAsync<TMessage>(this IMessagingClient client, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync(new TMessage(), retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync(new TMessage(), cancellationToken, retain, timeoutSecs);
        }
    }
}
