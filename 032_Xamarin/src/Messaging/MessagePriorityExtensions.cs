/*
 * Converts a message priority into the MQTT quality of service used to send or receive it, and
 * writes a trace line.
 */
using System.Diagnostics;
using System.Net.Mqtt.Packets;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Message style extensions.
	/// </summary>
	public static class MessagePriorityExtensions
	{
		/// <summary>
		/// Converts the MessagePriority to its corresponding QoS type from MQTT
		/// </summary>
		/// <returns>The qos.</returns>
		/// <param name="priority">Priority.</param>
		public static QualityOfService AsQualityOfService(this MessagePriority priority)
		{
			// The conversion is by number: a priority whose value is 1 becomes QoS 1. Values
			// outside the MQTT range 0–2 are not checked.
			var qos = (QualityOfService)(byte)priority;
			Trace.WriteLine(string.Format("Priority: {0} MQTT QoS: {1}", priority, qos));

			return qos;
		}
	}
}
