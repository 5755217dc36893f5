/*
 * Reads the TopicAttribute on a message contract type to find its subscribe and publish topics and
 * their priorities. Each lookup fetches the attribute again. A type without the attribute throws
 * InvalidOperationException naming the type, and an empty topic is also rejected. Priorities are
 * not checked, so an unset priority yields the enum default.
 */
using System.Reflection;

using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
    /// <summary>
    /// Extensions to <c>Type</c> for Messaging.
    /// </summary>
    public static class MessageTypeExtensions
    {
        public static bool DefinesTopic(this System.Type contractType)
        {
            // True even when the attribute's topics are empty, which only GetTopic rejects.
            return contractType.GetCustomAttribute(typeof(TopicAttribute)) != null;
        }

		public static string GetSubscribeTopic(this System.Type contractType)
		{
			return contractType.GetTopic(x => x.SubscribeTopic);
		}

		public static string GetPublishTopic(this System.Type contractType)
		{
			return contractType.GetTopic(x => x.PublishTopic);
		}

        public static MessagePriority GetSubscribePriority(this System.Type contractType)
        {
            // Returns the attribute's value as set, or the enum default when none was assigned.
            return GetPriority(contractType, x => x.SubscribePriority);
        }

        public static MessagePriority GetPublishPriority(this System.Type contractType)
        {
            return GetPriority(contractType, x => x.PublishPriority);
        }

		static string GetTopic(this System.Type contractType, System.Func<TopicAttribute, string> topicSelector)
		{
			var topicAttribute = contractType.GetCustomAttribute(typeof(TopicAttribute)) as TopicAttribute;

			if (topicAttribute == null)
			{
				var message = string.Format(Resources.MessageTypeExtensions_Topic_NotSpecified, contractType.FullName);
				// Contracts without the attribute, e.g. result types such as AckMessage, fail here
				// instead of returning null.
				throw new System.InvalidOperationException(message);
			}

			var topic = topicSelector(topicAttribute);
			// Null and empty topics are both rejected, whichever of the two topics was selected.
			if (string.IsNullOrEmpty(topic))
			{
				var message = string.Format(Resources.MessageTypeExtensions_TopicName_NotSpecified, contractType.FullName);
				throw new System.InvalidOperationException(message);
			}

			return topic;
		}

        static MessagePriority GetPriority(this System.Type contractType, System.Func<TopicAttribute, MessagePriority> prioritySelector)
        {
            var topicAttribute = contractType.GetCustomAttribute(typeof(TopicAttribute)) as TopicAttribute;

            if (topicAttribute == null)
            {
                var message = string.Format(Resources.MessageTypeExtensions_Topic_NotSpecified, contractType.FullName);
                throw new System.InvalidOperationException(message);
            }

            return prioritySelector(topicAttribute);
        }
    }
}
