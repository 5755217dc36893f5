/*
 * Pushes a new "xamarin/xma/reconnection" event on each call, holding only a Succeeded flag.
 * Unlike Connection, it keeps no state between calls.
 */
using Merq;

namespace Xamarin.Messaging.Analytics
{
	internal class Reconnection
	{
		readonly string reconnectionId;

		internal Reconnection(string baseId)
		{
			reconnectionId = $"{baseId}reconnection";
		}

		internal void Report(bool succeeded, IEventStream eventStream)
		{
			var analyticsEvent = new MessagingAnalyticsEvent(reconnectionId);
			analyticsEvent.AddData($"{MessagingAnalytics.GetNamespace(reconnectionId)}.Succeeded", succeeded);
			eventStream.Push(analyticsEvent);
		}
	}
}
