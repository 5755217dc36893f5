// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging
{
    /// <summary>
    /// Topic-naming contract. Response and error topics are built from a base topic plus a client
    /// id, and the Is methods test topics against the same pair.
    /// </summary>
    public interface ITopicGenerator
    {
        void AddReplacement(string token, string value);

        bool IsResponseTopic(string topic, string clientId);

        bool IsErrorTopic(string topic, string clientId);

        string GetTopic<T>(string topic, T message);

        string GetTopic<T>(string topic);

        string GetSubscribeTopic<T>();

        string GetPublishTopic<T>();

        string GetErrorTopic(string topic, string clientId);

        string GetResponseTopic(string topic, string clientId);
    }
}
