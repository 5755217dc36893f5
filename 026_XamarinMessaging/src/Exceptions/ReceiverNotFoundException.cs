/*
 * Serializable MessagingException that carries a Topic string alongside the usual message and
 * inner exception.
 */
using System;
using System.Runtime.Serialization;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging.Exceptions
{
	[Serializable]
	public class ReceiverNotFoundException : MessagingException
	{
		/// <summary>
		/// Builds the message from a localized resource format with the topic as argument {0}, then
		/// chains to the two-argument constructor.
		/// </summary>
		public ReceiverNotFoundException(string topic)
			: this(topic, string.Format(Resources.ReceiverNotFoundException_Message, topic))
		{
		}

		public ReceiverNotFoundException(string topic, string message)
			: base(message)
		{
			Topic = topic;
		}

		public ReceiverNotFoundException(string topic, string message, Exception innerException)
			: base(message, innerException)
		{
			Topic = topic;
		}

		protected ReceiverNotFoundException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			Topic = info.GetString("Topic");
		}

		public string Topic { get; set; }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Topic", Topic);
		}
	}
}
