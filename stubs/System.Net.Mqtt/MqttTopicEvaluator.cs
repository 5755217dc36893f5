// Stand-in for the System.Net.Mqtt library's topic evaluator: matches an MQTT topic name against
// a topic filter ('+' one level, '#' the rest), handing the matching on to MQTTnet.
using MQTTnet;

namespace System.Net.Mqtt.Sdk
{
    public interface IMqttTopicEvaluator
    {
        bool Matches(string topicName, string topicFilter);
    }

    public class MqttTopicEvaluator : IMqttTopicEvaluator
    {
        public MqttTopicEvaluator(MqttConfiguration configuration)
        {
        }

        public bool Matches(string topicName, string topicFilter)
        {
            var result = MqttTopicFilterComparer.Compare(topicName, topicFilter);
            if (result == MqttTopicFilterCompareResult.FilterInvalid || result == MqttTopicFilterCompareResult.TopicInvalid)
                throw new MqttException($"Invalid topic '{topicName}' or filter '{topicFilter}'");

            return result == MqttTopicFilterCompareResult.IsMatch;
        }
    }
}
