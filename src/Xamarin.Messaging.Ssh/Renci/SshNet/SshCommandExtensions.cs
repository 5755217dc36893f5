/*
 * Turns a finished SSH.NET command into either success or an exception, using only its exit status
 * and error text. An exit status of zero is success and does nothing. Status 112 raises
 * UserNotLoggedInException. Any other non-zero status raises SshCommandException. Both exceptions
 * carry the status in ErrorCode.
 */
using System;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Renci.SshNet
{
    internal static class SshCommandExtensions
    {
        /// <summary>
        /// Exit status given its own exception type. It is tested before the generic branch, so it
        /// never falls through to SshCommandException.
        /// </summary>
        private const int UserMustBeLoggedInErrorCode = 112;

        internal static bool Succeeded (this SshCommand command)
        {
            return command.ExitStatus == 0;
        }

        internal static void ThrowIfError (this SshCommand command)
        {
            if (Succeeded (command))
                return;

            if (command.ExitStatus == UserMustBeLoggedInErrorCode) {
                var userNotLoggedInError =
                    Resources.SshCommandExtensions_UserNotLoggedInError;
                throw new UserNotLoggedInException (userNotLoggedInError) { ErrorCode = command.ExitStatus };
            }

            // When the command wrote nothing to its error stream, the message comes from the
            // default resource format with the status filled in. For example, status 2 with empty
            // Error gives that default text with 2 inserted.
            var error = String.IsNullOrEmpty (command.Error)
                ? String.Format (Resources.SshCommandExtensions_DefaultError, command.ExitStatus)
                : command.Error;
            throw new SshCommandException (error) { ErrorCode = command.ExitStatus };
        }
    }
}
