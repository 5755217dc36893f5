// Stand-in for the System.Net.Mqtt library (not served by any package registry): the message,
// credential, last-will, configuration and disconnection types the messaging code uses.
using System.Text;

namespace System.Net.Mqtt
{
    public enum MqttQualityOfService : byte
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }

    public class MqttApplicationMessage
    {
        public MqttApplicationMessage(string topic, byte[] payload)
        {
            Topic = topic;
            Payload = payload;
        }

        public string Topic { get; }

        public byte[] Payload { get; }
    }

    public class MqttClientCredentials
    {
        public MqttClientCredentials(string clientId, string userName = null, string password = null)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
        }

        public string ClientId { get; }

        public string UserName { get; }

        public string Password { get; }
    }

    public class MqttLastWill
    {
        public MqttLastWill(string topic, MqttQualityOfService qualityOfService, bool retain, string message)
        {
            Topic = topic;
            QualityOfService = qualityOfService;
            Retain = retain;
            Payload = Encoding.UTF8.GetBytes(message ?? string.Empty);
        }

        public string Topic { get; }

        public MqttQualityOfService QualityOfService { get; }

        public bool Retain { get; }

        public byte[] Payload { get; }
    }

    public class MqttConfiguration
    {
        public int Port { get; set; } = 1883;

        public int BufferSize { get; set; } = 8192;

        public ushort KeepAliveSecs { get; set; } = 0;

        public int WaitTimeoutSecs { get; set; } = 5;

        public MqttQualityOfService MaximumQualityOfService { get; set; } = MqttQualityOfService.AtLeastOnce;

        /// <summary>
        /// No stub reads this: the stub topic evaluator matches wildcard filters even when it is
        /// false, whereas the library's evaluator rejects such filters then.
        /// </summary>
        public bool AllowWildcardsInTopicFilters { get; set; } = true;
    }

    public enum DisconnectedReason
    {
        SelfDisconnected,
        RemoteDisconnected,
        Error
    }

    public class MqttEndpointDisconnected
    {
        public MqttEndpointDisconnected(DisconnectedReason reason, string message = null)
        {
            Reason = reason;
            Message = message;
        }

        public DisconnectedReason Reason { get; }

        public string Message { get; }
    }

    public class MqttException : Exception
    {
        public MqttException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class MqttClientException : MqttException
    {
        public MqttClientException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
