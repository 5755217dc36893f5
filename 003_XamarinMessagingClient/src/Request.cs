/*
 * Holds one received request: its deserialized content together with the sender id, the topic it
 * arrived on and a correlation identifier. All of these have public setters and no validation.
 */
using System;

namespace Xamarin.Messaging.Client
{
    internal class Request<T> : IRequest<T>
    {
        /// <summary>
        /// Gets or sets the sender identifier.
        /// </summary>
        /// <value>The sender identifier.</value>
        public string SenderId { get; set; }

        /// <summary>
        /// Gets or sets the topic.
        /// </summary>
        /// <value>The topic.</value>
        public string Topic { get; set; }

        /// <summary>
        /// Gets or sets the correlation identifier.
        /// </summary>
        /// <value>The correlation identifier.</value>
        public Guid CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets the message content.
        /// </summary>
        /// <value>The content.</value>
        public T Content { get; set; }
    }
}
