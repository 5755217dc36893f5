namespace Xamarin.Messaging.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    ///     Generates topics on the fly.
    /// </summary>
    public class TopicGenerator : ITopicGenerator
    {
        private static readonly string versionReplacement = "{version}";

        private readonly IDictionary<string, string> replacements;

        /// <summary>
        ///     Initializes a new instance of the <see cref="TopicGenerator"/> class.
        /// </summary>
        /// <param name="replacements">A set of topic template replacements.</param>
        public TopicGenerator(IDictionary<string, string> replacements = null)
        {
            this.replacements = replacements ?? new Dictionary<string, string>();
        }

        /// <summary>
        ///     Adds a topic template replacement.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="value">The value to be replaced in place of the token.</param>
        public void AddReplacement(string token, string value)
        {
            string sanitized = this.EncodeReplacementValue(value.ToString());
            this.replacements[token] = sanitized;
        }

        /// <summary>
        ///     Determines whether <paramref name="topic"/> is a response topic of <paramref name="clientId"/>.
        /// </summary>
        /// <param name="topic">The topic to be evaluated.</param>
        /// <param name="clientId">The message client identifier.</param>
        /// <returns>
        ///   <c>true</c> if <paramref name="topic"/> is a response topic of <paramref name="clientId"/>,
        ///   otherwise, <c>false</c>.
        /// </returns>
        public bool IsResponseTopic(string topic, string clientId)
        {
            return topic.StartsWith(clientId + "/response/");
        }

        /// <summary>
        ///     Determines whether <paramref name="topic"/> is an error topic for <paramref name="clientId"/>.
        /// </summary>
        /// <param name="topic">The topic to be evaluated.</param>
        /// <param name="clientId">The message client identifier.</param>
        /// <returns>
        ///   <c>true</c> if <paramref name="topic"/> is an error topic of <paramref name="clientId"/>,
        ///   otherwise, <c>false</c>.
        /// </returns>
        public bool IsErrorTopic(string topic, string clientId)
        {
            return topic.StartsWith(clientId + "/error/");
        }

        /// <summary>
        ///    Gets a topic according to a message instance.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="topic">The topic with token replacements.</param>
        /// <param name="message">The message instance to gather the values for replacements.</param>
        /// <returns>The generated topic.</returns>
        public string GetTopic<T>(string topic, T message)
        {
            Dictionary<string, string> replacements = new Dictionary<string, string>(this.replacements);
            var tokens = message.GetType().GetProperties();

            foreach (var token in tokens)
            {
                string tokenReplacement = "{" + token.Name + "}";
                if (!topic.Contains(tokenReplacement))
                {
                    continue;
                }

                var value = token.GetValue(message);
                if (value == null)
                {
                    continue;
                }

                string sanitized = this.EncodeReplacementValue(value.ToString());
                replacements[tokenReplacement] = sanitized;
            }

            return this.Replace<T>(topic, replacements);
        }

        /// <summary>
        ///     Gets a topic according to the previously specified replacements.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <param name="topic">The topic with token replacements.</param>
        /// <returns>The generated topic.</returns>
        public string GetTopic<T>(string topic)
        {
            return this.Replace<T>(topic, this.replacements);
        }

        /// <summary>
        ///     Gets the subscribe topic for the message contract.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <returns>The message subscribe topic.</returns>
        public string GetSubscribeTopic<T>()
        {
            string topic = typeof(T).GetSubscribeTopic();
            return this.Replace<T>(topic, this.replacements);
        }

        /// <summary>
        ///     Gets the publish topic for the message contract.
        /// </summary>
        /// <typeparam name="T">The message type.</typeparam>
        /// <returns>The message publish topic.</returns>
        public string GetPublishTopic<T>()
        {
            string topic = typeof(T).GetPublishTopic();
            return this.Replace<T>(topic, this.replacements);
        }

        /// <summary>
        ///     Gets an error topic.
        /// </summary>
        /// <param name="topic">The topic the error occurred.</param>
        /// <param name="clientId">The message client identifier.</param>
        /// <returns>The topic for posting error messages.</returns>
        public string GetErrorTopic(string topic, string clientId)
        {
            return string.Format(@"{0}/error/{1}", clientId, topic);
        }

        /// <summary>
        ///     Gets a response topic.
        /// </summary>
        /// <param name="topic">The topic where the requests are being made.</param>
        /// <param name="clientId">The message client identifier.</param>
        /// <returns>The topic for posting responses of <paramref name="topic"/>.</returns>
        public string GetResponseTopic(string topic, string clientId)
        {
            return string.Format(@"{0}/response/{1}", clientId, topic);
        }

        private string Replace<T>(string topic, IDictionary<string, string> topicReplacements)
        {
            string value = topic;
            foreach (KeyValuePair<string, string> replacement in topicReplacements)
            {
                value = value.Replace(replacement.Key, replacement.Value);
            }

            if (value.Contains(versionReplacement))
            {
                if (!topicReplacements.Any(r => r.Key == versionReplacement))
                {
                    string version = typeof(T).Assembly.GetName().Version.ToString();
                    value = value.Replace(versionReplacement, version);
                }
            }

            return value;
        }

        private string EncodeReplacementValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // % / + # are invalid on MQTT and must be percent encoded as UTF8
            return value.Replace("%", "%25")
                        .Replace("/", "%2F")
                        .Replace("+", "%2B")
                        .Replace("#", "%23");
        }
    }
}
