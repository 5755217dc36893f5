/*
 * A messaging error that records a topic alongside its message text.
 */
using System;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging.Exceptions
{
    [Serializable]
    public class ReceiverNotFoundException : MessagingException
    {
        /// <summary>
        /// Builds the message by formatting the ReceiverNotFoundException_Message resource with the
        /// topic as argument {0}. It then calls the two-argument constructor, which stores the
        /// topic.
        /// </summary>
        public ReceiverNotFoundException(string topic)
            : this(topic, String.Format(Properties.Resources.ReceiverNotFoundException_Message, topic))
        {
        }

        public ReceiverNotFoundException(string topic, string message)
            : base(message)
        {
            Topic = topic;
        }

        public ReceiverNotFoundException(string topic, string message, Exception innerException)
            : base(message, innerException)
        {
            Topic = topic;
        }

        protected ReceiverNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Topic = info.GetString("Topic");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Topic", Topic);
        }

        /// <summary>
        /// Holds whatever topic the constructor received, including null.
        /// </summary>
        public string Topic { get; set; }
    }
}
