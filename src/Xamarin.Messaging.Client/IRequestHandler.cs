using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     An interface to handle a request messages asynchronously
    /// </summary>
    public interface IRequestHandler
    {
        /// <summary>
        ///     Message type in the request
        /// </summary>
        Type MessageType { get; }

        /// <summary>
        ///     Message type in the respose
        /// </summary>
        Type ResultType { get; }
    }

    /// <summary>
    ///     A class to handle request messages which have no response
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    public interface IRequestHandler<TMessage> : IRequestHandler
    {
        /// <summary>
        ///     Handle a method call.
        /// </summary>
        /// <param name="contract">Message type for this function</param>
        /// <returns>An awaitable task for this method</returns>
        Task HandleAsync(TMessage contract);
    }

    /// <summary>
    ///     A class to handle request messages
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    /// <typeparam name="TResult"></typeparam>
    public interface IRequestHandler<TMessage, TResult> : IRequestHandler
    {
        /// <summary>
        ///     Handle a method call.
        /// </summary>
        /// <param name="contract">Message type for this function</param>
        /// <returns>An awaitable task for this method</returns>
        Task<TResult> HandleAsync(TMessage contract);
    }
}
