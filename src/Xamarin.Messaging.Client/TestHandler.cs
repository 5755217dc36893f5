/*
 * Replies to a test request after waiting DelayResponse, with a zero-filled byte array of
 * ResponsePayloadSize bytes; a negative size throws.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class TestHandler : RequestHandler<TestMessage, TestResult>
    {
        protected override async Task<TestResult> ExecuteAsync(TestMessage message)
        {
            await Task.Delay(message.DelayResponse);

            var result = new TestResult();
            result.Data = new byte[message.ResponsePayloadSize];

            return result;
        }
    }
}
