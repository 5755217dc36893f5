/*
 * Recognises an SSH authentication failure caused by rejected credentials by searching the
 * exception message for the exact, case-sensitive text "Permission denied (". Other wording
 * returns false.
 */
using System;
using System.Linq;

namespace Renci.SshNet.Common
{
    public static class Extensions
    {
        public static bool IsPermissionDeniedError (this SshAuthenticationException authenticationEx)
        {
            var isPermissionDenied = authenticationEx.Message.Contains ("Permission denied (");
            return isPermissionDenied;
        }
    }
}
