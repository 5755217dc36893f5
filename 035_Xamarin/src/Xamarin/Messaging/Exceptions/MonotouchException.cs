/*
 * A messaging error subtype with no data of its own. Its four constructors only forward the
 * message, inner exception or serialized state to MessagingException, and the protected one lets
 * the type be deserialized.
 */
using System;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging.Exceptions
{
    [Serializable]
    public class MonotouchException : MessagingException
    {
        public MonotouchException()
        {
        }

        public MonotouchException(string message)
            : base(message)
        {
        }

        public MonotouchException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MonotouchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
