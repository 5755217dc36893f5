/*
 * Adds an overload that takes the password as a plain string and forwards to the service's own
 * ConnectAsync, which expects a SecureString factory instead.
 */
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Xamarin messaging specific extensions.
	/// </summary>
	public static class XamarinMessagingExtensions
	{
		/// <summary>
		/// Connect the Xamarin Messaging Client to the desired endpoint and optionally authenticate with the provided username and password
		/// </summary>
		/// <param name="messagingService">Messaging service.</param>
		/// <param name="address">Address.</param>
		/// <param name="user">User.</param>
		/// <param name="password">Password.</param>
		/// <param name="settings">Connection settings.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		public static Task<ConnectionResult> ConnectAsync (this IMessagingService messagingService, string address, 
			string user, string password, ConnectionSettings settings, CancellationToken cancellationToken)
		{
			// The anonymous delegate captures the plain password and converts it only when the
			// service invokes it, repeating the conversion on each invocation.
			return messagingService.ConnectAsync (address, user, delegate { return password.ToSecureString (); }, settings, cancellationToken);
		}
	}
}
