/*
 * Runs commands on the remote host through the connection's SshClient and uploads streams through
 * its ScpClient. ExecuteCommandAsync first makes sure the client is connected, connecting it on a
 * worker thread when needed. It runs the command and always returns the SshCommand, even when
 * execution throws, so callers read the exit status and output from it. Sudo commands go through
 * an interactive shell. A marker line and a paused read let the code answer a password prompt,
 * confirm that sudo passed, and only then release the caller's command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class SshCommandRunner : ISshCommandRunner
    {
        private static readonly ITracer tracer = Tracer.Get<SshCommandRunner>();
        private SshMessagingConnection connection;

        public SshCommandRunner(SshMessagingConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Executes an command that requires sudo privileges using an interactive <see cref="Renci.SshNet.ShellStream" />.
        /// </summary>
        /// <param name="commandText">The command to execute with sudo.</param>
        /// <returns>The <see cref="ShellStream" /> to perform the operation of sudo command.</returns>
        public ShellStream ExecuteSudoCommand(string commandText, System.Security.SecureString password)
        {
            // The mode value is passed through as given for the ECHO terminal mode.
            var terminalModes = new Dictionary<TerminalModes, uint>
            {
                {TerminalModes.ECHO, 53}
            };

            var shell = connection.SshClient.CreateShellStream("xmaTerminal", 80, 24, 800, 600, 1024, terminalModes);
            var timeout = TimeSpan.FromSeconds(3);
            var clearCommandPromptRegex = new Regex("[$>]", RegexOptions.IgnoreCase);
            string output = null;

            // Waits for a $ or > prompt so that the command is not typed before the shell is
            // ready.
            shell.ExpectOrFail(clearCommandPromptRegex, timeout);

            // sudo prints the marker only after authentication succeeds. read -n 1 then holds the
            // shell until one character arrives, so commandText does not start before the
            // handshake writes that character.
            var handshakeCommand = $"sudo echo xma-handshake; read -n 1; {commandText}";
            shell.WriteLine(handshakeCommand);

            var passwordPromptRegex = new Regex("Password:|password:", RegexOptions.IgnoreCase);
            // Expect returns null when no password prompt appears within three seconds, which is
            // taken to mean that sudo needed no password.
            output = shell.Expect(passwordPromptRegex, timeout);

            if (output == null)
            {
                // Specified user has sudo permissions that do not require the root password.
                PerformSudoCommandHandshake(shell, timeout);

                return shell;
            }

            // Output has the password prompt, send the root password.
            shell.WriteLine(password.ToUnsecureString());

            // A second password prompt within the timeout means the password was rejected. If none
            // appears, the handshake is attempted.
            output = shell.Expect(passwordPromptRegex, timeout);

            if (output == null)
            {
                PerformSudoCommandHandshake(shell, timeout);

                // Return that shell, we should be waiting for our command to complete.
                return shell;
            }

            // Close off the shell, this failed.
            shell.Dispose();

            // The shell is disposed before throwing, so the caller owns a returned shell only on
            // success.
            throw new SshRootAuthenticationException();
        }

        /// <summary>
        /// Executes a bash command on the remote server.
        /// </summary>
        /// <param name="commandText">The command to execute.</param>
        /// <param name="logError">If true, the default, errors will be logged when a command fails.
        /// For certain cases its normal to execute a command that 
        /// may fail, so it is up to the caller to disable error logging for the command.</param>
        public Task<SshCommand> ExecuteBashCommandAsync(string commandText, bool logError = true)
        {
            // The text goes between single quotes, each of its single quotes as '\'' (close,
            // escaped quote, reopen), so bash receives it as the single -c argument.
            return ExecuteCommandAsync("/bin/bash -c '" + commandText.Replace("'", "'\\''") + "'", logError);
        }

        /// <summary>
        /// Executes a command on the remote server.
        /// </summary>
        /// <param name="commandText">The command text to execute.</param>
        /// <param name="logError">If true, the default, errors will be logged when a command fails.
        /// For certain cases its normal to execute a command that 
        /// may fail, so it is up to the caller to disable error logging for the command.</param>
        public async Task<SshCommand> ExecuteCommandAsync(string commandText, bool logError = true)
        {
            await ValidateConnectionAsync().ConfigureAwait(false);

            tracer?.Verbose(Resources.SshCommandRunner_Executing_Message, commandText);
            var command = connection.SshClient.CreateCommand(commandText);

            try
            {
                // Wraps SSH.NET's Begin/EndExecute pair in a Task. The string result is discarded,
                // and callers read the output from the returned command.
                await Task<string>.Factory.FromAsync(
                    (callback, state) => command.BeginExecute(callback),
                    result => command.EndExecute(result),
                    null).ConfigureAwait(false);

                // Both paths return the same command object. AnalyzeCommand in the finally block
                // runs after either path.
                return command;
            }
            catch (Exception e)
            {
                tracer?.Warn(e, Resources.SshCommandRunner_Executing_Error, commandText);

                // Return the command in this case. The caller may have some information
                // that allows it to determine the command failed and why this may have failed.
                return command;
            }
            finally
            {
                AnalyzeCommand(command, commandText, logError);
            }
        }

        /// <summary>
        /// Uploads a local stream to the server.
        /// </summary>
        /// <param name="source">The stream to upload.</param>
        /// <param name="path">The remote location to save the stream to.</param>
        public void Upload(Stream source, string path)
        {
            connection.ScpClient.Upload(source, path);
        }

        /// <summary>
        /// Waits up to expectTimeout for the marker that sudo echoes, then writes one character to
        /// release the pending read -n 1 so the caller's command starts.
        /// </summary>
        private void PerformSudoCommandHandshake(ShellStream shell, TimeSpan expectTimeout)
        {
            var output = shell.Expect(new Regex("xma-handshake", RegexOptions.IgnoreCase), expectTimeout);

            if (output == null)
            {
                // A missing marker means sudo did not run the echo within the timeout.
                shell.Dispose();
                throw new SshCommandException(Resources.SshCommandRunner_SudoHandshake_Error);
            }

            shell.Write("x");
        }

        private async Task ValidateConnectionAsync()
        {
            if (connection == null || connection.SshClient == null)
            {
                throw new Messaging.Exceptions.MessagingException(Resources.SshCommandRunner_Connect_Error);
            }

            if (!connection.SshClient.IsConnected)
            {
                // Connect blocks, so it runs on the thread pool to keep the caller's thread free.
                await Task.Run(() => { connection.SshClient.Connect(); }).ConfigureAwait(false);
            }

            // Checked again because Connect can return without leaving the client connected.
            if (!connection.SshClient.IsConnected)
            {
                throw new Messaging.Exceptions.MessagingException(Resources.SshCommandRunner_Connect_Error);
            }
        }

        private void AnalyzeCommand(SshCommand command, string commandText, bool logError)
        {
            // When the command does not count as succeeded and logging is enabled, logs the
            // command text and exit status, then the error output if there is any.
            if (!command.Succeeded() && logError)
            {
                tracer?.Warn(Resources.SshCommandRunner_Failed, commandText, command.ExitStatus);

                if (!string.IsNullOrEmpty(command.Error))
                {
                    tracer?.Warn(command.Error);
                }
            }
        }
    }
}
