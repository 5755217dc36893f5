/*
 * Message contracts for the agent and client status protocol. Types with TopicAttribute are routed
 * by topic, using one topic for both directions, or placeholder topics where subscribers use one
 * name and the publisher fills in a property such as ClientId. The other types are replies or
 * acknowledgements without a topic of their own. MessageStatusMessage.Create records a message's
 * publish topic both as the raw template and as filled in from the message. MessagePriority is
 * mapped onto the MQTT quality-of-service level by its number.
 */
using System;

namespace Xamarin.Messaging
{
    /// <summary>
    /// Has no TopicAttribute, so calling GetPublishTopic on this type throws.
    /// </summary>
    public class AckMessage
    {
        public string ClientId { get; set; }
    }

    public class AgentVersionResult
    {
        public string ClientId { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// With a single topic string, the same topic is used for subscribing and publishing.
    /// </summary>
    [Topic("xma/client-status")]
    public class ClientStatusMessage
    {
        public string ClientId { get; set; }
        public ClientStatus Status { get; set; }
    }

    public class GetEnvironmentInfoResult
    {
        public Version OsVersion { get; set; }
    }

    [Topic("xma/get-env-info")]
    public class GetEnvironmentInfoMessage
    {
    }

    /// <summary>
    /// Subscribers use the {client} placeholder, while the publish topic's {ClientId} names this
    /// class's property.
    /// </summary>
    [Topic("xma/version/{client}", "xma/version/{ClientId}")]
    public class GetAgentVersionMessage
    {
        public string ClientId { get; set; }
    }

    [Topic("xma/list-log-files")]
    public class ListMacLogFilesMessage
    {
    }

    [Topic("xma/list-log-file")]
    public class MacLogFileMessage
    {
        public string LogFile { get; set; }
    }

    [Topic("xma/message-status")]
    public class MessageStatusMessage
    {
        public static MessageStatusMessage Create<TMessage>(TMessage message, ITopicGenerator topicGenerator, string clientId, MessageStatus status, int totalMs = 0)
        {
            // Throws InvalidOperationException for a TMessage type without a topic, before any
            // status is built.
            var publishTopic = topicGenerator.GetPublishTopic<TMessage>();

            // Topic keeps the raw template, and EvaluatedTopic is that template as filled in by
            // topicGenerator from this message.
            return new MessageStatusMessage
            {
                Topic = publishTopic,
                EvaluatedTopic = topicGenerator.GetTopic<TMessage>(publishTopic, message),
                ClientId = clientId,
                Status = status,
                TotalMilliseconds = totalMs
            };
        }

        public string ClientId { get; set; }
        public string Topic { get; set; }
        public string EvaluatedTopic { get; set; }
        public MessageStatus Status { get; set; }
        /// <summary>
        /// Left at 0 unless the caller passes totalMs.
        /// </summary>
        public int TotalMilliseconds { get; set; }
    }

    [Topic("xma/ping/{client}", "xma/ping/{ClientId}")]
    public class PingMessage
    {
        public string ClientId { get; set; }
    }

    [Topic("xma/stop-agent/{client}", "xma/stop-agent/{ClientId}")]
    public class StopAgentMessage
    {
        public string ClientId { get; set; }
    }

    [Topic("xma/agent-status")]
    public class AgentStatusMessage
    {
        public string Agent { get; set; }
        public string Version { get; set; }
        public AgentStatus Status { get; set; }
        public string Error { get; set; }
    }

    [Topic("xma/clients")]
    public class GetActiveClientsMessage
    {
    }

    public class GetActiveClientsResult
    {
        public string[] ActiveClients { get; set; }
    }

    /// <summary>
    /// Methods to extend the MessagePriority enum type
    /// </summary>
    public static class MessagePriorityExtensions
    {
        /// <summary>
        /// The cast through byte keeps the enum's number, e.g. a priority whose value is 1 becomes
        /// the quality-of-service level with value 1.
        /// </summary>
        public static System.Net.Mqtt.MqttQualityOfService AsQualityOfService(this MessagePriority priority) =>
            (System.Net.Mqtt.MqttQualityOfService)(byte)priority;
    }
}
