/*
 * A messaging error subtype with no extra data. Each constructor passes its arguments straight to
 * MessagingException, so callers can catch it either by this type or as a MessagingException.
 */
using System;
using System.Runtime.Serialization;

namespace Xamarin.Messaging.Exceptions
{
    [Serializable]
    public class ClientDisconnectedException : MessagingException
    {
        public ClientDisconnectedException()
        {
        }

        public ClientDisconnectedException(string message)
            : base(message)
        {
        }

        public ClientDisconnectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ClientDisconnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
