/*
 * Converts any object to a byte array and byte arrays back to typed instances.
 */
namespace Xamarin.Messaging.Client.Serialization
{
    public interface IMessagingSerializer
    {
        T Deserialize<T>(byte[] buffer);

        byte[] Serialize(object instance);
    }
}
