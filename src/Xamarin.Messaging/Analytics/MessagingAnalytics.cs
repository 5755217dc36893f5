/*
 * Builds analytics events whose names all start with "xamarin/xma/" and pushes them to a Merq
 * event stream. Each data key is prefixed with a dotted, title-cased form of the event name. Also
 * holds the shared Connection, Reconnection and Disconnection reporters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Merq;

namespace Xamarin.Messaging.Analytics
{
	public static class MessagingAnalytics
	{
		/// <summary>
		/// Must stay above the three fields that use it: static initializers run in textual order,
		/// so moving it below them would hand them null.
		/// </summary>
		static readonly string baseId = "xamarin/xma/";

		internal static Connection Connection = new Connection(baseId);
		internal static Reconnection Reconnection = new Reconnection(baseId);
		internal static Disconnection Disconnection = new Disconnection(baseId);

		public static void Report(string id, string property, object data, IEventStream eventStream)
		{
			Report(id, new Dictionary<string, object>() { { property, data } }, eventStream);
		}

		public static void Report(string id, IDictionary<string, object> data, IEventStream eventStream)
		{
			// Example: "connection" and "xamarin/xma/connection" both end up as
			// "xamarin/xma/connection", and a key "Step" becomes "Xamarin.Xma.Connection.Step".
			id = id.StartsWith(baseId) ? id.Replace(baseId, string.Empty) : id;
			id = $"{baseId}{id}";

			var analyticsEvent = new MessagingAnalyticsEvent(id);

			foreach(var aggregationData in data)
			{
				analyticsEvent.AddData($"{GetNamespace(id)}.{aggregationData.Key}", aggregationData.Value);
			}

			eventStream.Push(analyticsEvent);
		}

		public static string GetNamespace(string id = null)
		{
			id = id ?? baseId;

			var culture = Thread.CurrentThread.CurrentCulture;
			// Each '/'-separated part is title-cased with the current thread's culture.
			var namespaces = id.Split('/').Select(x => culture.TextInfo.ToTitleCase(x));
			return string.Join(".", namespaces);
		}
	}
}
