/*
 * Marks a message contract class with the MQTT topics used to subscribe to it and publish it, plus
 * optional priorities. MessageTypeExtensions reads the attribute and rejects contracts that lack
 * it or have an empty topic.
 */
using System;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Topic attribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class TopicAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.TopicAttribute"/> class
		/// with the specified topic for both subscribe and publish.
		/// </summary>
		/// <param name="topic">Topic.</param>
		public TopicAttribute(string topic) : this (topic, topic)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.TopicAttribute"/> class
		/// with the specified topics for subscribe and publish.
		/// </summary>
		/// <param name="subscribeTopic">Subscribe topic.</param>
		/// <param name="publishTopic">Publish topic.</param>
		public TopicAttribute(string subscribeTopic, string publishTopic)
		{
			// The one-argument constructor passes the same string twice, so both topics are equal.
			// With two arguments the order matters: [Topic("xma/ping/{client}",
			// "xma/ping/{ClientId}")] subscribes on the first and publishes on the second.
			// Priorities are set only as named arguments and otherwise keep the enum default.
			SubscribeTopic = subscribeTopic;
			PublishTopic = publishTopic;
		}

		/// <summary>
		/// Gets the subscribe topic.
		/// </summary>
		/// <value>The subscribe topic.</value>
		public string SubscribeTopic { get; private set; }

		/// <summary>
		/// Gets the publish topic.
		/// </summary>
		/// <value>The publish topic.</value>
		public string PublishTopic { get; private set; }

		/// <summary>
		/// Gets or sets the subscribe priority.
		/// </summary>
		/// <value>The subscribe priority.</value>
		public MessagePriority SubscribePriority { get; set; }

		/// <summary>
		/// Gets or sets the publish priority.
		/// </summary>
		/// <value>The publish priority.</value>
		public MessagePriority PublishPriority { get; set; }
	}
}
