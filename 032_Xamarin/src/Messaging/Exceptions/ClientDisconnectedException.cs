/*
 * Defines an exception type that adds no state to MessagingException, so its type alone lets
 * callers handle a disconnected client apart from other messaging errors.
 */
using System;
using System.Runtime.Serialization;

namespace Xamarin.Messaging.Exceptions
{
    public class ClientDisconnectedException : MessagingException
    {
        public ClientDisconnectedException()
        {
        }

        public ClientDisconnectedException(string message) : base(message)
        {
        }

        public ClientDisconnectedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ClientDisconnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
