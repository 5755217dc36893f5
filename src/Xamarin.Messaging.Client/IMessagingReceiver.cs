using System;
using System.Net.Mqtt;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     An interface to to handle subscription messages
    /// </summary>
    public interface IMessagingReceiver : IDisposable
    {
        #region Message subscription

        /// <summary>
        ///     Gets an message topic receiver based on a specific topic, priority and quality of service
        /// </summary>
        /// <typeparam name="T">Type of the message</typeparam>
        /// <param name="topic">Message topic to subscribe to</param>
        /// <param name="priority">Priority of the messages received</param>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic, MessagePriority priority)
            where T : class;

        /// <summary>
        ///     Gets an message topic receiver based on a specific topic and quality of service
        /// </summary>
        /// <typeparam name="T">Type of the message</typeparam>
        /// <param name="topic">Message topic to subscribe to</param>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>(string topic)
            where T : class;

        /// <summary>
        ///     Gets an message topic receiver based on the message and qos attributes
        /// </summary>
        /// <typeparam name="T">Type of the message</typeparam>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<T>> GetMessageReceiverAsync<T>()
            where T : class;

        #endregion

        #region Request subscription

        /// <summary>
        ///     Gets a request topic receiver based on a specific topic, priority and quality of service
        /// </summary>
        /// <typeparam name="T">Type of the message</typeparam>
        /// <param name="topic">Message topic to subscribe to</param>
        /// <param name="priority">Priority of the messages received</param>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic, MessagePriority priority)
            where T : class;

        /// <summary>
        ///     Gets a request topic receiver based on a specific topic and quality of service
        /// </summary>
        /// <typeparam name="T">Type of the message</typeparam>
        /// <param name="topic">Message topic to subscribe to</param>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>(string topic)
            where T : class;

        /// <summary>
        ///     Gets an message topic receiver based on the message and qos attributes
        /// </summary>
        /// <typeparam name="T">Type of the message</typeparam>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<IRequest<T>>> GetRequestReceiverAsync<T>()
            where T : class;

        #endregion

        #region Exception subscription

        /// <summary>
        ///     Gets an Exception topic receiver based on a a specific clientId and quality of service
        /// </summary>
        /// <param name="clientId">Client id for which throw the exceptions</param>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync(string clientId);
        
        /// <summary>
        ///     Gets an Exception topic receiver based on the message and qos attributes
        /// </summary>
        /// <returns>A topic subscription</returns>
        Task<ITopicReceiver<Exception>> GetExceptionReceiverAsync();
        #endregion
    }
}
