/*
 * Declares MonotouchException and XcodeException, which add nothing to MessagingException except
 * their type, so callers can catch these failures apart from other messaging errors. Each has the
 * usual four exception constructors, including the protected one that rebuilds an instance from
 * SerializationInfo during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Xamarin.Messaging.Exceptions
{
    [Serializable]
    public class MonotouchException : MessagingException
    {
        public MonotouchException()
        {
        }

        public MonotouchException(string message) : base(message)
        {
        }

        public MonotouchException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected MonotouchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class XcodeException : MessagingException
    {
        public XcodeException()
        {
        }

        public XcodeException(string message) : base(message)
        {
        }

        public XcodeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected XcodeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
