/*
 * Records the topic a request was published to when no receiver was found, keeping it in Topic
 * alongside the message. The one-argument constructor formats the
 * Resources.ReceiverNotFoundException_Message resource with the topic and then chains to the
 * two-argument constructor. The serialization constructor restores only what the base class holds.
 * Topic is neither written nor read during serialization, so a deserialized instance has a null
 * Topic.
 */
using System;
using System.Runtime.Serialization;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging.Exceptions
{
    /// <summary>
    ///     Represents an exception thrown when a receiver cannot be found to process a request.
    /// </summary>
    [Serializable]
    public class ReceiverNotFoundException : MessagingException
    {
        /// <summary>
        ///     Initalizes a new instance of the <see cref="ReceiverNotFoundException" /> class.
        /// </summary>
        /// <param name="topic">Topic that the request was published to.</param>
        public ReceiverNotFoundException(string topic)
            : this(topic, string.Format(Resources.ReceiverNotFoundException_Message, topic))
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="ReceiverNotFoundException" /> class.
        /// </summary>
        /// <param name="topic">Topic that the request was published to.</param>
        /// <param name="message">Message set for this exception.</param>
        public ReceiverNotFoundException(string topic, string message)
            : base(message)
        {
            // Topic is set after the base constructor has stored the message, so the message text
            // stays fixed even if Topic is changed later.
            Topic = topic;
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="ReceiverNotFoundException" /> class.
        /// </summary>
        /// <param name="topic">Topic that the request was published to.</param>
        /// <param name="message">Message set for this exception.</param>
        /// <param name="innerException">The previous exception that caused this one to be raised.</param>
        public ReceiverNotFoundException(string topic, string message, Exception innerException)
            : base(message, innerException)
        {
            // The topic is stored without any checks, so a null topic is kept as it is.
            Topic = topic;
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="ReceiverNotFoundException" /> class.
        /// </summary>
        /// <param name="info">Serialized exception information.</param>
        /// <param name="context">The contextual informatio about the source or destination.</param>
        protected ReceiverNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Any caller can set this, and null or empty values are accepted because neither the
        /// constructors nor the setter validate them.
        /// </summary>
        public string Topic { get; set; }
    }
}
