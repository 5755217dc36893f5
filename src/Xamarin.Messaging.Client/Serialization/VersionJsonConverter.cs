using System;
using Newtonsoft.Json;

namespace Xamarin.Messaging.Client.Serialization
{
	/// <summary>
	/// A JSON converter to convert System.Version instances to and from JSON serialized objects.
	/// </summary>
	public class VersionJsonConverter : JsonConverter
	{
		/// <inheritdoc/>
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(Version);
		}

		/// <inheritdoc/>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			Version result = null;
			var value = reader.Value as string;

			if (!string.IsNullOrEmpty(value))
			{
				Version.TryParse(value, out result);
			}

			return result;
		}

		/// <inheritdoc/>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value != null)
			{
				writer.WriteValue(value.ToString());
			}
		}
	}
}
