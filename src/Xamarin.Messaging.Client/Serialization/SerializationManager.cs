using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Xamarin.Messaging.Client.Serialization
{
	/// <summary>
	/// Manages serialization registered serializers.
	/// </summary>
	public class SerializationManager : ISerializationManager, IMessagingSerializer
	{
		private static readonly Lazy<SerializationManager> defaultInstance = new Lazy<SerializationManager>(() =>
		{
			var result = new SerializationManager(new BsonSerializer());
			result.Register<string>(new StringSerializer());
			result.Register<Exception>(new ExceptionSerializer());
			return result;
		});

		private readonly IMessagingSerializer defaultSerializer;
		private readonly ConcurrentDictionary<Type, IMessagingSerializer> extraSerializers;

		/// <summary>
		/// Constructs a serialization manager with a specific default serializer.
		/// </summary>
		/// <param name="defaultSerializer">Serializer to use when no others are registered for a given type.</param>
		public SerializationManager(IMessagingSerializer defaultSerializer)
		{
			this.defaultSerializer = defaultSerializer;
			this.extraSerializers = new ConcurrentDictionary<Type, IMessagingSerializer>();
		}

		/// <summary>
		/// Gets a serialization manager created only using the default BSON serializer.
		/// </summary>
		public static SerializationManager Default
		{
			get { return defaultInstance.Value; }
		}

		/// <summary>
		/// Registers a new serializer for use with a given type.
		/// </summary>
		/// <typeparam name="T">Type this serializer should be used with (and subclasses if supported).</typeparam>
		/// <param name="serializer">The serializer to use for a type.</param>
		public void Register<T>(IMessagingSerializer serializer)
		{
			this.Register(typeof(T), serializer);
		}
	
		/// <summary>
		/// Registers a new serializer for use with a given type.
		/// </summary>
		/// <param name="type">Type this serializer should be used with (and subclasses if supported).</param>
		/// <param name="serializer">The serializer to use for a type.</param>
		public void Register(Type type, IMessagingSerializer serializer)
		{
			if (extraSerializers.Select(x => x.Key).Any(k => k == type))
				return;

			extraSerializers.TryAdd(type, serializer);
		}

		/// <summary>
		/// Gets a serializer for a given type.
		/// </summary>
		/// <typeparam name="T">Type to get serializer for.</typeparam>
		/// <returns>Serializer to use for this type.</returns>
		public IMessagingSerializer GetSerializer<T>()
		{
			return GetSerializer(typeof(T));
		}
	
		/// <summary>
		/// Gets a serializer for a given type.
		/// </summary>
		/// <param name="type">Type to get serializer for.</param>
		/// <returns>Serializer to use for this type.</returns>
		public IMessagingSerializer GetSerializer(Type type)
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				IMessagingSerializer exact;
				if (extraSerializers.TryGetValue(t, out exact))
					return exact;
			}

			var candidate = extraSerializers.Where(x => x.Key.IsAssignableFrom(type))
				.Select(x => x.Value)
				.FirstOrDefault();

			if (candidate == null)
				candidate = defaultSerializer;

			return candidate;
		}

		/// <inheritdoc />
		public T Deserialize<T>(byte[] buffer)
		{
			var serializer = GetSerializer<T>();
			return serializer.Deserialize<T>(buffer);
		}

		/// <inheritdoc />
		public byte[] Serialize(object instance)
		{
			var serializer = this.GetSerializer(instance.GetType());
			return serializer.Serialize(instance);
		}
	}
}
