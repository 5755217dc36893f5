/*
 * A two-state connection flag; Connected is the default value, zero.
 */
namespace Xamarin.Messaging
{
    public enum ClientStatus
    {
        Connected,
        Disconnected
    }
}
