/*
 * Contract that maps message types to subscribe and publish topics, derives and tests response and
 * error topics per client, and registers token replacements.
 */
namespace Xamarin.Messaging
{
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
