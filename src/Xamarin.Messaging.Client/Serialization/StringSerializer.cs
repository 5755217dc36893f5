using System;
using System.Text;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client.Serialization
{
	/// <summary>
	/// Serializes and deserialized strings.
	/// </summary>
	public class StringSerializer : IMessagingSerializer
	{
		/// <summary>
		/// Deserializes a buffer containing the string.
		/// </summary>
		/// <typeparam name="T">Type of string (must be string).</typeparam>
		/// <param name="buffer">Buffer to get string from.</param>
		/// <returns>Deserialized string.</returns>
		/// <exception cref="MessagingException">Thrown if type parameter is not string.</exception>
		public T Deserialize<T>(byte[] buffer)
		{
			Validate(typeof(T));
			return (T)Convert.ChangeType(Encoding.UTF8.GetString(buffer), typeof(T));
		}

		/// <summary>
		/// Serializes a string into a buffer.
		/// </summary>
		/// <param name="instance">Instance of string to serialize.</param>
		/// <returns>Buffer containing serialized string.</returns>
		/// <exception cref="MessagingException">Thrown if instance is not a string.</exception>
		public byte[] Serialize(object instance)
		{
			Validate(instance.GetType());
			return Encoding.UTF8.GetBytes(instance.ToString());
		}

		private static void Validate(Type type)
		{
			if (typeof(string) != type)
			{
				throw new MessagingException(string.Format(Resources.StringSerializer_InvalidType, type));
			}
		}
	}
}
