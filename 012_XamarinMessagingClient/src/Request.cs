namespace Xamarin.Messaging.Client
{
    using System;

    /// <summary>
    ///     Request message implementation holding its own topic.
    /// </summary>
    /// <typeparam name="T">The request message type.</typeparam>
    internal class Request<T> : IRequest<T>
    {
        /// <summary>
        ///     Gets or sets the sender identifier.
        /// </summary>
        public string SenderId { get; set; }

        /// <summary>
        ///     Gets or sets the reply topic.
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        ///     Gets or sets the unique identifier for this request/response message.
        /// </summary>
        public Guid CorrelationId { get; set; }

        /// <summary>
        ///     Gets or sets the content.
        /// </summary>
        public T Content { get; set; }
    }
}
