/*
 * Message priority and status enumerations, numbered from zero in declaration order.
 */
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
	public enum MessagePriority
	{
		Low,
		Medium,
		High
	}

	public enum MessageStatus
	{
		Sending,
		Handling,
		Handled,
		Received,
		Cancelled,
	}
}
