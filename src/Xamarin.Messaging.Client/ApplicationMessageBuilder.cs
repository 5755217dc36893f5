/*
 * Builds outgoing MQTT application messages through fluent setters that store the topic, sender,
 * correlation id and content in fields until GetMessage serializes them. GetMessage frames the
 * data as a 4-byte header length, the serialized PayloadHeader, a 4-byte payload length and the
 * serialized content. ApplicationMessageExtensions reads this same layout back. State is not
 * cleared after GetMessage, so a reused builder keeps its earlier values.
 */
using System;
using System.Collections.Generic;
using System.Net.Mqtt;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
    public class ApplicationMessageBuilder : IApplicationMessageBuilder
    {
        private readonly IMessagingSerializer serializer;

        private string topic;
        private string senderId;
        /// <summary>
        /// Stays Guid.Empty unless BuildCorrelationId is called; receivers treat an empty id as a
        /// plain message and a non-empty id as a request.
        /// </summary>
        private Guid correlationId;
        private object content;
        private string payloadTypeName;

        public ApplicationMessageBuilder(IMessagingSerializer serializer)
        {
            this.serializer = serializer;
        }

        public IApplicationMessageBuilder BuildTopic(string topic)
        {
            this.topic = topic;
            return this;
        }

        public IApplicationMessageBuilder BuildSenderId(string senderId)
        {
            this.senderId = senderId;
            return this;
        }

        public IApplicationMessageBuilder BuildCorrelationId(Guid correlationId)
        {
            this.correlationId = correlationId;
            return this;
        }

        public IApplicationMessageBuilder BuildContent(object content)
        {
            // Null content becomes a bare object so a type name is always available; the header
            // then names System.Object.
            this.content = content ?? new object();
            this.payloadTypeName = this.content.GetType().FullName;
            return this;
        }

        public MqttApplicationMessage GetMessage()
        {
            if (string.IsNullOrEmpty(topic))
            {
                throw new MessagingException(Properties.Resources.ApplicationMessageBuilder_TopicRequired);
            }

            if (string.IsNullOrEmpty(senderId))
            {
                throw new MessagingException(Properties.Resources.ApplicationMessageBuilder_SenderIdRequired);
            }

            var header = new PayloadHeader
                {
                    SenderId = senderId,
                    CorrelationId = correlationId,
                    PayloadTypeName = payloadTypeName
                };

            var serializedHeader = this.serializer.Serialize(header);
            var serializedPayload = this.serializer.Serialize(content);

            var serializedContent = new List<byte>();
            // Example: a 10-byte header and a 20-byte payload give 4+10+4+20 = 38 bytes, with the
            // payload starting at offset 18. BitConverter writes the lengths in the platform byte
            // order, and the reader uses the same order.
            serializedContent.AddRange(BitConverter.GetBytes(serializedHeader.Length));
            serializedContent.AddRange(serializedHeader);
            serializedContent.AddRange(BitConverter.GetBytes(serializedPayload.Length));
            serializedContent.AddRange(serializedPayload);

            return new MqttApplicationMessage(topic, serializedContent.ToArray());
        }
    }
}
