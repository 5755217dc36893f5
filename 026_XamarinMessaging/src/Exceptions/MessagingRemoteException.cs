/*
 * Serializable MessagingException subtype that adds no state. Every constructor forwards to the
 * base, so it can be caught separately or as MessagingException.
 */
using System;
using System.Runtime.Serialization;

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
