/*
 * Named analytics event with a fresh GUID Id and a property bag that accepts each key once; a
 * later value for an existing key is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Messaging.Analytics
{
	public class MessagingAnalyticsEvent
	{
		readonly IDictionary<string, object> properties;

		public MessagingAnalyticsEvent(string name)
		{
			Name = name;
			Id = Guid.NewGuid().ToString();
			properties = new Dictionary<string, object>();
		}

		public string Id { get; }
		public string Name { get; set; }

		/// <summary>
		/// Every get returns a new read-only wrapper over the live dictionary, so it reflects later
		/// AddData calls.
		/// </summary>
		public IReadOnlyDictionary<string, object> Data
		{
			get { return new ReadOnlyDictionary<string, object>(properties); }
		}

		public Exception Fault { get; set; }

		public void AddData(string property, object data)
		{
			if (properties.ContainsKey(property))
			{
				return;
			}

			properties.Add(property, data);
		}
	}
}
