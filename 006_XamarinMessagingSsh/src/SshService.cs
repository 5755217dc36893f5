/*
 * Deletes remote files or directories and computes remote checksums inside a build folder. The
 * folder is chosen by app name and, optionally, a session and a relative path. Initialize must be
 * called first with a connection and a command set. Every operation asks the command set for the
 * server home directory, builds the full path with PlatformPath.GetServerBuildPath, then runs the
 * matching remote command. Failures are logged with the app name and rethrown unchanged.
 */
using System;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class SshService : ISshService
    {
        private static readonly ITracer tracer = Tracer.Get<SshService>();
        private SshMessagingConnection connection;
        private AgentCommands agentCommands;
        private ISshCommands commands;

        /// <summary>
        /// Same object as the commands field; the methods read it under either name.
        /// </summary>
        public ISshCommands Commands
        {
            get { return commands; }
        }

        public IMessagingScpClient Scp
        {
            // Null before Initialize; otherwise the connection's SCP client, which is created on
            // first access.
            get { return connection?.ScpClient; }
        }

        public bool IsConnected
        {
            // Looks only at the SSH client, not at any messaging connection built on top of it.
            get { return connection != null && connection.SshClient != null && connection.SshClient.IsConnected; }
        }

        public void Initialize(SshMessagingConnection connection, AgentCommands agentCommands, ISshCommands commands)
        {
            this.connection = connection;
            this.agentCommands = agentCommands;
            this.commands = commands;
        }

        /// <summary>
        /// Any agent commands set by an earlier call are left in place.
        /// </summary>
        public void Initialize(SshMessagingConnection connection, ISshCommands commands)
        {
            this.connection = connection;
            this.commands = commands;
        }

        /// <summary>
        /// Deletes a single path inside one session's build folder for the app.
        /// </summary>
        public async Task DeleteDirectoryAsync(string appName, string sessionId, string path)
        {
            await DeleteDirectoryAsync(
                serverHomeDirectory => PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path),
                    appName
                ).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the app's whole build folder, whose path is built from the home directory and
        /// app name alone.
        /// </summary>
        public async Task DeleteDirectoryAsync(string appName)
        {
            await DeleteDirectoryAsync(
                serverHomeDirectory => PlatformPath.GetServerBuildPath(serverHomeDirectory, appName),
                    appName
                ).ConfigureAwait(false);
        }

        public async Task DeleteFileAsync(string appName, string sessionId, string path)
        {
            try
            {
                var serverHomeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);
                // Checking first means a missing file is skipped and no delete command is sent.
                var exists = await Commands.FileExistsAsync(buildPath).ConfigureAwait(false);
                if(exists)
                    await Commands.DeleteFileAsync(buildPath).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DeleteFile_Error, appName);
                throw;
            }
        }

        public async Task<string> GetDirectoryChecksumAsync(string appName, string sessionId, string path)
        {
            try
            {
                var serverHomeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);

                // The checksum text comes straight from the command set, which decides its format.
                var checksum = await Commands.GetDirectoryChecksumAsync(buildPath).ConfigureAwait(false);

                return checksum;
            }
            catch(Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DirectoryChecksum_Error, appName);
                throw;
            }
        }

        public async Task<string> GetFileChecksumAsync(string appName, string sessionId, string path)
        {
            try
            {
                var serverHomeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);

                var checksum = await Commands.GetFileChecksumAsync(buildPath).ConfigureAwait(false);

                return checksum;
            }
            catch(Exception ex)
            {
                tracer.Error(ex, Resources.SshService_FileChecksum_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Shared by both public directory deletes. The getter receives the home directory, so each
        /// overload shapes the path its own way.
        /// </summary>
        private async Task DeleteDirectoryAsync(Func<string, string> buildPathGetter, string appName)
        {
            try
            {
                var serverHomeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = buildPathGetter(serverHomeDirectory);
                // A missing directory is skipped, so repeating a delete does not fail on this
                // check.
                var exists = await Commands.DirectoryExistsAsync(buildPath).ConfigureAwait(false);
                if(exists)
                    await Commands.DeleteDirectoryAsync(buildPath).ConfigureAwait(false);
            }
            catch(Exception ex)
            {
                // A bare throw keeps the original exception and its stack trace.
                tracer.Error(ex, Resources.SshService_DeleteDirectory_Error, appName);
                throw;
            }
        }
    }
}
