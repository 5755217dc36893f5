/*
 * Registers serializers per message type, given either as a generic argument or a Type, and looks
 * up the serializer for a type.
 */
using System;

namespace Xamarin.Messaging.Client.Serialization
{
    public interface ISerializationManager
    {
        void Register<T>(IMessagingSerializer serializer);

        void Register(Type type, IMessagingSerializer serializer);

        IMessagingSerializer GetSerializer<T>();

        IMessagingSerializer GetSerializer(Type type);
    }
}
