namespace Xamarin.Messaging.Client.Serialization
{
    using System;
    using System.Text;
    using Exceptions;
    using Properties;

    /// <summary>
    /// Serializes and deserializes string types.
    /// </summary>
    public class StringSerializer : IMessagingSerializer
    {
        /// <summary>
        /// Deserializes a method.
        /// </summary>
        /// <param name="buffer">The buffer containing the data to be deserialized.</param>
        /// <typeparam name="T">The object to be deserialized.</typeparam>
        /// <returns>Returns the object back.</returns>
        public T Deserialize<T>(Byte[] buffer)
        {
            Validate(typeof(T));
            return (T)Convert.ChangeType(Encoding.UTF8.GetString(buffer), typeof(T));
        }

        /// <summary>
        ///     Serializes an object into a byte array.
        /// </summary>
        /// <param name="instance">The object to be serialized.</param>
        /// <returns>A byte array containing the serialized object.</returns>
        public Byte[] Serialize(object instance)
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
