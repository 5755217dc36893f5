/*
 * Runs commands on the remote host over the connection's SSH client and uploads files through its
 * SCP client. Before each run the client must be connected, and one reconnect is tried if it is
 * not. Each run logs the command text and, unless the caller opts out, a failed exit status and
 * any error output. The bash variants quote the text so it reaches the remote shell as one
 * argument.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Exceptions;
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

        public Task<SshCommand> ExecuteBashCommandAsync(string commandText, bool logError = true)
        {
            // Each single quote becomes '\'' (close, escaped quote, reopen), so it's runs as
            // /bin/bash -c 'it'\''s'. A null text gives /bin/bash -c ''.
            return ExecuteCommandAsync(
                "/bin/bash -c \'" + commandText?.Replace("\'", "\'\\\'\'") + "\'",
                logError);
        }

        public SshCommand ExecuteBashCommand(string commandText, bool logError = true)
        {
            return ExecuteCommand(
                "/bin/bash -c \'" + commandText?.Replace("\'", "\'\\\'\'") + "\'",
                logError);
        }

        /// <summary>
        /// Returns as soon as execution begins. The caller must end or read the command, and no
        /// failure is logged here.
        /// </summary>
        public SshCommand StartCommand(string commandText)
        {
            ValidateConnection();

            var command = connection.SshClient.CreateCommand(commandText);
            command.BeginExecute();

            return command;            
        }

        public async Task<SshCommand> ExecuteCommandAsync(string commandText, bool logError = true)
        {
            ValidateConnection();

            tracer.Verbose(Resources.SshCommandRunner_Executing_Message, commandText);

            var command = connection.SshClient.CreateCommand(commandText);

            try
            {
                // Turns the client's Begin/End pair into a task, and ConfigureAwait(false) lets
                // the rest run on a pool thread.
                await Task.Factory
                    .FromAsync(
                        (callback, state) => command.BeginExecute(callback),
                        result => command.EndExecute(result), null)
                    .ConfigureAwait(false);

                return command;
            }
            catch (Exception exc)
            {
                // Errors are logged and swallowed, so callers must inspect the returned command
                // instead of expecting an exception.
                tracer.Warn(exc, Resources.SshCommandRunner_Executing_Error, commandText);

                return command;
            }
            finally
            {
                // Runs on both paths, after the return value has been chosen.
                AnalyzeCommand(command, commandText, logError);
            }
        }

        public SshCommand ExecuteCommand(string commandText, bool logError = true)
        {
            ValidateConnection();

            tracer.Verbose(Resources.SshCommandRunner_Executing_Message, commandText);

            // Blocks until the command ends, and exceptions thrown here are not caught.
            var command = connection.SshClient.RunCommand(commandText);

            AnalyzeCommand(command, commandText, logError);

            return command;
        }

        public void Upload(Stream source, string path)
        {
            // Unlike the run methods, this makes no connection check first.
            connection.ScpClient.Upload(source, path);
        }

        private void ValidateConnection()
        {
            if (connection == null || connection.SshClient == null)
            {
                throw new MessagingException(Resources.SshCommandRunner_Connect_Error);
            }
 
            // Only one reconnect is tried, and the second check turns a connection that is still
            // down into a MessagingException.
            if (!connection.SshClient.IsConnected)
            {
                connection.SshClient.Connect();
            }
            
            if (!connection.SshClient.IsConnected)
            {
                throw new MessagingException(Resources.SshCommandRunner_Connect_Error);
            }
        }

        private void AnalyzeCommand(SshCommand command, string commandText, bool logError)
        {
            if (!command.Succeeded() && logError)
            {
                tracer.Warn(Resources.SshCommandRunner_Failed, commandText, command.ExitStatus);

                if (!string.IsNullOrEmpty(command.Error))
                {
                    tracer.Warn(command.Error);
                }
            }
        }
    }
}
