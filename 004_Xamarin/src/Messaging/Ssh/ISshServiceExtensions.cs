/*
 * Adds file, directory and checksum operations on a remote build folder to ISshService. Each one
 * looks up the remote home directory, builds the target path with PlatformPath.GetServerBuildPath
 * from the app name and, where given, a session id and relative path. It then calls the matching
 * ISshCommands method. Deletions first check that the target exists, so a missing one is a no-op,
 * and every failure is traced with the app name and rethrown.
 */
using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Static, so each operation reads sshService.Commands at call time rather than holding on to
	/// it.
	/// </summary>
	public static class ISshServiceExtensions
	{
        private static readonly ITracer tracer = Tracer.Get(nameof(ISshServiceExtensions));

        /// <summary>
        /// Removes one directory inside a session's build area for the app.
        /// </summary>
        public static Task DeleteDirectoryAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            return DeleteDirectoryAsync(sshService.Commands, (serverHomeDirectory) => 
                PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path), appName);
        }

        /// <summary>
        /// Removes the build folder built from the app name alone, not one scoped to a session.
        /// </summary>
        public static Task DeleteDirectoryAsync(this ISshService sshService, string appName)
        {
            return DeleteDirectoryAsync(sshService.Commands, (serverHomeDirectory) => 
                PlatformPath.GetServerBuildPath(serverHomeDirectory, appName), appName);
        }

        public static async Task DeleteFileAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try
            {
                var sshCommands = sshService.Commands;
                var serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);

                var exists = await sshCommands.FileExistsAsync(buildPath).ConfigureAwait(false);
                if (exists)
                {
                    await sshCommands.DeleteFileAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Properties.Resources.SshService_DeleteFile_Error, appName);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        public static async Task<string> GetDirectoryChecksumAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try
            {
                var sshCommands = sshService.Commands;
                var serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);
                // Returns whatever checksum text the commands layer computes for the directory;
                // nothing is cached here.
                return await sshCommands.GetDirectoryChecksumAsync(buildPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Properties.Resources.SshService_DirectoryChecksum_Error, appName);
                throw;
            }
        }

        public static async Task<string> GetFileChecksumAsync(this ISshService sshService, string appName, string sessionId, string path)
        {
            try
            {
                var sshCommands = sshService.Commands;
                var serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = PlatformPath.GetServerBuildPath(serverHomeDirectory, appName, sessionId, path);
                return await sshCommands.GetFileChecksumAsync(buildPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Properties.Resources.SshService_FileChecksum_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Shared by both directory overloads. The path builder receives the home directory, so
        /// each overload only chooses which GetServerBuildPath form to use, while the lookup,
        /// existence check, deletion and logging live here.
        /// </summary>
        private static async Task DeleteDirectoryAsync(ISshCommands sshCommands, Func<string, string> buildPathGetter, string appName)
        {
            try
            {
                var serverHomeDirectory = await sshCommands.GetHomeDirectoryAsync().ConfigureAwait(false);
                var buildPath = buildPathGetter(serverHomeDirectory);

                // Checking first means that deleting a directory that does not exist does nothing
                // instead of failing.
                var exists = await sshCommands.DirectoryExistsAsync(buildPath).ConfigureAwait(false);
                if (exists)
                {
                    await sshCommands.DeleteDirectoryAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Properties.Resources.SshService_DeleteDirectory_Error, appName);
                throw;
            }
        }
    }
}
