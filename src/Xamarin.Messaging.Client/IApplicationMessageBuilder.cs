using System;
using System.Net.Mqtt;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     An interface to build an <see cref="MqttApplicationMessage"/>
    /// </summary>
    public interface IApplicationMessageBuilder
    {
        /// <summary>
        ///     Build and set the topic on the message
        /// </summary>
        /// <param name="topic">Topic to set</param>
        IApplicationMessageBuilder BuildTopic(string topic);
        
        /// <summary>
        ///     Build and set the sender id on the message
        /// </summary>
        /// <param name="senderId">Sender id to set</param>
        IApplicationMessageBuilder BuildSenderId(string senderId);

        /// <summary>
        ///     Build and set the correlation id on the message
        /// </summary>
        /// <param name="correlationId">Correlation id for this message</param>
        IApplicationMessageBuilder BuildCorrelationId(Guid correlationId);

        /// <summary>
        ///     Build and set the content on the message
        /// </summary>
        /// <param name="content">Content of the message</param>
        IApplicationMessageBuilder BuildContent(object content);

        /// <summary>
        ///     Get the resulting message
        /// </summary>
        /// <returns>MQTT application (transport level) message</returns>
        MqttApplicationMessage GetMessage();
    }
}
