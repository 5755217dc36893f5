using System;

namespace Xamarin.Messaging
{
	/// <summary>
	/// TopicAttribute marks a contract class with its subscribe and publish topics, at most one
	/// attribute per class. The one-argument constructor uses the same topic for both; priorities
	/// are optional and default to the enum default.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class TopicAttribute : Attribute
	{
		public TopicAttribute(string topic) : this(topic, topic)
		{
		}

		public TopicAttribute(string subscribeTopic, string publishTopic)
		{
			SubscribeTopic = subscribeTopic;
			PublishTopic = publishTopic;
		}

		public string SubscribeTopic { get; private set; }
		public string PublishTopic { get; private set; }

        public MessagePriority SubscribePriority { get; set; }
        public MessagePriority PublishPriority { get; set; }
    }
}
