/*
 * Lets callers connect with a plain-text password by adapting it to the SecureString-producing
 * overload of IMessagingService.ConnectAsync.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Common;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Extensions class to <see cref="MessagingService"/>.
    /// </summary>
    public static class XamarinMessagingExtensions
    {
        /// <summary>
        /// Connect with the specified address and credentials.
        /// </summary>
        /// <param name="messagingService">Messaging service.</param>
        /// <param name="address">Host address.</param>
        /// <param name="user">User.</param>
        /// <param name="password">Password.</param>
        /// <param name="settings">The connection settings.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static Task<ConnectionResult> ConnectAsync(this IMessagingService messagingService, string address, string user, string password, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            // The lambda creates a new read-only SecureString from the password each time it is
            // invoked, and a null password yields null instead of throwing.
            return messagingService.ConnectAsync(address, user, () => password.ToSecureString(), settings, cancellationToken);
        }
    }
}
