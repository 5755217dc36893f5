/*
 * Turns SSH.NET command results into pass/fail checks and typed exceptions, and waits up to a
 * timeout for interactive shell output to match a regex.
 */
using System;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Renci.SshNet
{
    internal static class SshCommandExtensions
    {
        /// <summary>
        /// ThrowIfError treats this exit status as the remote user not being logged in and maps it
        /// to UserNotLoggedInException.
        /// </summary>
        private const int UserMustBeLoggedInErrorCode = 112;

        internal static bool Succeeded(this SshCommand command)
        {
            return command.ExitStatus == 0;
        }

        internal static void ThrowIfError(this SshCommand command)
        {
            if (command.Succeeded())
            {
                return;
            }

            if (command.ExitStatus == UserMustBeLoggedInErrorCode)
            {
                throw new UserNotLoggedInException(Resources.SshCommandExtensions_UserNotLoggedInError) { ErrorCode = command.ExitStatus };
            }

            // Uses the command's stderr text; when that is empty, the message is a formatted
            // default that contains the exit status.
            string error = string.IsNullOrEmpty(command.Error) ?
                string.Format(Resources.SshCommandExtensions_DefaultError, command.ExitStatus) :
                command.Error;

            throw new SshCommandException(error) { ErrorCode = command.ExitStatus };
        }

        internal static string ExpectOrFail(this ShellStream shell, Regex regex)
        {
            // Uses a five-second wait.
            return shell.ExpectOrFail(regex, TimeSpan.FromSeconds(5));
        }

        internal static string ExpectOrFail(this ShellStream shell, Regex regex, TimeSpan timeout)
        {
            string result = shell.Expect(regex, timeout);

            if (result == null)
            {
                // The shell is disposed before the throw, so a caller that catches the timeout
                // cannot keep using that stream.
                shell.Dispose();

                throw new TimeoutException(
                    string.Format(
                        Resources.SshCommandExtensions_ShellStreamError,
                        regex.ToString()));
            }

            return result;
        }
    }
}
