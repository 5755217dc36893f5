/*
 * TestMessage is a test request whose publish topic is filled from ClientName. It carries a
 * response delay, a zero-filled payload of the requested size and a requested response payload
 * size.
 */
namespace Xamarin.Messaging
{
    [Topic("xma/test/{agent}", "xma/test/{ClientName}")]
    public class TestMessage
    {
        public const string MqttTopic = "xma/test/mqtt";
        public const int DefaultDelayResponse = 500;

        public TestMessage()
        {
        }

        public TestMessage(int delayResponse, int payloadSize = 0, int responsePayloadSize = 0)
        {
            DelayResponse = delayResponse;
            // A payload size of 0 gives an empty array, while the parameterless constructor leaves
            // Data null.
            Data = new byte[payloadSize];
            ResponsePayloadSize = responsePayloadSize;
        }

        public string ClientName { get; set; }
        public int DelayResponse { get; set; }
        public byte[] Data { get; set; }
        public int ResponsePayloadSize { get; set; }
    }
}
