/*
 * Lists the two ways IPortForwarder can forward a port; Local is its default.
 */
namespace Xamarin.Messaging.Ssh
{
	public enum ForwardedPortType
	{
		Local,
		Remote
	}
}
