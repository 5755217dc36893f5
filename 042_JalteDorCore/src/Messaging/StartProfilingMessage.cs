/*
 * Defines the start-profiling request and the result returned for it; only the request has a Topic
 * attribute, and the result carries a RunId.
 */
namespace JalteDor.Core.Messaging
{
    using Xamarin.Messaging;

    [Topic("xp/{version}/start-profiling")]
	public class StartProfilingMessage
	{
		public int ForwardPort { get; set; }
		public ProfileOptions ProfileOptions { get; set; }
		public bool UseLocalSimulator { get; set; }
	}

	public class StartProfilingResult
	{
		public string Message { get; set; }
		public string RunId { get; set; }
	}
}
