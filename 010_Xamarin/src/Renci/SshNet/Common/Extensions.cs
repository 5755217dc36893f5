/*
 * Classifies an SSH.NET authentication failure as a permission-denied rejection by looking for a
 * fixed substring in its message.
 */
using System;
using Renci.SshNet.Common;

namespace Renci.SshNet.Common
{
    /// <summary>
    /// <see cref="SshAuthenticationException"/>  class methods extensions class.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Determines whether the specified authentication exception is caused by permission denied.
        /// </summary>
        public static bool IsPermissionDeniedError(this SshAuthenticationException authenticationEx)
        {
            // Case-sensitive ordinal match on the message text; any other wording returns false.
            return authenticationEx.Message.Contains("Permission denied (");
        }
    }
}
