/*
 * Deletes remote files or folders and computes remote checksums for an application's build area on
 * the SSH host. Each operation first asks the host for its home directory.
 * PlatformPath.GetServerBuildPath then turns the home directory, application name and, optionally,
 * session id and relative path into the remote target, and the matching ISshCommands method is
 * called on it. Deletions check that the target exists first, so a missing target is not an error.
 * Every operation traces failures with the application name and rethrows them.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Security;
using System.Threading.Tasks;
using Renci.SshNet.Common;
using Xamarin.Messaging;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Extensions class to <see cref="ISshServiceExtensions"/>.
    /// </summary>
    public static class ISshServiceExtensions
    {
        /// <summary>The tracing object.</summary>
        private static readonly ITracer tracer = Tracer.Get(typeof(ISshServiceExtensions));

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <returns>The directory task.</returns>
        /// <param name="sshService">Ssh service.</param>
        /// <param name="appName">The application name.</param>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="path">Path.</param>
        public static Task DeleteDirectoryAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            // The path is passed as a function of the home directory because the shared helper
            // only learns the home directory after its own remote call.
            return DeleteDirectoryAsync(sshService.Commands, serverHomeDirectory => PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path), appName);
        }

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <returns>The directory task.</returns>
        /// <param name="sshService">Ssh service.</param>
        /// <param name="appName">The application name.</param>
        public static Task DeleteDirectoryAsync(this ISshService sshService, string appName)
        {
            // Uses the two-argument GetServerBuildPath, so the target depends only on the home
            // directory and application name, not on any session.
            return DeleteDirectoryAsync(sshService.Commands, serverHomeDirectory => PlatformPath.GetServerBuildPath(serverHomeDirectory, appName), appName);
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <returns>The file task.</returns>
        /// <param name="sshService">Ssh service.</param>
        /// <param name="appName">The application name.</param>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="path">Path.</param>
        public static async Task DeleteFileAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try
            {
                var sshCommands = sshService.Commands;

                // Get the software path in the server and prepare the target application
                string serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                // Uses the same path mapping as the checksum methods, so a path deleted here is
                // the one whose checksum they compute.
                string buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);

                // Checked first, so deleting an absent file completes without calling
                // DeleteFileAsync.
                bool exists = await sshCommands.FileExistsAsync(buildPath).ConfigureAwait(false);
                if (exists)
                {
                    await sshCommands.DeleteFileAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DeleteFile_Error, appName);
                // Rethrown after tracing, unlike the agent and broker commands, so callers still
                // see the original failure.
                throw;
            }
        }

        /// <summary>
        /// Gets the directory checksum.
        /// </summary>
        /// <returns>The directory checksum task.</returns>
        /// <param name="sshService">Ssh service.</param>
        /// <param name="appName">The application name.</param>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="path">Path.</param>
        public static async Task<string> GetDirectoryChecksumAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try
            {
                var sshCommands = sshService.Commands;

                // Get the software path in the server and prepare the target application
                string serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                string buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);

                // Only the path is resolved here; the checksum string comes straight from
                // ISshCommands.GetDirectoryChecksumAsync.
                return await sshCommands.GetDirectoryChecksumAsync(buildPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Traced with the application name for context, then rethrown unchanged.
                tracer.Error(ex, Resources.SshService_DirectoryChecksum_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Gets the file checksum.
        /// </summary>
        /// <returns>The file checksum task.</returns>
        /// <param name="sshService">Ssh service.</param>
        /// <param name="appName">The application name.</param>
        /// <param name="sessionId">Session identifier.</param>
        /// <param name="path">Path.</param>
        public static async Task<string> GetFileChecksumAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try
            {
                var sshCommands = sshService.Commands;

                // Get the software path in the server and prepare the target application
                string serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                string buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);

                // Only the path is resolved here; the checksum string comes straight from the SSH
                // commands.
                return await sshCommands.GetFileChecksumAsync(buildPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_FileChecksum_Error, appName);
                throw;
            }
        }

        private static async Task DeleteDirectoryAsync(ISshCommands sshCommands, Func<string, string> buildPathGetter, string appName)
        {
            try
            {
                // Get the software path in the server and prepare the target application
                string serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                // The caller's function builds the target from the home directory just fetched.
                string buildPath = buildPathGetter.Invoke(serverHomeDirectory);

                // A missing directory is skipped rather than treated as an error.
                bool exists = await sshCommands.DirectoryExistsAsync(buildPath).ConfigureAwait(false);
                if (exists)
                {
                    await sshCommands.DeleteDirectoryAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.SshService_DeleteDirectory_Error, appName);
                // Rethrowing with throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
}
