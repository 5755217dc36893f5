/*
 * AsMessagingDefault changes the given MQTT configuration in place: a 128 KiB (131072-byte)
 * buffer, keep-alive set to 0, and a 10-second wait timeout. It returns the same instance so that
 * the call can be chained.
 */
namespace System.Net.Mqtt
{
    public static class ProtocolConfigurationExtensions
    {
        public static MqttConfiguration AsMessagingDefault(this MqttConfiguration configuration)
        {
            configuration.BufferSize = 128 * 1024;
            configuration.KeepAliveSecs = 0;
            configuration.WaitTimeoutSecs = 10;

            return configuration;
        }
    }
}
