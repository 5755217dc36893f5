/*
 * Higher-level remote operations that hand back command output as strings, flags or file lists
 * rather than raw SSH.NET objects. They cover file and directory checks, copies, checksums,
 * unzipping, environment variables and launching processes under launchctl or mono.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    public interface ISshCommands
    {
        /// <summary>
        /// Sudo output arrives as an observable of strings rather than a single completed Task.
        /// </summary>
        IObservable<string> RunSudoCommandAsync(string commandText, SecureString password);

        Task<string> RunBashCommandAsync(string commandText, bool logError = true);
        Task<string> RunCommandAsync(string commandText, bool logError = true);
        /// <summary>
        /// The Try-prefixed methods report their outcome as a bool, while CopyFileAsync and
        /// CopyDirectoryAsync return a plain Task with no flag.
        /// </summary>
        Task<bool> TryRunCommandAsync(string commandText);

        Task<IEnumerable<string>> EnumerateFilesAsync(string directory, string filter);
        Task<string> GetFileChecksumAsync(string file);
        Task<string> GetDirectoryChecksumAsync(string directory);
        Task<bool> DirectoryExistsAsync(string path);
        Task<bool> FileExistsAsync(string file);
        Task<bool> TryCopyFileAsync(string source, string destination);
        Task CopyFileAsync(string source, string destination);
        Task<bool> TryCopyDirectoryAsync(string source, string destination);
        Task CopyDirectoryAsync(string source, string destination);
        Task CreateDirectoryAsync(string path);
        Task DeleteDirectoryAsync(string path);
        Task DeleteFileAsync(string file);
        Task<string> GetHomeDirectoryAsync();
        Task UnzipAsync(string file, string destinationFolder);
        Task OpenAsync(string file);

        Task SetEnvVarAsync(string var, string value);
        Task UnsetEnvVarAsync(string var);
        /// <summary>
        /// Yields a LaunchCtlProcessInformation and takes the port, developer mode flag, timeout
        /// and StartOptions for the launch.
        /// </summary>
        Task<LaunchCtlProcessInformation> StartProcessWithLaunchCtlAsync(string exeFile, int port, bool developerMode, int timeout, StartOptions options);
        Task<bool> IsMonoInstalledAsync();
        /// <summary>
        /// When the caller leaves them out, debugPort defaults to -1 and envVars to null.
        /// </summary>
        Task StartProcessWithMonoAsync(string exeFile, int debugPort = -1, string envVars = null);
        Task<string> GetMonoDirectoryAsync();
    }
}
