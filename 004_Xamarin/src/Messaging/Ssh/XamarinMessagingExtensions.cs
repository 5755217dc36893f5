/*
 * Lets callers connect with a plain password, which is wrapped in a factory that builds a
 * read-only SecureString each time it is called.
 */
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    public static class XamarinMessagingExtensions
    {
        public static Task<ConnectionResult> ConnectAsync(this IMessagingService messagingService, string address, string user, string password, ConnectionSettings settings, CancellationToken cancellationToken)
        {
            return messagingService.ConnectAsync(address, user, () => password.ToSecureString(), settings, cancellationToken);
        }
    }
}
