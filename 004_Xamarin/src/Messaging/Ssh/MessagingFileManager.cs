/*
 * Moves files between the local machine and a remote build host, using the connection's SCP client
 * for transfers and remote commands for directories, existence checks, copies, checksums and
 * deletes. Initialize must run before any other call, since every method uses the connection or
 * commands it stores. Overloads that take an app name and session id look up the remote home
 * directory, map the path into that session's build folder, then call the path-based overloads.
 * Uploads hash the content, try a copy from a remote cache keyed by that hash, and otherwise fall
 * back to SCP with optional checksum checks and retries, refilling the cache after a success.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingFileManager : IMessagingFileManager
    {
        /// <summary>
        /// Starts with an empty handler so it can be raised without any subscriber;
        /// UploadFileLogger attaches to it to report progress.
        /// </summary>
        public event EventHandler<UploadProgressStatus> Uploading = (sender, e) =>
        {
        };

        static readonly ITracer tracer = Tracer.Get<MessagingFileManager>();
        SshMessagingConnection connection;
        ISshCommands commands;

        public void Initialize(SshMessagingConnection connection, ISshCommands commands)
        {
            this.connection = connection;
            // Forwards SCP progress through this manager's own event; each call adds another
            // forwarding handler to the client, so a second call with the same connection repeats
            // every progress event.
            this.connection.ScpClient.Uploading += (sender, args) => this.Uploading?.Invoke(this, args);
            this.commands = commands;
        }

        /// <summary>
        /// Uploads the file asynchronous.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="path">The path.</param>
        /// <param name="useCache">if set to <c>true</c> [use cache].</param>
        /// <returns></returns>
        public async Task UploadFileAsync(string appName, string sessionId, string path, bool useCache = true)
        {
            // The local path serves both as the file opened here and as the relative path mapped
            // into the build folder; the stream is closed once the upload completes or throws.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                await UploadFileAsync(stream, appName, sessionId, path, useCache).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uploads the file asynchronous.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="appName">Name of the application.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="path">The path.</param>
        /// <param name="useCache">if set to <c>true</c> [use cache].</param>
        /// <returns></returns>
        public async Task UploadFileAsync(Stream stream, string appName, string sessionId, string path, bool useCache = true)
        {
            try
            {
                var homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);

                var buildPath = PlatformPath.GetServerBuildPath(homeDirectory, appName, sessionId, path);
                // Uploads without checksum checks or progress logging, with up to 3 retries; the
                // true/false result is not examined, and since that overload turns its own errors
                // into false, only failures before it, such as looking up the home directory, are
                // logged and rethrown here.
                await UploadFileAsync(stream, buildPath, false, 3, false, useCache).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_Upload_Files_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Uploads the file asynchronous.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="file">The file.</param>
        /// <param name="calculateChecksum">if set to <c>true</c> [calculate checksum].</param>
        /// <param name="retryAttemps">The retry attemps.</param>
        /// <param name="logProgress">if set to <c>true</c> [log progress].</param>
        /// <param name="useCache">if set to <c>true</c> [use cache].</param>
        /// <returns>
        /// A <see cref="Task" /> representing the asynchronous operation.
        /// </returns>
        public async Task<bool> UploadFileAsync(Stream source, string file, bool calculateChecksum = false, int retryAttemps = 3, bool logProgress = false, bool useCache = true)
        {
            // Progress is logged through the tracer only when requested; a null progress makes the
            // core overload upload without a logger.
            TracerProgress progress = logProgress ? new TracerProgress() : null;
            var result = await this.UploadFileAsync(source, file, progress, calculateChecksum, retryAttemps, useCache);
            return result;
        }

        /// <summary>
        /// Uploads the file asynchronous.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="file">The file.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="calculateChecksum">if set to <c>true</c> [calculate checksum].</param>
        /// <param name="retryAttemps">The retry attemps.</param>
        /// <param name="useCache">if set to <c>true</c> [use cache].</param>
        /// <returns>
        /// A <see cref="Task" /> representing the asynchronous operation.
        /// </returns>
        public async Task<bool> UploadFileAsync(Stream source, string file, IProgress<string> progress, bool calculateChecksum = false, int retryAttemps = 3, bool useCache = true)
        {
            try
            {
                // Creating the parent directory first gives both the cache copy and the SCP upload
                // a target folder.
                var directory = PlatformPath.GetDirectoryNameForUnix(file);
                tracer.Verbose(Resources.MessagingFileManager_Upload_PreparingDirectory, directory);
                await this.commands.CreateDirectoryAsync(directory).ConfigureAwait(false);

                var hash = string.Empty;

                if (calculateChecksum || useCache)
                {
                    using (var md5 = MD5.Create())
                    {
                        // The hash serves as the cache key and as the expected checksum; when
                        // neither is wanted it stays empty and the stream is not read.
                        hash = md5.ComputeHashAsString(source);
                    }

                    // Hashing reads the stream to its end, so it is rewound before uploading; the
                    // stream therefore has to be seekable.
                    source.Seek(0, SeekOrigin.Begin);
                }

                var success = false;

                var cacheItem = string.Empty;

                if (useCache)
                {
                    var homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);

                    cacheItem = PlatformPath.GetPathForUnix(Path.Combine(MessagingContext.GetXmaCachePath(homeDirectory), hash));

                    tracer.Verbose(Resources.MessagingFileManager_Upload_Copying, file);
                    // A successful copy from the cache counts as the upload, so the loop below
                    // does not run at all.
                    success = await commands.TryCopyFileAsync(cacheItem, file).ConfigureAwait(false);
                    var logMessage = success ? 
                        string.Format(Resources.MessagingFileManager_Upload_Success, file) :
                        string.Format(Resources.MessagingFileManager_Upload_Error, file);
                    tracer.Verbose(logMessage);
                }

                // Attempts are retries plus one, so the default 3 gives up to 4 uploads. A
                // negative total, such as from -5 or from int.MaxValue overflowing, becomes 1,
                // while -1 gives 0 attempts and leaves the cache result as the answer.
                var maxAttemps = retryAttemps + 1;
                if (maxAttemps < 0)
                {
                    maxAttemps = 1;
                }

                var attemp = 1;
                while (attemp <= maxAttemps && !success)
                {
                    tracer.Verbose(Resources.MessagingFileManager_Upload_Copying, file);
                    
                    if (progress != null)
                    {
                        // The logger exists only for this upload and unsubscribes when disposed,
                        // so it reports progress only while this file is being sent.
                        using (new UploadFileLogger(this, Path.GetFileName(file), progress))
                        {
                            this.connection.ScpClient.Upload(source, file);
                        }
                    }
                    else
                    {
                        this.connection.ScpClient.Upload(source, file);
                    }

                    if (calculateChecksum)
                    {
                        tracer.Verbose(Resources.MessagingFileManager_Upload_VerifyingChecksum, file);
                        var remoteChecksum = await commands.GetFileChecksumAsync(file).ConfigureAwait(false);
                        // Checksums are compared without regard to case; on a mismatch the stream
                        // is rewound for the next attempt and the bad remote copy is deleted.
                        success = string.Equals(remoteChecksum, hash, StringComparison.OrdinalIgnoreCase);
                        if (!success)
                        {
                            source.Seek(0, SeekOrigin.Begin);
                            tracer.UserWarn(Resources.MessagingFileManager_Upload_Checksum_Error, Path.GetFileName(file));
                            await commands.DeleteFileAsync(file).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Without checksum checks, one upload that does not throw counts as
                        // success and ends the loop.
                        success = true;
                    }

                    // A successful upload is copied into the cache so later uploads of the same
                    // content can be served from it; a cache hit skips this, because the loop
                    // never runs.
                    if (success && useCache && !string.IsNullOrEmpty(cacheItem))
                    {
                        var directoryPath = PlatformPath.GetDirectoryNameForUnix(cacheItem);

                        await commands.CreateDirectoryAsync(directoryPath).ConfigureAwait(false);

                        await commands.CopyFileAsync(file, cacheItem).ConfigureAwait(false);
                    }

                    var message = success ?
                        string.Format(Resources.MessagingFileManager_Upload_Success, file) :
                        string.Format(Resources.MessagingFileManager_Upload_Error, file);
                    tracer.Verbose(message);
                    attemp++;
                }

                return success;
            }
            catch (Exception e1)
            {
                // Every failure here, from directory creation to SCP, is logged and returned as
                // false rather than thrown, unlike the app and session overloads, which rethrow.
                tracer.Error(e1, Resources.MessagingFileManager_Upload_Unhandled_Error);
                return false;
            }
        }

        /// <summary>
        /// Downloads the file asynchronous.
        /// </summary>
        /// <param name="serverPath">The server path.</param>
        /// <param name="localPath">The local path.</param>
        /// <returns></returns>
        public async Task DownloadFileAsync(string serverPath, string localPath)
        {
            // Existence is checked first so that a missing remote file raises
            // FileNotFoundException before any local file is created or truncated.
            var exists = await commands.FileExistsAsync(serverPath).ConfigureAwait(false);
            if (!exists)
            {
                var message = string.Format(Resources.MessagingService_DownloadFile_FileNotFound, serverPath);
                throw new FileNotFoundException(message, serverPath);
            }

            using (var file = File.Create(localPath))
            {
                // File.Create truncates an existing local file, and the SCP download runs
                // synchronously inside this method.
                this.connection.ScpClient.Download(serverPath, file);
            }
        }

        /// <summary>
        /// Downloads the file asynchronous.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public Task DownloadFileAsync(string appName, string sessionId, string path)
        {
            // The same path serves as the remote relative path and as the local destination.
            return this.DownloadFileAsync(appName, sessionId, path, path);
        }

        /// <summary>
        /// Downloads the file asynchronous.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="path">The path.</param>
        /// <param name="localPath">The local path.</param>
        /// <returns></returns>
        public async Task DownloadFileAsync(string appName, string sessionId, string path, string localPath)
        {
            try
            {
                var homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);

                var serverPath = PlatformPath.GetServerBuildPath(homeDirectory, appName, sessionId, path);

                var localDirectory = Path.GetDirectoryName(localPath);

                // A bare file name has no directory part and is handled like an existing folder,
                // where any old local file is deleted first; otherwise the missing folder is
                // created.
                if (string.IsNullOrWhiteSpace(localDirectory) || Directory.Exists(localDirectory))
                {
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                }
                else
                {
                    Directory.CreateDirectory(localDirectory);
                }

                await DownloadFileAsync(serverPath, localPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_Download_Files_Error, appName);
                // Errors are logged with the app name and rethrown to the caller.
                throw;
            }
        }

        public async Task DeleteFileAsync(string appName, string sessionId, string path)
        {
            try
            {
                var homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);

                var buildPath = PlatformPath.GetServerBuildPath(homeDirectory, appName, sessionId, path);

                var exists = await commands.FileExistsAsync(buildPath).ConfigureAwait(false);

                // The file is deleted only when it exists, so a missing file is not an error.
                if (exists)
                {
                    await commands.DeleteFileAsync(buildPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_Delete_File_Error, appName);
                throw;
            }
        }

        /// <summary>
        /// Files the exists asynchronous.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<bool> FileExistsAsync(string appName, string sessionId, string path)
        {
            try
            {
                var homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);

                var buildPath = PlatformPath.GetServerBuildPath(homeDirectory, appName, sessionId, path);

                return await commands.FileExistsAsync(buildPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingFileManager_ExistsFile_Error, appName);
                throw;
            }
        }

        private class TracerProgress : IProgress<string>
        {
            /// <summary>
            /// Each progress line is written to the tracer as user information.
            /// </summary>
            public void Report(string value)
            {
                tracer.UserInfo(value);
            }
        }

        /// <summary>
        /// Subscribes to the manager's Uploading event on creation and unsubscribes on Dispose,
        /// turning raw progress for one file into messages at every tenth percent.
        /// </summary>
        private class UploadFileLogger : IDisposable
        {
            static readonly ITracer tracer = Tracer.Get<UploadFileLogger>();
            readonly string fileName;
            readonly IMessagingFileManager fileManager;
            int lastProgressLogged;
            IProgress<string> progress;

            public UploadFileLogger(IMessagingFileManager fileManager, string fileName, IProgress<string> progress)
            {
                this.fileName = fileName;
                this.fileManager = fileManager;
                this.fileManager.Uploading += this.OnUploading;
                this.progress = progress;
            }


            public void Dispose()
            {
                fileManager.Uploading -= this.OnUploading;
            }

            void OnUploading(object sender, UploadProgressStatus e)
            {
                // Events for other files are ignored; the name compared is the file name part of
                // the remote path.
                if (e.Filename == this.fileName)
                {
                    var progress = (int)e.Progress;
                    // Progress is truncated to a whole percent: 37.9 gives 37 and is skipped, 40.2
                    // gives 40 and is reported once, and a later 40.8 is skipped as a repeat.
                    // Since lastProgressLogged starts at 0, a reading of 0 percent is never
                    // reported.
                    if (progress != lastProgressLogged && progress % 10 == 0)
                    {
                        lastProgressLogged = progress;

                        if (progress < 100)
                        {
                            // Below 100 the message carries the uploaded and total sizes divided
                            // by 1024 together with the percent; 100 gets the finished message
                            // instead.
                            this.progress.Report(string.Format(Resources.MessagingFileManager_Progress_Uploading, this.fileName, e.Uploaded / 1024, e.Size / 1024, progress));
                        }
                        else
                        {
                            this.progress.Report(string.Format(Resources.MessagingFileManager_Progress_Uploaded, this.fileName));
                        }
                    }
                }
            }
        }
    }
}
