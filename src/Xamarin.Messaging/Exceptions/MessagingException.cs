/*
 * The root of the messaging error types shown here. It derives from ApplicationException and adds
 * nothing, so callers have one type to catch for all of its subclasses, while each subclass names
 * a specific case.
 */
using System;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging.Exceptions
{
    [Serializable]
    public class MessagingException : ApplicationException
    {
        public MessagingException()
        {
        }

        public MessagingException(string message)
            : base(message)
        {
        }

        public MessagingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MessagingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
