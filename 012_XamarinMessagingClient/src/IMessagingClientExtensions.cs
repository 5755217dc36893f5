/*
 * Convenience layer over IMessagingClient with two groups of helpers. The Send and PostAsync
 * overloads that take no message create a fresh instance of the message type with its
 * parameterless constructor and delegate to the matching client method, for messages whose type
 * alone carries the meaning. The blocking Post and Throw overloads run the client's async calls
 * synchronously through Execute, which unwraps the AggregateException that Result and Wait
 * produce, so callers catch the task's original exception type.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public static class IMessagingClientExtensions
    {
        /// <summary>
        /// Sends a new empty T, so the receiver learns only the type and topic; the class, new()
        /// constraint is what lets these overloads construct it.
        /// </summary>
        public static void Send<T>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false)
            where T : class, new()
        {
            client.Send<T>(new T(), topic, priority, retain);
        }

        public static void Send<T>(this IMessagingClient client, string topic, bool retain = false)
            where T : class, new()
        {
            client.Send<T>(new T(), topic, retain);
        }

        public static void Send<T>(this IMessagingClient client, bool retain = false)
            where T : class, new()
        {
            client.Send<T>(new T(), retain);
        }

        /// <summary>
        /// TResult is the expected reply type; timeoutSecs and retain are passed unchanged to the
        /// client overload.
        /// </summary>
        public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, priority, retain, timeoutSecs);
        }

        public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, priority, cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Overloads without a priority argument call the client overload that also takes no
        /// priority.
        /// </summary>
        public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, retain, timeoutSecs);
        }

        public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), topic, cancellationToken, retain, timeoutSecs);
        }

        public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), retain, timeoutSecs);
        }

        public static Task<TResult> PostAsync<TMessage, TResult>(this IMessagingClient client, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
            where TResult : class
        {
            return client.PostAsync<TMessage, TResult>(new TMessage(), cancellationToken, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, MessagePriority priority, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync<TMessage>(new TMessage(), topic, priority, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, MessagePriority priority, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync<TMessage>(new TMessage(), topic, priority, cancellationToken, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync<TMessage>(new TMessage(), topic, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, string topic, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync<TMessage>(new TMessage(), topic, cancellationToken, retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync<TMessage>(new TMessage(), retain, timeoutSecs);
        }

        public static Task PostAsync<TMessage>(this IMessagingClient client, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TMessage : class, new()
        {
            return client.PostAsync<TMessage>(new TMessage(), cancellationToken, retain, timeoutSecs);
        }

        /// <summary>
        /// Blocks on Result until the reply arrives; a failure surfaces through Execute as the
        /// inner exception, not as AggregateException.
        /// </summary>
        public static TResponse Post<TRequest, TResponse>(this IMessagingClient client, TRequest message, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            return Execute(() => client.PostAsync<TRequest, TResponse>(message, retain, timeoutSecs).Result);
        }

        public static TResponse Post<TRequest, TResponse>(this IMessagingClient client, TRequest message, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
            where TResponse : class
        {
            return Execute(() => client.PostAsync<TRequest, TResponse>(message, cancellationToken, retain, timeoutSecs).Result);
        }

        /// <summary>
        /// Request without a typed reply: Wait blocks until the client's task finishes, and any
        /// fault is rethrown unwrapped by Execute.
        /// </summary>
        public static void Post<TRequest>(this IMessagingClient client, TRequest request, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
        {
            Execute(() => client.PostAsync<TRequest>(request, retain, timeoutSecs).Wait());
        }

        public static void Post<TRequest>(this IMessagingClient client, TRequest request, CancellationToken cancellationToken, bool retain = false, int timeoutSecs = 0)
            where TRequest : class
        {
            Execute(() => client.PostAsync<TRequest>(request, cancellationToken, retain, timeoutSecs).Wait());
        }

        /// <summary>
        /// Sends the exception through the client's ThrowAsync and blocks until that send
        /// completes; errors raised while sending come back unwrapped.
        /// </summary>
        public static void Throw<T>(this IMessagingClient client, T exception)
            where T : Exception
        {
            Execute(() => client.ThrowAsync<T>(exception).Wait());
        }

        /// <summary>
        /// Result and Wait wrap task failures in AggregateException. ExceptionDispatchInfo rethrows
        /// the inner exception with its original stack trace, so callers can catch the same type
        /// the task faulted with. Only InnerException is kept, so further faults in a multi-fault
        /// aggregate are not rethrown. Other exception types pass through untouched.
        /// </summary>
        private static T Execute<T>(Func<T> postFunction)
        {
            try
            {
                return postFunction();
            }
            catch (AggregateException ex)
            {
                var capturedInnerEx = ExceptionDispatchInfo.Capture(ex.InnerException);
                capturedInnerEx.Throw();
                // Never reached because Throw always throws; it only gives this path the return
                // value the language requires.
                return default(T);
            }
        }

        /// <summary>
        /// Same unwrapping as the generic version, for the void, Wait-based calls.
        /// </summary>
        private static void Execute(Action postAction)
        {
            try
            {
                postAction();
            }
            catch (AggregateException ex)
            {
                var capturedInnerEx = ExceptionDispatchInfo.Capture(ex.InnerException);
                capturedInnerEx.Throw();
            }
        }
    }
}
