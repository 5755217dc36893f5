/*
 * Builder that assembles an ApplicationMessage from the topic, sender id, correlation id and
 * content set by the Build methods. GetMessage then serializes a PayloadHeader and the content
 * into one length-prefixed payload. Topic and sender id are required, and the correlation id stays
 * Guid.Empty if never set. The same message object is reused, so each GetMessage call overwrites
 * its payload and returns the same instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Mqtt.Client;

using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client
{
    public class ApplicationMessageBuilder : IApplicationMessageBuilder
    {
        private readonly IMessagingSerializer serializer;
        private readonly ApplicationMessage message;

        private string senderId;
        private Guid correlationId;
        private object content;
        private string payloadTypeName;

        public ApplicationMessageBuilder(IMessagingSerializer serializer)
        {
            this.serializer = serializer;
            message = new ApplicationMessage();
        }

        public void BuildTopic(string topic)
        {
            message.Topic = topic;
        }

        public void BuildSenderId(string senderId)
        {
            this.senderId = senderId;
        }

        public void BuildCorrelationId(Guid correlationId)
        {
            this.correlationId = correlationId;
        }

        /// <summary>
        /// Null content becomes a bare object so a payload is still produced, and its type name is
        /// then System.Object. The type name is the full name without the assembly, which readers
        /// compare against typeof(T).FullName.
        /// </summary>
        public void BuildContent(object content)
        {
            this.content = content ?? new object();
            payloadTypeName = this.content.GetType().FullName;
        }

        public ApplicationMessage GetMessage()
        {
            if (string.IsNullOrEmpty(message.Topic))
            {
                throw new MessagingException(Resources.ApplicationMessageBuilder_TopicRequired);
            }

            if (string.IsNullOrEmpty(senderId))
            {
                throw new MessagingException(Resources.ApplicationMessageBuilder_SenderIdRequired);
            }

            var header = new PayloadHeader
                         {
                             SenderId = senderId,
                             CorrelationId = correlationId,
                             PayloadTypeName = payloadTypeName
                         };

            var headerBytes = serializer.Serialize(header);
            var serializedContent = serializer.Serialize(content);

            // Construct the complete payload using the following schema:
            // [length of the serialized message envelope][serialized message envelope][length of the serialized content][serialized message content]
            var payload = new List<byte>();
            // BitConverter writes each length as a 4-byte Int32 in the machine's byte order. For
            // example, a 40-byte header and 12-byte content give 4+40+4+12 = 60 bytes, with the
            // content starting at offset 48.
            payload.AddRange(BitConverter.GetBytes(headerBytes.Length));
            payload.AddRange(headerBytes);
            payload.AddRange(BitConverter.GetBytes(serializedContent.Length));
            payload.AddRange(serializedContent);

            message.Payload = payload.ToArray();

            return message;
        }
    }
}
