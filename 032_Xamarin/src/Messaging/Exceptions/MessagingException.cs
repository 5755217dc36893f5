using System;
using System.Runtime.Serialization;

namespace Xamarin.Messaging.Exceptions
{
    /// <summary>
    ///     Represents an exception thrown by the server or an application using Xamarin Messaging.
    /// </summary>
    [Serializable]
    public class MessagingException : ApplicationException
    {
        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingException" /> class.
        /// </summary>
        public MessagingException()
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingException" /> class.
        /// </summary>
        /// <param name="message">Message set for this exception.</param>
        public MessagingException(string message) : base(message)
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingException" /> class.
        /// </summary>
        /// <param name="message">Message set for this exception.</param>
        /// <param name="innerException">The previous exception that caused this one to be raised.</param>
        public MessagingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        ///     Initalizes a new instance of the <see cref="MessagingException" /> class.
        /// </summary>
        /// <param name="info">Serialized exception information.</param>
        /// <param name="context">The contextual informatio about the source or destination.</param>
        protected MessagingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
