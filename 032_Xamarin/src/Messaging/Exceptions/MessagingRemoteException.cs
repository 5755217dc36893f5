using System;
using System.Runtime.Serialization;

namespace Xamarin.Messaging.Exceptions
{
    /// <summary>
    ///     Represents an exception that ocurred remotely (server or remote app) that cannot be modeled by other types in
    ///     Xamarin Messaging.
    /// </summary>
    [Serializable]
    public class MessagingRemoteException : MessagingException
    {
        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingRemoteException" /> class.
        /// </summary>
        public MessagingRemoteException()
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingRemoteException" /> class.
        /// </summary>
        /// <param name="message">Message set for this exception.</param>
        public MessagingRemoteException(string message) : base(message)
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingRemoteException" /> class.
        /// </summary>
        /// <param name="message">Message set for this exception.</param>
        /// <param name="innerException">The previous exception that caused this one to be raised.</param>
        public MessagingRemoteException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingRemoteException" /> class.
        /// </summary>
        /// <param name="info">Serialized exception information.</param>
        /// <param name="context">The contextual informatio about the source or destination.</param>
        protected MessagingRemoteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
