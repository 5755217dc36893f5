/*
 * Helpers around SSH.NET commands and interactive shells. They turn a finished SshCommand's exit
 * status into a boolean or a typed exception, and they wait on a ShellStream for output matching a
 * regex, raising a TimeoutException when none arrives. ThrowIfError builds on Succeeded, and the
 * one-argument ExpectOrFail forwards to the timed overload.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Messaging.Ssh.Properties;

namespace Renci.SshNet
{
    /// <summary>
    /// <see cref="ShellStream"/>  class methods extensions class.
    /// </summary>
    static class SshCommandExtensions
    {
        /// <summary>
        /// Defines the error code for when a non-root user (regular user) invokes an operation without being logged in.
        /// </summary>
        private const int UserMustBeLoggedInErrorCode = 112;

        /// <summary>
        /// Returns true if the command's exit status is 0.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>True if the command exit status is 0</returns>
        internal static bool Succeeded(this SshCommand command)
        {
            // Only exit status 0 counts as success; every other value is a failure, including the
            // not-logged-in code.
            return command.ExitStatus == 0;
        }

        /// <summary>
        /// Throws a <see cref="SshCommandException"/> if the command has failed to completed.
        /// </summary>
        /// <param name="command"></param>
        /// <exception cref="Xamarin.Messaging.Ssh.Exceptions.UserNotLoggedInException">The non-root user tried to perform an operation without being logged in.</exception>
        /// <exception cref="Xamarin.Messaging.Ssh.Exceptions.SshCommandException">The command failed to complete.</exception>
        internal static void ThrowIfError(this SshCommand command)
        {
            if (command.Succeeded())
            {
                // Command succeeded with no errors
                return;
            }

            // The not-logged-in code is checked before the generic failure, so callers can catch
            // UserNotLoggedInException on its own; both exception types carry the raw exit status
            // in ErrorCode.
            if (command.ExitStatus == UserMustBeLoggedInErrorCode)
            {
                throw new Xamarin.Messaging.Ssh.Exceptions.UserNotLoggedInException(Resources.SshCommandExtensions_UserNotLoggedInError)
                {
                    ErrorCode = command.ExitStatus
                };
            }

            string defaultError = String.Format(Resources.SshCommandExtensions_DefaultError, command.ExitStatus);
            // The command's own error output wins when it has text. Otherwise the default message
            // is used: exit status 2 with an empty Error gives the default message formatted with
            // 2.
            string error = String.IsNullOrEmpty(command.Error) ? defaultError : command.Error;
            throw new Xamarin.Messaging.Ssh.Exceptions.SshCommandException(error)
            {
                ErrorCode = command.ExitStatus
            };
        }

        /// <summary>
        /// Uses a provided regex to search for the provided expected string in the ShellStream and throws an
        /// exception if it is not found.
        /// </summary>
        /// <param name="shell">ShellStream to search in and to throw the exception on</param>
        /// <param name="regex">Regex for the string to search for</param>
        /// <returns>The data that matches the regular expression</returns>
        internal static string ExpectOrFail(this ShellStream shell, Regex regex)
        {
            // Applies a fixed five-second wait for the pattern.
            return shell.ExpectOrFail(regex, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Uses a provided regex to search for the provided expected string in the ShellStream and throws an
        /// exception if it is not found.
        /// </summary>
        /// <param name="shell">ShellStream to search in and to throw the exception on</param>
        /// <param name="regex">Regex for the string to search for</param>
        /// <param name="timeout">Time to wait for valid provided regex string.</param>
        /// <returns>The data that matches the regular expression if found.</returns>
        internal static string ExpectOrFail(this ShellStream shell, Regex regex, TimeSpan timeout)
        {
            // SSH.NET's Expect returns null when the timeout elapses without a match, which is the
            // case handled next.
            string result = shell.Expect(regex, timeout);

            if (result == null)
            {
                // Dispose for forcing throwing exceptions in case no prompt has been found
                shell.Dispose();

                // The message includes the regex pattern, so the log shows which prompt was
                // awaited; the shell has already been disposed, so it cannot be used after this
                // throw.
                throw new TimeoutException(String.Format(Resources.SshCommandExtensions_ShellStreamError, regex));
            }

            return result;
        }
    }
}
