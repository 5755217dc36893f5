/*
 * Selects which direction a port forward runs in the port forwarder calls.
 */
namespace Xamarin.Messaging.Ssh
{
    public enum ForwardedPortType
    {
        Local,
        Remote
    }
}
