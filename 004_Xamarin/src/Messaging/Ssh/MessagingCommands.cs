/*
 * Uploads zip archives or local folders to a remote host and checks the result by comparing MD5
 * hex digests of the local files with the checksum text the host reports for the install
 * directory. Both install paths follow the same order: verify first and return true if the host
 * already matches, then create the install directory, upload (and unzip, for archives), and
 * optionally verify again. Local digests are cached in a per-name `.md5` file under the temp
 * folder, and the cache is reused while it is newer than its source. Remote commands go through
 * the shared `commands` field and uploads through `fileManager`. The class also detects running
 * remote processes and reads success or failure markers from a started process's output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Ionic.Zip;

using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Exceptions;

using PathResources = Xamarin.Messaging.Ssh.Properties.Resources;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Derived classes implement install and verify for their own identifier type `T`, building on
    /// the protected helpers here, which all share the two injected services and the tracer.
    /// </summary>
    public abstract class MessagingCommands<T> where T : class
    {
        protected readonly ISshCommands commands;
        protected readonly IMessagingFileManager fileManager;
        protected readonly bool developerMode;

        /// <summary>
        /// A static field in a generic class exists once per constructed type, so each
        /// `MessagingCommands&lt;X&gt;` gets its own tracer instance.
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get<MessagingCommands<T>>();

        /// <summary>
        /// The dependencies are stored without checks, so a null service only fails when a method
        /// first uses it.
        /// </summary>
        public MessagingCommands(ISshCommands commands, IMessagingFileManager fileManager, bool developerMode)
        {
            this.commands = commands;
            this.fileManager = fileManager;
            this.developerMode = developerMode;
        }

        public abstract Task<bool> InstallAsync(T identifier, bool checkIntegrityAfterInstall = true);

        public abstract Task<bool> VerifyInstallationAsync(T identifier);

        /// <summary>
        /// Installs a zip file on the server.
        /// </summary>
        /// <param name="localZipFile">
        /// The zip file.
        /// </param>
        /// <param name="serverTempPath">
        /// The temporary server path.
        /// </param>
        /// <param name="serverInstallPath">
        /// The server install path.
        /// </param>
        /// <param name="version">
        /// The zip file version
        /// </param>
        /// <param name="checkIntegrityAfterInstall">
        /// Compute the local and server checksum files to check if the updated succeeded.
        /// </param>
        /// <param name="useCache">
        /// Whether to cache file uploads.
        /// </param>
        /// <returns>
        /// true if it succeed, false otherwise
        /// </returns>
        protected async Task<bool> InstallZipFileAsync(string localZipFile, string serverTempPath, string serverInstallPath, string version, bool checkIntegrityAfterInstall, bool useCache = true)
        {
            // Starts as false so that a failed upload reaches the status trace and the return with
            // a false value.
            bool result = false;
            try
            {
                // If every local digest already appears in the host's checksum text, nothing is
                // uploaded. Extra files on the host do not stop this early return.
                bool isVerified = await this.VerifyZipFileInstallationAsync(localZipFile, serverInstallPath, version).ConfigureAwait(false);
                if (isVerified)
                {
                    return true;
                }

                // This creates the unzip target. The upload itself writes into `serverTempPath`,
                // which is not created here.
                await this.CheckInstallationDirectoryAsync(serverInstallPath).ConfigureAwait(false);

                result = await this.UploadFileAsync(localZipFile, serverTempPath, useCache).ConfigureAwait(false);

                if (result)
                {
                    // The archive's remote path is built by the same helper that `UploadFileAsync`
                    // uses, so the unzip source names exactly the file that was uploaded.
                    string source = this.GetServerFile(Path.GetFileName(localZipFile), serverTempPath);
                    tracer.Verbose(PathResources.MessagingCommands_Upload_Unzipping, source, serverInstallPath);

                    // The unzip call returns no value that is checked. Success is decided only by
                    // the verification below, so with `checkIntegrityAfterInstall` false, a
                    // successful upload alone counts as success.
                    await this.commands.UnzipAsync(source, serverInstallPath).ConfigureAwait(false);
                    result = checkIntegrityAfterInstall
                                 ? await this.VerifyZipFileInstallationAsync(localZipFile, serverInstallPath, version).ConfigureAwait(false)
                                 : true;
                }

                this.TraceUploadStatus(result, localZipFile, serverInstallPath);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into false, for example
                // `FileNotFoundException` from opening a missing local zip in `UploadFileAsync`.
                // Verification failures never arrive here, because the verify methods catch their
                // own errors.
                tracer.Error(ex, PathResources.MessagingCommands_Install_Error, localZipFile, serverInstallPath);
                return false;
            }
        }

        /// <summary>
        /// Walks depth-first. When `recursively` is set, each subdirectory is handled first: its
        /// remote counterpart is created, then it is recursed into, and only then are the current
        /// folder's files uploaded. The first failure returns false, and files already sent stay on
        /// the host. Example: local `src` holding `b/x.txt` and `y.txt` with server path `/srv`
        /// creates `/srv/b`, uploads `x.txt` there, then uploads `y.txt` to `/srv`.
        /// </summary>
        private async Task<bool> UploadFiles(string localPath, string serverInstallPath, bool useCache, bool recursively)
        {
            // Without recursion, only the top-level files are sent and subdirectories are ignored.
            if (recursively)
            {
                foreach (var directory in Directory.EnumerateDirectories(localPath))
                {
                    // The remote folder keeps the local folder's name, so the remote tree mirrors
                    // the local one.
                    var remoteDirectory = Path.Combine(serverInstallPath, Path.GetFileName(directory));

                    await CheckInstallationDirectoryAsync(remoteDirectory);
                    var result = await this.UploadFiles(directory, remoteDirectory, useCache, true).ConfigureAwait(false);
                    if (!result)
                    {
                        return false;
                    }
                }
            }

            var files = Directory.EnumerateFiles(localPath);
            foreach (var file in files)
            {
                var result = await this.UploadFileAsync(file, serverInstallPath, useCache).ConfigureAwait(false);
                if (!result)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Installs a local directory on the server.
        /// </summary>
        /// <param name="localPath">
        /// The local object path.
        /// </param>
        /// <param name="serverInstallPath">
        /// The server install path.
        /// </param>
        /// <param name="version">
        /// The zip file version
        /// </param>
        /// <param name="checkIntegrityAfterInstall">
        /// Compute the local and server checksum files to check if the updated succeeded.
        /// </param>
        /// <param name="useCache">
        /// Whether to cache file uploads.
        /// </param>
        /// <param name="recursively">
        /// Whether to upload subdirectories too.
        /// </param>
        /// <returns>
        /// true if it succeed, false otherwise
        /// </returns>
        protected async Task<bool> InstallDirectoryAsync(string localPath, string serverInstallPath, string version, bool checkIntegrityAfterInstall, bool useCache = true, bool recursively = false)
        {
            // Works like the zip install except that files go straight into `serverInstallPath`
            // with no temp upload or unzip step.
            try
            {
                var result = false;
                
                // An install that already matches is reported as success without uploading
                // anything.
                bool isVerified = await this.VerifyDirectoryInstallationAsync(localPath, serverInstallPath, version, recursively).ConfigureAwait(false);
                if (isVerified)
                {
                    return true;
                }

                await this.CheckInstallationDirectoryAsync(serverInstallPath).ConfigureAwait(false);

                result = await this.UploadFiles(localPath, serverInstallPath, useCache, recursively);

                // Verification runs only after a fully successful upload, because a failed upload
                // has already decided the result.
                if (result && checkIntegrityAfterInstall)
                {
                    result = await this.VerifyDirectoryInstallationAsync(localPath, serverInstallPath, version, recursively).ConfigureAwait(false);
                }

                this.TraceUploadStatus(result, localPath, serverInstallPath);
                return result;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, PathResources.MessagingCommands_Install_Error, localPath, serverInstallPath);
                return false;
            }
        }

        /// <summary>
        /// Verifies the installation of a zip file on the server.
        /// </summary>
        /// <param name="localZipFile">
        /// The local zip file.
        /// </param>
        /// <param name="serverInstallPath">
        /// The server install path.
        /// </param>
        /// <param name="version">
        /// The zip file version
        /// </param>
        /// <returns>
        /// true if verified succeeded, false otherwise
        /// </returns>
        protected async Task<bool> VerifyZipFileInstallationAsync(string localZipFile, string serverInstallPath, string version)
        {
            // Returns false in four cases: the directory is missing, the host gives no checksum
            // text, no local digests are available, or some local digest is absent from the host
            // text. Any exception also yields false. `InstallZipFileAsync` treats false as
            // "install needed".
            try
            {
                bool exists = await this.commands.DirectoryExistsAsync(serverInstallPath).ConfigureAwait(false);
                if (!exists)
                {
                    // A missing directory is the normal state before a first install, so it is
                    // logged as information rather than as a warning.
                    tracer.Info(PathResources.MessagingCommands_ServerChecksum_ServerNotExists, serverInstallPath);
                    return false;
                }

                // Get the server checksum
                string serverChecksum = await this.commands.GetDirectoryChecksumAsync(serverInstallPath).ConfigureAwait(false);
                // Without server text there is nothing to search, so the check fails instead of
                // passing vacuously.
                if (string.IsNullOrEmpty(serverChecksum))
                {
                    tracer.Warn(PathResources.MessagingCommands_ServerChecksum_CantVerify, serverInstallPath);
                    return false;
                }

                // The zip name without its extension keys the cache. For example, `Build.zip`
                // gives `Build`, which is used for both the cache folder and the checksum file.
                var name = Path.GetFileNameWithoutExtension(localZipFile);
                // This path is used only in the warning messages below; the digests themselves
                // come from `GetLocalZipFileChecksum`.
                var localChecksumFile = this.GetLocalChecksumFileName(name, version);
                var local = this.GetLocalZipFileChecksum(localZipFile, version);
                // An archive containing only `.config` files produces an empty list, so it can
                // never verify and would be re-uploaded on every install.
                if (local == null || !local.Any())
                {
                    tracer.Warn(PathResources.MessagingCommands_LocalChecksum_CantVerify, localChecksumFile);
                    return false;
                }

                foreach (var item in local)
                {
                    // This is a case-insensitive substring test over the whole server text. Order,
                    // count and file names are not compared, and blank lines from the cache file
                    // are skipped. Example: local digest `AB12…` passes if `ab12…` appears
                    // anywhere in the server output.
                    if (!string.IsNullOrEmpty(item) && !serverChecksum.ToLowerInvariant().Contains(item.Trim().ToLowerInvariant()))
                    {
                        tracer.UserWarn(PathResources.MessagingCommands_Verify_Checksum_Failed, serverInstallPath, localChecksumFile);
                        return false;
                    }
                }

                tracer.Verbose(PathResources.MessagingCommands_Verify_Checksum_Succeeded, serverInstallPath);
                return true;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, PathResources.MessagingCommands_Verify_Error, localZipFile);
                return false;
            }
        }

        /// <summary>
        /// Verifies the installation of a local directory on the server.
        /// </summary>
        /// <param name="localPath">
        /// The local path.
        /// </param>
        /// <param name="serverInstallPath">
        /// The server install path.
        /// </param>
        /// <param name="version">
        /// The zip file version
        /// </param>
        /// <param name="recursively">
        /// Whether the files of subdirectories are checked too.
        /// </param>
        /// <returns>
        /// true if verified succeeded, false otherwise
        /// </returns>
        protected async Task<bool> VerifyDirectoryInstallationAsync(string localPath, string serverInstallPath, string version, bool recursively = true)
        {
            // Mirrors the zip verification, but hashes the local folder directly instead of an
            // extracted archive.
            try
            {
                bool exists = await this.commands.DirectoryExistsAsync(serverInstallPath).ConfigureAwait(false);
                if (!exists)
                {
                    tracer.Info(PathResources.MessagingCommands_ServerChecksum_ServerNotExists, serverInstallPath);
                    return false;
                }

                // Get the server checksum
                string serverChecksum = await this.commands.GetDirectoryChecksumAsync(serverInstallPath).ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverChecksum))
                {
                    tracer.Warn(PathResources.MessagingCommands_ServerChecksum_CantVerify, serverInstallPath);
                    return false;
                }

                // The digests may come from the cache file, or be freshly computed and written to
                // it.
                var local = this.GetLocalDirectoryChecksum(localPath, version, recursively);
                if (local == null || !local.Any())
                {
                    tracer.Warn(PathResources.MessagingCommands_LocalChecksum_CantVerify, localPath);
                    return false;
                }

                foreach (var item in local)
                {
                    // Uses the same trimmed, case-insensitive containment rule as the zip check,
                    // so extra files on the host are tolerated.
                    if (!string.IsNullOrEmpty(item) && !serverChecksum.ToLowerInvariant().Contains(item.Trim().ToLowerInvariant()))
                    {
                        tracer.UserWarn(PathResources.MessagingCommands_Verify_Checksum_Failed, serverInstallPath, localPath);
                        return false;
                    }
                }

                tracer.Verbose(PathResources.MessagingCommands_Verify_Checksum_Succeeded, serverInstallPath);
                return true;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, PathResources.MessagingCommands_Verify_Error, serverInstallPath);
                return false;
            }
        }

        /// <summary>
        /// The base returns an already-completed task, so awaiting it does nothing. The default
        /// timeout of 60 * 1000 is 60,000 ms, one minute.
        /// </summary>
        public virtual Task StartProcessAsync(T identifier, int port, int timeout = 60 * 1000, StartOptions options = null)
        {
            // base implementation just returns here
            // to maintain backwards-compatibility with implemented derived class
            return Task.FromResult(true);
        }

        /// <summary>
        /// The default `debugPort` of -1 is simply passed through to overrides; the base version
        /// ignores every argument.
        /// </summary>
        public virtual Task StartProcessAsync(T identifier, int debugPort = -1)
        {
            // base implementation just returns here
            // to maintain backwards-compatibility with implemented derived class
            return Task.FromResult(true);
        }

        /// <summary>
        /// The failure marker is checked before the initialized marker, so output containing both
        /// throws a `MessagingException` carrying the full output. Output with neither marker, or
        /// empty output, returns false. Both markers are built from the session id, so output from
        /// another session does not match.
        /// </summary>
        protected async Task<bool> CheckProcessInitializationAsync(LaunchCtlProcessInformation information, string exeFile)
        {
            string result = await information.GetOutputAsync().ConfigureAwait(false);

            if (!string.IsNullOrEmpty(result) && result.Contains(MessagingContext.GetProcessFailedMessage(information.SessionId)))
            {
                throw new MessagingException(result);
            }
            else if (!string.IsNullOrEmpty(result) && result.Contains(MessagingContext.GetProcessInitializedMessage(information.SessionId)))
            {
                tracer.Verbose(PathResources.MessagingCommands_ProcessInitialization_Successfully, exeFile);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Gets the file path.
        /// </summary>
        /// <param name="rootPath">
        /// The root path.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <returns>
        /// Gets file path based on the <paramref name="rootPath"/> and <paramref name="fileName"/>
        /// </returns>
        /// <remarks>
        /// If the file doesn't exist in the <paramref name="rootPath"/> try to get if from application base directory
        /// </remarks>
        protected string GetFilePath(string rootPath, string fileName)
        {
            // The fallback to the application base directory is taken only when the file is
            // missing under `rootPath` and present there. Otherwise the first combined path is
            // returned, even if it does not exist.
            string filePath = Path.Combine(rootPath, fileName);

            // For developers: we are using Xamarin.Messaging.Ssh Nuget so 
            // Xamarin.Messaging.Net40.exe and Xamarin.Messaging.Sharp.exe are 
            // in Secure assembly folder
            if (!File.Exists(filePath))
            {
                string secondTry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(secondTry))
                {
                    filePath = secondTry;
                }
            }

            return filePath;
        }

        /// <summary>
        /// The check remote process running.
        /// </summary>
        /// <param name="processPattern">
        /// The process pattern.
        /// </param>
        /// <returns>
        /// true if running, false otherwise.
        /// </returns>
        protected async Task<bool> CheckRemoteProcessRunningAsync(string processPattern)
        {
            // Any exception is reported as "not running" rather than propagated.
            try
            {
                // Escapes characters that stay special inside a double-quoted shell string. The
                // backslash is doubled first so the backslashes added afterwards are not doubled
                // again. Example: `a"b$c` becomes `a\"b\$c`. A null pattern becomes an empty grep
                // argument.
                string escapedPattern = (processPattern ?? string.Empty)
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("$", "\\$")
                    .Replace("`", "\\`");
                // The second grep drops the grep process's own line, which would otherwise always
                // match the pattern.
                string command = string.Format("ps -A | grep \"{0}\" | grep -v grep", escapedPattern);
                string result = await this.commands.RunCommandAsync(command, true).ConfigureAwait(false);
                // The result is confirmed against the unescaped pattern as a literal substring,
                // because grep matched it as a regular expression. With a null pattern,
                // `Contains(null)` throws `ArgumentNullException`, and the catch below turns that
                // into false.
                return !string.IsNullOrEmpty(result) && result.Contains(processPattern);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the directory only when the host reports it missing, so calling this on an
        /// existing install leaves it untouched.
        /// </summary>
        protected async Task CheckInstallationDirectoryAsync(string serverPath)
        {
            bool exists = await this.commands.DirectoryExistsAsync(serverPath).ConfigureAwait(false);

            if (!exists)
            {
                tracer.Verbose(PathResources.MessagingCommands_Upload_CreatingDir, serverPath);
                await this.commands.CreateDirectoryAsync(serverPath).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The upload file.
        /// </summary>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <param name="serverPath">
        /// The server path.
        /// </param>
        /// <param name="useCache">
        /// Whether to cache the file upload.
        /// </param>
        /// <returns>
        /// true if succeed, false otherwise
        /// </returns>
        private async Task<bool> UploadFileAsync(string file, string serverPath, bool useCache)
        {
            // The stream is opened read-only and stays open until the awaited upload completes,
            // because the await sits inside the `using` block. A missing file throws to the
            // caller.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                tracer.Verbose(PathResources.MessagingCommands_Upload_Starting, file, serverPath);

                // The remote name is the local file's name under `serverPath`, so uploads keep
                // their file names.
                string remotePath = this.GetServerFile(Path.GetFileName(file), serverPath);

                // The upload options, including three tries, are passed through to the file
                // manager, and its bool is returned unchanged as this upload's outcome.
                var result = await this.fileManager.UploadFileAsync(stream, remotePath, evaluatePromptResponse: true, tries: 3, detectFilesUploaded: true, useCache: useCache).ConfigureAwait(false);

                return result;
            }
        }

        /// <summary>
        /// The trace upload status.
        /// </summary>
        /// <param name="uploadSucceeded">
        /// The file is uploaded.
        /// </param>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <param name="serverPath">
        /// The server path.
        /// </param>
        private void TraceUploadStatus(bool uploadSucceeded, string file, string serverPath)
        {
            if (uploadSucceeded)
            {
                tracer.Verbose(PathResources.MessagingCommands_Upload_Successfully, file, serverPath);
            }
            else
            {
                tracer.Warn(PathResources.MessagingCommands_Install_Error, file, serverPath);
            }
        }

        /// <summary>
        /// The get local checksum.
        /// </summary>
        /// <param name="zipFile">
        /// The zip file.
        /// </param>
        /// <param name="version">
        /// The version.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable{String}"/>.
        /// </returns>
        private IEnumerable<string> GetLocalZipFileChecksum(string zipFile, string version)
        {
            // The cached digests are used only when the checksum file is strictly newer than the
            // zip. Example: zip written at 10:00 and `.md5` at 10:05 reads the cache, while equal
            // times recompute. Any other case extracts the archive, hashes it, rewrites the cache
            // and deletes the extracted copy.
            var name = Path.GetFileNameWithoutExtension(zipFile);
            var localCacheDirectory = this.GetLocalXmaCacheDirectory(name);
            var checksumFile = this.GetLocalChecksumFileName(name, version);
            if (File.Exists(checksumFile))
            {
                if (File.GetLastWriteTimeUtc(zipFile) < File.GetLastWriteTimeUtc(checksumFile))
                {
                    // `ReadLines` is lazy, so the file is actually read when the caller first
                    // enumerates the result, for example at `local.Any()`.
                    return File.ReadLines(checksumFile);
                }
            }

            var unzippedDirectory = this.GetUnzippedDirectory(zipFile, version, localCacheDirectory);

            var results = new List<string>();
            using (var md5 = MD5.Create())
            {
                // Files ending in exactly `.config` are skipped, because this extension test is
                // case-sensitive. The sort fixes the line order in the cache file; verification
                // itself does not depend on order.
                string[] files =
                    Directory.GetFiles(unzippedDirectory, "*", SearchOption.AllDirectories)
                        .Where(f => Path.GetExtension(f) != ".config")
                        .OrderBy(f => f)
                        .ToArray();

                tracer.Verbose(
                    PathResources.MessagingCommands_LocalChecksum_Computing,
                    zipFile,
                    unzippedDirectory,
                    files.Count());

                foreach (string file in files)
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        var hash = md5.ComputeHash(stream);
                        // Each of MD5's 16 bytes becomes two lowercase hex digits, giving a
                        // 32-character digest per file.
                        var local = string.Concat(hash.Select(x => x.ToString("x2")));
                        results.Add(local);
                    }
                }
            }

            File.WriteAllLines(checksumFile, results);

            // cleanup
            Directory.Delete(unzippedDirectory, recursive: true);

            // Only the `.md5` file remains in the cache folder, because the extracted copy has
            // been deleted just above.
            return results;
        }

        private IEnumerable<string> GetLocalDirectoryChecksum(string path, string version, bool recursively)
        {
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var checksumFile = this.GetLocalChecksumFileName(name, version);
            if (File.Exists(checksumFile))
            {
                // The latest last-write time of the directory and everything under it is compared
                // against the checksum file, using the same strictly-older rule as for zips.
                var latestWrite = Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories)
                    .Select(e => File.GetLastWriteTimeUtc(e))
                    .Concat(new[] { File.GetLastWriteTimeUtc(path) })
                    .Max();
                if (latestWrite < File.GetLastWriteTimeUtc(checksumFile))
                {
                    return File.ReadLines(checksumFile);
                }
            }

            var results = new List<string>();
            using (var md5 = MD5.Create())
            {
                string[] files =
                    Directory.GetFiles(path, "*", recursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                        .Where(f => Path.GetExtension(f) != ".config")
                        .OrderBy(f => f)
                        .ToArray();

                tracer.Verbose(
                    PathResources.MessagingCommands_LocalChecksum_Computing,
                    name,
                    path,
                    files.Count());

                foreach (string file in files)
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        var hash = md5.ComputeHash(stream);
                        var local = string.Concat(hash.Select(x => x.ToString("x2")));
                        results.Add(local);
                    }
                }
            }

            // Unlike the zip case, nothing is deleted afterwards, because the hashed files are the
            // caller's originals.
            File.WriteAllLines(checksumFile, results);

            return results;
        }

        /// <summary>
        /// The get unzipped directory.
        /// </summary>
        /// <param name="file">
        /// The zip file.
        /// </param>
        /// <param name="version">
        /// The version.
        /// </param>
        /// <param name="rootDirectory">
        /// The directory where the file is going to be unzipped.
        /// </param>
        /// <returns>
        /// The directory where the unzipped content is saved.
        /// </returns>
        private string GetUnzippedDirectory(string file, string version, string rootDirectory)
        {
            // Extraction goes to `<cache>/<version>`. Any earlier extraction there is deleted
            // first, so stale files are not hashed along with the new ones.
            string directory = Path.Combine(rootDirectory, version);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }

            tracer.Verbose(PathResources.MessagingCommands_Unzip_Local_File, file, directory);
            // The archive is opened only for extraction and disposed right after.
            using (var zip = new ZipFile(file))
            {
                zip.Unzip(directory);
            }

            return directory;
        }

        /// <summary>
        /// The get server file.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="serverPath">
        /// The server path.
        /// </param>
        /// <returns>
        /// The server file
        /// </returns>
        private string GetServerFile(string fileName, string serverPath)
        {
            // The path is passed through `PlatformPath.GetPathForUnix` after combining, because
            // `Path.Combine` uses the local machine's separator.
            return PlatformPath.GetPathForUnix(Path.Combine(serverPath, fileName));
        }

        /// <summary>
        /// The get local xma cache directory.
        /// </summary>
        /// <returns>
        /// The local xma cache directory
        /// </returns>
        private string GetLocalXmaCacheDirectory(string name)
        {
            // store xma temporaries on a digestible persistent directory on this machine
            return Path.Combine(Path.GetTempPath(), "Xamarin", "XMA", name);
        }

        /// <summary>
        /// The get local checksum file name.
        /// </summary>
        /// <returns>
        /// The local checksum file name.
        /// </returns>
        private string GetLocalChecksumFileName(string name, string version)
        {
            // Example: name `Build` and version `1.2` give `Build.1.2.md5` inside
            // `%TEMP%\Xamarin\XMA\Build`. A new version therefore gets its own cache file rather
            // than reusing the old one.
            var localCacheDirectory = this.GetLocalXmaCacheDirectory(name);
            var checksumFile = Path.Combine(localCacheDirectory, string.Format("{0}.{1}.md5", name, version));
            return checksumFile;
        }
    }
}
