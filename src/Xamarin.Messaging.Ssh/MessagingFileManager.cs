/*
 * Uploads and downloads build files between the local machine and paths under the remote host's
 * home directory. Commands such as creating directories, copying, checksums and existence checks
 * go through the ISshCommands given to Initialize, while the bytes move through the connection's
 * ScpClient. Initialize must run before any transfer, because both collaborators are only set
 * there. The app and session overloads look up the home directory once, cache it, map the local
 * path to a build path and then hand off to the stream upload or the server-path download. The
 * stream upload can reuse a copy stored under a content hash, verify the upload against that hash
 * and retry, while a nested logger turns forwarded progress events into user messages.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingFileManager : IMessagingFileManager
    {
        private static readonly ITracer tracer = Tracer.Get<MessagingFileManager>();

        /// <summary>
        /// Starts with an empty handler, so raising it never needs a null check; UploadFileLogger
        /// subscribes here to receive progress.
        /// </summary>
        public event EventHandler<UploadProgressStatus> Uploading = delegate { };

        private SshMessagingConnection connection;
        private ISshCommands commands;
        /// <summary>
        /// Filled lazily by GetServerHomeDirectoryAsync and reused by every later call on this
        /// instance.
        /// </summary>
        private string serverHomeDirectory;

        public void Initialize(SshMessagingConnection connection, ISshCommands commands)
        {
            this.connection = connection;

            // Re-raises the SCP client's upload progress with this manager as sender, so
            // subscribers of this class see it.
            this.connection.ScpClient.Uploading += (sender, args) => Uploading?.Invoke(this, args);
            this.commands = commands;
        }

        public async Task UploadFileAsync(string appName, string sessionId, string path, bool useCache = true)
        {
            // The file is opened read-only and closed once the upload finishes or throws.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                await UploadFileAsync(stream, appName, sessionId, path, useCache).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Errors raised here, such as failing to read the home directory, are logged with the app
        /// name and rethrown; a false result from the stream upload is raised as an error too.
        /// </summary>
        public async Task UploadFileAsync(Stream stream, string appName, string sessionId, string path, bool useCache = true)
        {
            try
            {
                var serverHomePath = await GetServerHomeDirectoryAsync().ConfigureAwait(false);
                var serverPath = PlatformPath.GetServerBuildPath(serverHomePath, appName, sessionId, path);
                var uploaded = await UploadFileAsync(stream, serverPath, useCache: useCache).ConfigureAwait(false);
                if (!uploaded)
                {
                    throw new InvalidOperationException(string.Format(Resources.MessagingFileManager_Upload_Error, serverPath));
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_Upload_Files_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Returns true when the file reached the server, either copied from the cache or uploaded;
        /// any exception is logged and reported as false rather than thrown.
        /// </summary>
        public async Task<bool> UploadFileAsync(Stream source, string file, bool calculateChecksum = false, int retryAttemps = 3, string description = "", bool logProgress = false, bool useCache = false)
        {
            try
            {
                var directory = PlatformPath.GetDirectoryNameForUnix(file);
                tracer.Verbose(Resources.MessagingFileManager_Upload_PreparingDirectory, directory);
                // The parent directory is created first so that both the SCP upload and the cache
                // copy have a destination.
                await commands.CreateDirectoryAsync(directory).ConfigureAwait(false);

                string hash = string.Empty;
                // The hash serves both for verification and as the cache key, so it is computed
                // when either option is on.
                if (calculateChecksum || useCache)
                {
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        hash = md5.ComputeHashAsString(source);
                    }
                    // Hashing reads the stream to its end; rewinding puts the upload back at the
                    // first byte, so the source must be seekable.
                    source.Seek(0, SeekOrigin.Begin);
                }

                bool success = false;
                var cacheItem = string.Empty;
                if (useCache)
                {
                    var homeDir = await GetServerHomeDirectoryAsync().ConfigureAwait(false);
                    // The cache entry is named by the content hash under the cache folder in the
                    // server home, so identical content uploaded under another name or session is
                    // found again.
                    cacheItem = PlatformPath.GetPathForUnix(Path.Combine(homeDir, MessagingConstants.XmaCachePath, hash));
                    tracer.Verbose(Resources.MessagingFileManager_Upload_Copying, file);
                    // A successful copy from the cache sets success, which skips the upload loop
                    // entirely.
                    success = await commands.TryCopyFileAsync(cacheItem, file).ConfigureAwait(false);
                    var result = success ? string.Format(Resources.MessagingFileManager_Upload_Success, file) : string.Format(Resources.MessagingFileManager_Upload_Error, file);
                    tracer.Verbose(result);
                }

                // retryAttemps counts retries after the first try, so the default 3 allows four
                // uploads; a value below -1 gives a negative count, which is raised to a single
                // attempt.
                var maxAttemps = retryAttemps + 1;
                if (maxAttemps < 0)
                {
                    maxAttemps = 1;
                }
                var attemp = 1;
                // Without checksum verification the first upload counts as success, so the loop
                // runs at most once; only a checksum mismatch leads to another pass.
                while (attemp <= maxAttemps && !success)
                {
                    tracer.Verbose(Resources.MessagingFileManager_Upload_Copying, file);
                    if (logProgress)
                    {
                        // The logger listens to progress only for the duration of this one upload
                        // and unsubscribes when disposed.
                        using (var logger = new UploadFileLogger(this, description, file))
                        {
                            connection.ScpClient.Upload(source, file);
                        }
                    }
                    else
                    {
                        connection.ScpClient.Upload(source, file);
                    }

                    //Do checksum if required
                    if (calculateChecksum)
                    {
                        tracer.Verbose(Resources.MessagingFileManager_Upload_VerifyingChecksum, file);
                        var serverChecksum = await commands.GetFileChecksumAsync(file).ConfigureAwait(false);
                        // Compared ignoring case, so the server digest and the local digest match
                        // even if they differ only in letter case.
                        success = string.Equals(serverChecksum, hash, StringComparison.OrdinalIgnoreCase);
                        if (!success)
                        {
                            // Rewinding lets the next pass send the whole stream again, and the
                            // mismatched remote copy is deleted.
                            source.Seek(0, SeekOrigin.Begin);
                            tracer.UserWarn(Resources.MessagingFileManager_Upload_Checksum_Error, !String.IsNullOrEmpty(description) ? description : file);
                            await commands.DeleteFileAsync(file).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        success = true;
                    }

                    // The file is copied into the cache only after success; cacheItem stays empty
                    // when caching is off.
                    if (success && useCache && !string.IsNullOrEmpty(cacheItem))
                    {
                        await commands.CopyFileAsync(file, cacheItem).ConfigureAwait(false);
                    }

                    var resultMessage = success ? string.Format(Resources.MessagingFileManager_Upload_Success, file) : string.Format(Resources.MessagingFileManager_Upload_Error, file);
                    tracer.Verbose(resultMessage);
                    attemp++;
                }

                return success;
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_Upload_Unhandled_Error);
                return false;
            }
        }

        public async Task DownloadFileAsync(string serverPath, string localPath)
        {
            // Existence is checked first so a missing remote file raises FileNotFoundException
            // before File.Create creates or truncates the local file.
            var exists = await commands.FileExistsAsync(serverPath).ConfigureAwait(false);
            if (!exists)
            {
                var message = string.Format(Resources.MessagingService_DownloadFile_FileNotFound, serverPath);
                throw new FileNotFoundException(message, serverPath);
            }

            using (FileStream fs = File.Create(localPath))
            {
                connection.ScpClient.Download(serverPath, fs);
            }
        }

        /// <summary>
        /// The same path string serves both as the build-relative server path and as the local
        /// destination.
        /// </summary>
        public Task DownloadFileAsync(string appName, string sessionId, string path)
        {
            return DownloadFileAsync(appName, sessionId, path, path);
        }

        public async Task DownloadFileAsync(string appName, string sessionId, string path, string localPath)
        {
            try
            {
                var serverHomePath = await GetServerHomeDirectoryAsync().ConfigureAwait(false);
                var serverPath = PlatformPath.GetServerBuildPath(serverHomePath, appName, sessionId, path);

                var localDir = Path.GetDirectoryName(localPath);
                // A missing local directory is created; otherwise, when the directory exists or
                // the path has none, any existing local file is removed before the download.
                if (!string.IsNullOrWhiteSpace(localDir) && !Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }
                else if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }

                await DownloadFileAsync(serverPath, localPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_Download_Files_Error, appName);
                throw;
            }
        }

        private async Task<string> GetServerHomeDirectoryAsync()
        {
            // A null or empty result is not treated as cached, so the next call queries the server
            // again.
            if (string.IsNullOrEmpty(this.serverHomeDirectory))
            {
                this.serverHomeDirectory = await this.commands.GetHomeDirectoryAsync().ConfigureAwait(false);
            }

            return this.serverHomeDirectory;
        }

        /// <summary>
        /// Turns upload progress into user messages while it is alive and is meant to wrap a single
        /// upload in a using block.
        /// </summary>
        private class UploadFileLogger : IDisposable
        {
            private static readonly ITracer tracer = Tracer.Get<UploadFileLogger>();

            private readonly string filename;
            private readonly string description;
            private readonly IMessagingFileManager fileManager;

            /// <summary>
            /// Starts at 0, so a 0% report is never logged, and each later ten-percent step is
            /// logged once.
            /// </summary>
            private int lastProgressLogged;

            public UploadFileLogger(IMessagingFileManager fileManager, string description, string file)
            {
                this.description = description;
                // Only the file name is kept, because progress events are matched on e.Filename
                // and events for other files are ignored.
                this.filename = Path.GetFileName(file);
                if (string.IsNullOrEmpty(this.description))
                {
                    this.description = this.filename;
                }

                this.fileManager = fileManager;
                this.fileManager.Uploading += OnUploading;
            }

            public void Dispose()
            {
                this.fileManager.Uploading -= OnUploading;
            }

            private void OnUploading(object sender, UploadProgressStatus e)
            {
                if (e.Filename != filename)
                {
                    return;
                }

                // Progress is truncated to a whole percent: 37.9 becomes 37 and is skipped as not
                // a multiple of ten; 40.2 becomes 40 and is logged; a later 40.8 equals the last
                // logged value and is skipped.
                var progress = (int)e.Progress;
                if (progress == lastProgressLogged)
                {
                    return;
                }

                if (progress % 10 != 0)
                {
                    return;
                }

                lastProgressLogged = progress;
                if (progress < 100)
                {
                    // Sizes use integer division by 1024, so 2500 bytes show as 2.
                    tracer.UserInfo(
                        Resources.MessagingFileManager_Progress_Uploading,
                        description,
                        e.Uploaded / 1024,
                        e.Size / 1024,
                        progress);
                }
                else
                {
                    tracer.UserInfo(
                        Resources.MessagingFileManager_Progress_Uploaded,
                        description);
                }
            }
        }
    }
}
