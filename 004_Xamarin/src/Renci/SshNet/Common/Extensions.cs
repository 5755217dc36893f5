/*
 * Recognises an SSH authentication failure as permission denied by finding "Permission denied ("
 * in its message.
 */
using Renci.SshNet.Common;

namespace Renci.SshNet.Common
{
    public static class Extensions
    {
        public static bool IsPermissionDeniedError(this SshAuthenticationException authenticationEx)
        {
            return authenticationEx.Message.Contains("Permission denied (");
        }
    }
}
