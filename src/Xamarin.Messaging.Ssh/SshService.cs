/*
 * Performs file operations on the remote build machine for a given app and build session through
 * an SSH command layer. Initialize must be called first to supply the connection, agent commands
 * and command runner. Most operations fetch the server's home directory once and cache it. They
 * turn the app name, session id and relative path into a server build path with PlatformPath,
 * check existence where relevant, and delegate to ISshCommands. Failures are logged and rethrown
 * unchanged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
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
        /// Fetched once and kept for the object's lifetime; Initialize does not reset it.
        /// </summary>
        private string serverHomeDirectory;

        public ISshCommands Commands => this.commands;

        public IMessagingScpClient Scp => this.connection?.ScpClient;

        /// <summary>
        /// Checks only the SSH session, not the tunnelled messaging connection.
        /// </summary>
        public bool IsConnected => this.connection != null && this.connection.SshClient != null && this.connection.SshClient.IsConnected;

        public void Initialize(SshMessagingConnection connection, AgentCommands agentCommands, ISshCommands commands)
        {
            this.connection = connection;
            this.agentCommands = agentCommands;
            this.commands = commands;
        }

        public async Task DeleteDirectoryAsync(string appName, string sessionId, string path)
        {
            // Builds the path from the app name, session id and relative path.
            await this.DeleteDirectoryAsync(serverHomeDirectory => 
                PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path), appName)
                .ConfigureAwait(false);
        }

        public async Task DeleteDirectoryAsync(string appName)
        {
            // Builds the path from the app name alone, without session or relative path.
            await this.DeleteDirectoryAsync(serverHomeDirectory => 
                PlatformPath.GetServerBuildPath(serverHomeDirectory, appName), appName)
                .ConfigureAwait(false);
        }

        public async Task DeleteFileAsync(string appName, string sessionId, string path)
        {
            try
            {
                var serverHomeDirectory = await this.GetServerHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);
                // A missing file is a no-op, not an error.
                if (await this.Commands.FileExistsAsync(buildPath).ConfigureAwait(false))
                {
                    await this.Commands.DeleteFileAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DeleteFile_Error);
                throw;
            }
        }

        public async Task<string> GetDirectoryChecksumAsync(string appName, string sessionId, string path)
        {
            try
            {
                var serverHomeDirectory = await this.GetServerHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);
                
                // The checksum is whatever the remote command returns; its format is set by the
                // ISshCommands implementation.
                var checksum = await Commands.GetDirectoryChecksumAsync(buildPath).ConfigureAwait(false);
                return checksum;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DirectoryChecksum_Error);
                throw;
            }
        }

        public async Task<string> GetFileChecksumAsync(string appName, string sessionId, string path)
        {
            try
            {
                var serverHomeDirectory = await this.GetServerHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);
                
                var checksum = await Commands.GetFileChecksumAsync(buildPath).ConfigureAwait(false);
                return checksum;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_FileChecksum_Error);
                throw;
            }
        }

        /// <summary>
        /// Works relative to the agent's install path for its version rather than the build path,
        /// and has no logging wrapper, so errors reach the caller directly.
        /// </summary>
        public async Task ChmodAsync(AgentInfo agent, string file, int mod)
        {
            string agentPath = await agentCommands.GetAgentPathAsync(agent, agent.Version).ConfigureAwait(false);
            // Path.Combine uses the local separator, so on Windows the result is converted to a
            // Unix path for the remote machine.
            var filePath = PlatformPath.GetPathForUnix(Path.Combine(agentPath, file));
            await this.commands.ChmodAsync(filePath, mod).ConfigureAwait(false);
        }

        /// <summary>
        /// If SSH has dropped, it reconnects the SSH client directly, without restarting port
        /// forwarding, before running the home directory command. A null or empty result is not
        /// cached and is fetched again next time.
        /// </summary>
        private async Task<string> GetServerHomeDirectoryAsync()
        {
            if (string.IsNullOrEmpty(this.serverHomeDirectory))
            {
                if (!this.connection.SshClient.IsConnected)
                {
                    this.connection.SshClient.Connect();
                }

                this.serverHomeDirectory = await this.commands.GetHomeDirectoryAsync().ConfigureAwait(false);
            }

            return this.serverHomeDirectory;
        }

        /// <summary>
        /// The caller supplies how to build the path from the home directory, so both public
        /// overloads share the existence check and logging; appName is used only in the log
        /// message.
        /// </summary>
        private async Task DeleteDirectoryAsync(Func<string, string> buildPathGetter, string appName)
        {
            try
            {
                var serverHomeDirectory = await this.GetServerHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = buildPathGetter(serverHomeDirectory);
                if (await this.Commands.DirectoryExistsAsync(buildPath).ConfigureAwait(false))
                {
                    await this.Commands.DeleteDirectoryAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DeleteDirectory_Error, appName);
                throw;
            }
        }
    }
}
