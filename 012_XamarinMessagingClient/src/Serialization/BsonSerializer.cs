namespace Xamarin.Messaging.Client.Serialization
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Bson;

    /// <summary>
    ///     Serializes and deserializes information using BSON format.
    /// </summary>
    public class BsonSerializer : IMessagingSerializer
    {
        private readonly JsonSerializer serializer;

        /// <summary>
        ///     Initializes a new instance of the <see cref="BsonSerializer" /> class.
        /// </summary>
        public BsonSerializer()
        {
            this.serializer = new JsonSerializer();
            this.serializer.TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            this.serializer.Converters.Add(new VersionJsonConverter());
        }

        /// <summary>
        /// Deserializes a method.
        /// </summary>
        /// <param name="buffer">The buffer containing the data to be deserialized.</param>
        /// <typeparam name="T">The object to be deserialized.</typeparam>
        /// <returns>Returns the object back.</returns>
        public T Deserialize<T>(Byte[] buffer)
        {
            using (MemoryStream stream = new MemoryStream(buffer))
            using (BsonReader reader = new BsonReader(stream))
            {
                return this.serializer.Deserialize<T>(reader);
            }
        }

        /// <summary>
        ///     Serializes an object into a byte array.
        /// </summary>
        /// <param name="instance">The object to be serialized.</param>
        /// <returns>A byte array containing the serialized object.</returns>
        public Byte[] Serialize(object instance)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BsonWriter writer = new BsonWriter(stream))
            {
                this.serializer.Serialize(writer, instance);
                return stream.ToArray();
            }
        }
    }
}
