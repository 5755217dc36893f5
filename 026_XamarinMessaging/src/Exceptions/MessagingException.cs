/*
 * Serializable base exception for the messaging layer, derived from ApplicationException. The
 * protected constructor rebuilds an instance from serialized data.
 */
using System;
using System.Runtime.Serialization;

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
