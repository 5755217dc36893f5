/*
 * A MessagingException subtype that adds no state: its constructors only forward to the base, so
 * callers can catch it on its own or as MessagingException.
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
