/*
 * Converts objects to and from BSON bytes through one Json.NET serializer that the constructor
 * configures once with simple assembly names and a converter for Version values.
 */
using System.IO;
using System.Runtime.Serialization.Formatters;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Serialization;

namespace Xamarin.Messaging.Client.Serialization
{
	/// <summary>
	/// Serializes messages using BSON (binary JSON).
	/// </summary>
	public class BsonSerializer : IMessagingSerializer
	{
		private readonly JsonSerializer serializer;

		/// <summary>
		/// Constructs a new BSON serializer.
		/// </summary>
		public BsonSerializer()
		{
			this.serializer = new JsonSerializer()
			{
				TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple
			};

			// Version values are written as their ToString text and read back with
			// Version.TryParse, so unparsable text comes back as null.
			serializer.Converters.Add(new VersionJsonConverter());
		}
	
		/// <inheritdoc/>
		public T Deserialize<T>(byte[] buffer)
		{
			// The buffer is read as the BSON that Serialize produces.
			using (var stream = new MemoryStream(buffer))
			using (var reader = new BsonReader(stream))
			{
				return serializer.Deserialize<T>(reader);
			}
		}

		/// <inheritdoc/>
		public byte[] Serialize(object instance)
		{
			using (var ms = new MemoryStream())
			using (var writer = new BsonWriter(ms))
			{
				serializer.Serialize(writer, instance);
				return ms.ToArray();
			}
		}
	}
}
