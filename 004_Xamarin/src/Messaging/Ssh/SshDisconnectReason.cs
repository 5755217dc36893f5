/*
 * Distinguishes an Unexpected SSH disconnect from a Disconnection reason.
 */
namespace Xamarin.Messaging.Ssh
{
    public enum SshDisconnectReason
    {
        Unexpected,
        Disconnection
    }
}
