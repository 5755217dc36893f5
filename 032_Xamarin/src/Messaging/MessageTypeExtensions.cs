/*
 * Reads the TopicAttribute on a message contract type to get its subscribe and publish topics and
 * priorities. Every public method goes through one of two private helpers, which look up the
 * attribute and throw InvalidOperationException when it is missing. A missing attribute is
 * therefore always a runtime error at the first lookup, never a silent default topic.
 */
using System;
using System.Reflection;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Message type extensions.
	/// </summary>
	public static class MessageTypeExtensions
	{
		/// <summary>
		/// Gets the subscribe topic.
		/// </summary>
		/// <returns>The subscribe topic.</returns>
		/// <param name="contractType">Contract type.</param>
		public static string GetSubscribeTopic(this Type contractType)
		{
			// For a contract declared with two topics, such as PingMessage, this returns the first
			// one, "xma/ping/{client}".
			return GetTopic(contractType, x => x.SubscribeTopic);
		}

		/// <summary>
		/// Gets the publish topic.
		/// </summary>
		/// <returns>The publish topic.</returns>
		/// <param name="contractType">Contract type.</param>
		public static string GetPublishTopic(this Type contractType)
		{
			// For PingMessage this returns the second topic, "xma/ping/{ClientId}".
			return GetTopic(contractType, x => x.PublishTopic);
		}

		/// <summary>
		/// Gets the subscribe priority.
		/// </summary>
		/// <returns>The subscribe priority.</returns>
		/// <param name="contractType">Contract type.</param>
		public static MessagePriority GetSubscribePriority(this Type contractType)
		{
			return GetPriority(contractType, x => x.SubscribePriority);
		}

		/// <summary>
		/// Gets the publish priority.
		/// </summary>
		/// <returns>The publish priority.</returns>
		/// <param name="contractType">Contract type.</param>
		public static MessagePriority GetPublishPriority(this Type contractType)
		{
			return GetPriority(contractType, x => x.PublishPriority);
		}

		#region Private methods

		static string GetTopic(this Type contractType,
			Func<TopicAttribute, string> topicSelector)
		{
			// The attribute allows one use per class, so there is at most one to find.
			var attribute = contractType.GetCustomAttribute(typeof(TopicAttribute)) as TopicAttribute;

			if (attribute == null)
			{
				var message = string.Format(Resources.MessageTypeExtensions_Topic_NotSpecified, contractType.FullName);
				throw new InvalidOperationException(message);
			}

			var topic = topicSelector(attribute);

			// A null or empty topic name counts as missing, so an attribute declared with "" fails
			// here rather than subscribing to an empty topic.
			if (string.IsNullOrEmpty(topic))
			{
				var message = string.Format(Resources.MessageTypeExtensions_TopicName_NotSpecified, contractType.FullName);
				throw new InvalidOperationException(message);
			}

			return topic;
		}

		static MessagePriority GetPriority(this Type contractType,
			Func<TopicAttribute, MessagePriority> prioritySelector)
		{
			var attribute = contractType.GetCustomAttribute(typeof(TopicAttribute)) as TopicAttribute;

			if (attribute == null)
			{
				var message = string.Format(Resources.MessageTypeExtensions_Topic_NotSpecified, contractType.FullName);
				throw new InvalidOperationException(message);
			}

			// Priorities have no emptiness check: a priority not set on the attribute is returned
			// as the enum's default value.
			return prioritySelector(attribute);
		}
		#endregion
	}
}
