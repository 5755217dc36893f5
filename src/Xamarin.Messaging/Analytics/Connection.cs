/*
 * Gathers one connection attempt into a single analytics event. Begin starts a timer and records
 * four flags; Aggregate, StepFailed, Failed and Succeeded add further keys; End pushes the event
 * and clears it. Data calls made before Begin or after End do nothing, because each goes through a
 * null check on the current event.
 */
using System.Diagnostics;
using System.Linq;
using Merq;

namespace Xamarin.Messaging.Analytics
{
	internal class Connection : IMessagingAnalyticsAggregator
	{
		readonly string connectionId;
		readonly Stopwatch timer;
		/// <summary>
		/// Null outside a Begin–End pair, so a later Begin always starts a fresh event with a new
		/// Id.
		/// </summary>
		MessagingAnalyticsEvent analyticsEvent = null;

		internal Connection(string baseId)
		{
			connectionId = $"{baseId}connection";
			timer = new Stopwatch();
		}

		internal void Begin(bool silent, bool manual, bool knownServer, bool localServer)
		{
			// A second Begin without End replaces any pending event, which is then never pushed.
			timer.Restart();

			analyticsEvent = new MessagingAnalyticsEvent(connectionId);
			analyticsEvent.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Silent", silent);
			analyticsEvent.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Manual", manual);
			analyticsEvent.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.KnownServer", knownServer);
			analyticsEvent.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.LocalServer", localServer);
		}

		public void Aggregate(string property, object data)
		{
			analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.{property}", data);
		}

		internal void StepFailed(string step, string reason = null, System.Exception ex = null)
		{
			analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Step", step);
			if (!string.IsNullOrEmpty(reason))
			{
				analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Reason", reason);
			}

			// With a null or empty reason the text reads "X failed due to " with nothing after it,
			// because interpolating null yields an empty string.
			Failed($"{step} failed due to {reason}", ex);
		}

		internal void Failed(string message = null, System.Exception ex = null)
		{
			timer.Stop();
			if (!string.IsNullOrEmpty(message))
			{
				analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Error", message);
			}

			if (ex != null)
			{
				if (analyticsEvent != null)
				{
					analyticsEvent.Fault = ex;
				}
			}
			// AddData keeps the first value stored for a key, so whichever of Failed or Succeeded
			// runs first decides the recorded outcome.
			analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Succeeded", false);
		}

		internal void Succeeded()
		{
			timer.Stop();
			analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.Succeeded", true);
			analyticsEvent?.AddData($"{MessagingAnalytics.GetNamespace(connectionId)}.TimeEllapsedSeconds", (int)timer.Elapsed.TotalSeconds);
		}

		internal void End(IEventStream eventStream)
		{
			if (analyticsEvent != null && analyticsEvent.Data.Any())
			{
				eventStream.Push(analyticsEvent);
				analyticsEvent = null;
			}
		}
	}
}
