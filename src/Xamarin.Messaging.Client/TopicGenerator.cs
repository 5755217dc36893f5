using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// Represents a class that generates topic strings and it's variations.
	/// </summary>
	public class TopicGenerator : ITopicGenerator
	{
		private static readonly string versionReplacement = "{version}";

		private readonly IDictionary<string, string> replacements;

		/// <summary>
		/// Constructs a new topic generator.
		/// </summary>
		/// <param name="replacements">Sets initial replacement strings to replace in newly generated topic strings.</param>
		public TopicGenerator(IDictionary<string, string> replacements = null)
		{
			this.replacements = replacements ?? new Dictionary<string, string>();
		}

		/// <summary>
		/// Adds a token and value that will be replaced in generated topic strings.
		/// </summary>
		/// <param name="token">Token to find in topic strings to replace with the new value.</param>
		/// <param name="value">The value to replace the token with.</param>
		/// <example>
		/// The token might be set to "{deviceId}" and the value be set to "device/foo". In that
		/// case a topic of "{deviceId}/bar" becomes "device/foo/bar" when a topic is generated
		/// for it.
		/// </example>
		public void AddReplacement(string token, string value)
		{
			var encodedValue = GetEncodedValue(value);
			replacements[token] = encodedValue;
		}

		/// <inheritdoc/>
		public bool IsResponseTopic(string topic, string clientId)
		{
			return topic.StartsWith(clientId + "/response/");
		}

		/// <inheritdoc/>
		public bool IsErrorTopic(string topic, string clientId)
		{
			return topic.StartsWith(clientId + "/error/");
		}

		/// <inheritdoc/>
		public string GetTopic<T>(string topic, T message)
		{
			var localReplacements = new Dictionary<string, string>(replacements);

			foreach (var prop in message.GetType().GetProperties())
			{
				var token = "{" + prop.Name + "}";
				if (topic.Contains(token))
				{
					var value = prop.GetValue(message);
					if (value != null)
					{
						var encodedValue = GetEncodedValue(value.ToString());
						localReplacements[token] = encodedValue;
					}
				}
			}

			return Replace<T>(topic, localReplacements);
		}

		/// <inheritdoc/>
		public string GetTopic<T>(string topic)
		{
			return Replace<T>(topic, replacements);
		}

		/// <inheritdoc/>
		public string GetSubscribeTopic<T>()
		{
			var topic = typeof(T).GetSubscribeTopic();
			return Replace<T>(topic, replacements);
		}

		/// <inheritdoc/>
		public string GetPublishTopic<T>()
		{
			var topic = typeof(T).GetPublishTopic();
			return Replace<T>(topic, replacements);
		}

		/// <inheritdoc/>
		public string GetErrorTopic(string topic, string clientId)
		{
			return string.Format("{0}/error/{1}", clientId, topic);
		}

		/// <inheritdoc/>
		public string GetResponseTopic(string topic, string clientId)
		{
			return string.Format("{0}/response/{1}", clientId, topic);
		}

		private string Replace<T>(string topic, IDictionary<string, string> topicReplacements)
		{
			var result = topic;

			foreach (var r in topicReplacements)
			{
				result = result.Replace(r.Key, r.Value);
			}

			if (result.Contains(versionReplacement))
			{
				if (!topicReplacements.Any(r => r.Key == versionReplacement))
				{
					var version = typeof(T).Assembly.GetName().Version.ToString();
					result = result.Replace(versionReplacement, version);
				}
			}

			return result;
		}

		private string GetEncodedValue(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return value;

			var bytes = Encoding.UTF32.GetBytes(value);
			var bannedCharacters = new[] { '#', '%', '+', '/' };

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < bytes.Length; i += 4)
			{
				var codepoint = BitConverter.ToUInt32(bytes, i);

				if (codepoint <= 0x7f && !bannedCharacters.Any(c => c == codepoint))
				{
					sb.Append(Convert.ToChar(codepoint));
				}
				else
				{
					sb.AppendFormat("{0:x4}", codepoint);
				}
			}

			return sb.ToString();
		}
	}
}
