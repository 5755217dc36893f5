/*
 * A messaging error subtype that adds no members. Its constructors forward to MessagingException,
 * and the protected serialization constructor together with [Serializable] allows instances to be
 * serialized and rebuilt.
 */
using System;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging.Exceptions
{
    [Serializable]
    public class MessagingRemoteException : MessagingException
    {
        public MessagingRemoteException()
        {
        }

        public MessagingRemoteException(string message)
            : base(message)
        {
        }

        public MessagingRemoteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MessagingRemoteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
