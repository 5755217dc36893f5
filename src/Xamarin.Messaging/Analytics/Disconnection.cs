/*
 * Pushes one "xamarin/xma/disconnection" event per call with a single Reason entry. A null reason
 * is stored as a null value.
 */
using Merq;

namespace Xamarin.Messaging.Analytics
{
	internal class Disconnection
	{
		readonly string disconnectionId;

		internal Disconnection(string baseId)
		{
			disconnectionId = $"{baseId}disconnection";
		}

		internal void Report(string reason, IEventStream eventStream)
		{
			var analyticsEvent = new MessagingAnalyticsEvent(disconnectionId);
			analyticsEvent.AddData($"{MessagingAnalytics.GetNamespace(disconnectionId)}.Reason", reason);
			eventStream.Push(analyticsEvent);
		}
	}
}
