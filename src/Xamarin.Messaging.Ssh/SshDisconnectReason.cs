/*
 * Tells an unexpected SSH loss apart from an ordinary Disconnection.
 */
namespace Xamarin.Messaging.Ssh
{
	public enum SshDisconnectReason
	{
		Unexpected,
		Disconnection
	}
}
