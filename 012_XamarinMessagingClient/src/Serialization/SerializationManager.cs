namespace Xamarin.Messaging.Client.Serialization
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    /// <summary>
    ///     Handles different serializers used by the library
    /// </summary>
    public class SerializationManager : ISerializationManager
    {
        private static readonly Lazy<SerializationManager> defaultInstance;

        private readonly IMessagingSerializer defaultSerializer;
        private readonly ConcurrentDictionary<Type, IMessagingSerializer> extraSerializers;

        static SerializationManager()
        {
            defaultInstance = new Lazy<SerializationManager>(() =>
            {
                SerializationManager sm = new SerializationManager(new BsonSerializer());

                sm.Register<string>(new StringSerializer());
                sm.Register<Exception>(new ExceptionSerializer());

                return sm;
            });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializationManager" /> class.
        /// </summary>
        /// <param name="defaultSerializer">The default serializer.</param>
        public SerializationManager(IMessagingSerializer defaultSerializer)
        {
            this.defaultSerializer = defaultSerializer;
            this.extraSerializers = new ConcurrentDictionary<Type, IMessagingSerializer>();
        }

        /// <summary>
        /// Gets the default instance.
        /// </summary>
        public static SerializationManager Default
        {
            get
            {
                return SerializationManager.defaultInstance.Value;
            }
        }

        /// <summary>
        /// Registers the specified serializer for the provided type..
        /// </summary>
        /// <typeparam name="T">The type to be handled by the serializer.</typeparam>
        /// <param name="serializer">The serializer to handle the serializing and deserializing operationsr.</param>
        public void Register<T>(IMessagingSerializer serializer)
        {
            this.Register(typeof(T), serializer);
        }

        /// <summary>
        /// Registers the specified serializer for the provided type..
        /// </summary>
        /// <param name="type">The type to be handled by the serializer.</param>
        /// <param name="serializer">The serializer to handle the serializing and deserializing operationsr.</param>
        public void Register(Type type, IMessagingSerializer serializer)
        {
            if (this.extraSerializers.Keys.Select(k => k).Any(k => k.IsAssignableFrom(type)))
            {
                return; // duplicated
            }

            this.extraSerializers.TryAdd(type, serializer);
        }

        /// <summary>
        /// Gets the serializer for the specific type.
        /// </summary>
        /// <typeparam name="T">The type to get the serializer for.</typeparam>
        /// <returns>The type serializer.</returns>
        public IMessagingSerializer GetSerializer<T>()
        {
            return this.GetSerializer(typeof(T));
        }

        /// <summary>
        /// Gets the serializer for the specific type.
        /// </summary>
        /// <param name="type">The type to get the serializer for.</param>
        /// <returns>The type serializer.</returns>
        public IMessagingSerializer GetSerializer(Type type)
        {
            // get the first (should be the only) registered serializer that can serialize this type, or the default one
            IMessagingSerializer serializer = this.extraSerializers
                .Where(x => x.Key.IsAssignableFrom(type)).Select(x => x.Value).FirstOrDefault();

            if (serializer == null)
            {
                serializer = this.defaultSerializer;
            }

            return serializer;
        }

        /// <summary>
        /// Deserializes the message.
        /// </summary>
        /// <typeparam name="T">The type to be deserialized.</typeparam>
        /// <param name="buffer">The buffer.</param>
        /// <returns>The deserialized message.</returns>
        public T Deserialize<T>(byte[] buffer)
        {
            IMessagingSerializer serializer = this.GetSerializer<T>();
            return serializer.Deserialize<T>(buffer);
        }

        /// <summary>
        /// Serializes the specified instance.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>A byte array containing the serialized object.</returns>
        public byte[] Serialize(object instance)
        {
            IMessagingSerializer serializer = this.GetSerializer(instance.GetType());
            return serializer.Serialize(instance);
        }
    }
}
