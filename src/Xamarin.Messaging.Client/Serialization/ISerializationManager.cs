using System;

namespace Xamarin.Messaging.Client.Serialization
{
    /// <summary>
    ///     A serializer manager
    /// </summary>
    /// <remarks>
    ///     This object configures the currently registered serializers and seamlessly 
    ///     retrieves the correct one for any type.
    /// </remarks>
    public interface ISerializationManager
    {
        /// <summary>
        ///     Registers an <see cref="IMessagingSerializer"/> to be used when trying to serialize an object of
        ///     a certain <see cref="Type"/>
        /// </summary>
        /// <typeparam name="T">Type of the serializer to use</typeparam>
        /// <param name="serializer">Serializer implementation to use when serializing instances of type T</param>
        /// <remarks>
        ///     The precedence rules when deciding what serializer to use are as follow:
        ///     1) A serilizer specifically registered to the object type T
        ///         1.1) A serilizer registered to the exact type
        ///         1.2) The serializer registred to an interface the type implements closest to the
        ///             more derived one.
        ///     2) If the type is an array type, then use the serializer registered for the element type.
        ///     3) the fallback serializer (json serializer)
        /// </remarks>
        void Register<T>(IMessagingSerializer serializer);

        /// <summary>
        ///     Registers an <see cref="IMessagingSerializer"/> to be used when trying to serialize an object of
        ///     a certain <see cref="Type"/>
        /// </summary>
        /// <param name="type">Type of the serializer to use</param>
        /// <param name="serializer">Serializer implementation to use when serializing instances of type T</param>
        /// <remarks>
        ///     The precedence rules when deciding what serializer to use are as follow:
        ///     1) A serilizer specifically registered to the object type T
        ///         1.1) A serilizer registered to the exact type
        ///         1.2) The serializer registred to an interface the type implements closest to the
        ///             more derived one.
        ///     2) If the type is an array type, then use the serializer registered for the element type.
        ///     3) the fallback serializer (json serializer)
        /// </remarks>
        void Register(Type type, IMessagingSerializer serializer);
        
        /// <summary>
        ///     Gets the registered serializer for any type based on precedence rules
        /// </summary>
        /// <typeparam name="T">Type of the object to serialize</typeparam>
        /// <remarks>
        ///     The precedence rules when deciding what serializer to use are as follow:
        ///     1) A serilizer specifically registered to the object type T
        ///         1.1) A serilizer registered to the exact type
        ///         1.2) The serializer registred to an interface the type implements closest to the
        ///             more derived one.
        ///     2) If the type is an array type, then use the serializer registered for the element type.
        ///     3) the fallback serializer (json serializer)
        /// </remarks>
        /// <returns></returns>
        IMessagingSerializer GetSerializer<T>();
        
        /// <summary>
        ///     Gets the registered serializer for any type based on precedence rules
        /// </summary>
        /// <param name="type">Type of the object to serialize</param>
        /// <remarks>
        ///     The precedence rules when deciding what serializer to use are as follow:
        ///     1) A serilizer specifically registered to the object type T
        ///         1.1) A serilizer registered to the exact type
        ///         1.2) The serializer registred to an interface the type implements closest to the
        ///             more derived one.
        ///     2) If the type is an array type, then use the serializer registered for the element type.
        ///     3) the fallback serializer (json serializer)
        /// </remarks>
        /// <returns></returns>
        IMessagingSerializer GetSerializer(Type type);
    }
}
