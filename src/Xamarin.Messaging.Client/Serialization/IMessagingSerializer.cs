namespace Xamarin.Messaging.Client.Serialization
{
    /// <summary>
    ///     Abstraction of the serializer layer
    /// </summary>
    public interface IMessagingSerializer
    {
        /// <summary>
        ///     Deserializes a type from a byte array representation
        /// </summary>
        /// <typeparam name="T">Type of the deserialized returned object</typeparam>
        /// <param name="buffer">Buffer containing the bytes to get delivered and create a new instance of T</param>
        /// <returns>New created instance of T</returns>
        T Deserialize<T>(byte[] buffer);
        
        /// <summary>
        ///     Serializes an instance of any type into a byte array
        /// </summary>
        /// <param name="instance">Instance of the object to serialize</param>
        /// <returns>Serialized byte array</returns>
        byte[] Serialize(object instance);
    }
}
