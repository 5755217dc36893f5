/*
 * Contract for building topic strings for messages, with separate topics for publishing,
 * subscribing, responses and errors. Replacement pairs registered through AddReplacement are taken
 * into account when names are generated. Response and error topics are each built from a request
 * topic plus a client id, and the matching Is… checks take the same two arguments.
 */
namespace Xamarin.Messaging
{
    /// <summary>
    ///     Represents a class that can generate topic names for Xamarin Messaging requests.
    /// </summary>
    public interface ITopicGenerator
    {
        /// <summary>
        ///     Adds a replacement pair to be considered when generating topic names.
        /// </summary>
        /// <param name="token">The token to be replaced in a message.</param>
        /// <param name="value">The value to be used in the replacement of a token.</param>
        void AddReplacement(string token, string value);

        /// <summary>
        /// Reports, for a given client id, whether a topic is a response topic. It is the
        /// counterpart of GetResponseTopic, which builds such topics from a request topic and a
        /// client id.
        /// </summary>
        bool IsResponseTopic(string topic, string clientId);

        /// <summary>
        /// This is the error-topic counterpart of IsResponseTopic and is paired with GetErrorTopic.
        /// </summary>
        bool IsErrorTopic(string topic, string clientId);

        /// <summary>
        ///     Generates a topic name for the specified message.
        /// </summary>
        /// <typeparam name="T">The message type to generate a topic for.</typeparam>
        /// <param name="topic">The topic that the message is to be publsihed to.</param>
        /// <param name="message">The message to be sent.</param>
        /// <returns>A topic name that can be used to publish or subscribe for the given message type.</returns>
        string GetTopic<T>(string topic, T message);

        /// <summary>
        /// This overload of GetTopic takes no message instance, for cases where only the message
        /// type T is known.
        /// </summary>
        string GetTopic<T>(string topic);

        /// <summary>
        ///     Generates a wildcard topic name for a message type so it can be used to subscribe.
        /// </summary>
        /// <typeparam name="T">The message type to generate a wildcard topic for.</typeparam>
        /// <returns>A wildcard topic that can be used to subscribe for a message type.</returns>
        string GetSubscribeTopic<T>();

        /// <summary>
        ///     Gets a topic for a message type so it can be used to publish.
        /// </summary>
        /// <typeparam name="T">The message type to generate a topic for.</typeparam>
        /// <returns>A topic that can be used to publish a message type.</returns>
        string GetPublishTopic<T>();

        /// <summary>
        /// Takes the same request topic and client id as GetResponseTopic but returns the topic
        /// used for errors instead of responses.
        /// </summary>
        string GetErrorTopic(string topic, string clientId);

        /// <summary>
        ///     Gets a response topic for a request topic and client so it can be used to publish.
        /// </summary>
        /// <param name="topic">The request topic.</param>
        /// <param name="clientId">The client to respond to.</param>
        /// <returns>A response topic.</returns>
        string GetResponseTopic(string topic, string clientId);
    }
}
