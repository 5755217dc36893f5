/*
 * Carries the payload bytes of a test response.
 */
namespace Xamarin.Messaging
{
    public class TestResult
    {
        public byte[] Data { get; set; }
    }
}
