/*
 * Moves files between local streams or paths and the remote machine, and can also delete files or
 * check that they exist. Upload progress is reported through the Uploading event.
 */
using System.Threading.Tasks;
using System.IO;
using System;

namespace Xamarin.Messaging.Ssh
{
    public interface IMessagingFileManager
    {
        event EventHandler<UploadProgressStatus> Uploading;

        /// <summary>
        /// The stream overloads return a success flag and take a retry count that defaults to 3.
        /// The second overload reports progress through an IProgress of strings instead of the
        /// logProgress switch.
        /// </summary>
        Task<bool> UploadFileAsync(Stream source, string file, bool calculateChecksum = false, int retryAttemps = 3, bool logProgress = false, bool useCache = true);
        Task<bool> UploadFileAsync(Stream source, string file, IProgress<string> progress, bool calculateChecksum = false, int retryAttemps = 3, bool useCache = true);

        /// <summary>
        /// These overloads locate remote files by application name, session id and path. The
        /// two-path download instead takes a server path and a local path directly.
        /// </summary>
        Task UploadFileAsync(string appName, string sessionId, string path, bool useCache = true);
        Task UploadFileAsync(Stream source, string appName, string sessionId, string path, bool useCache = true);

        Task DownloadFileAsync(string appName, string sessionId, string path);
        Task DownloadFileAsync(string appName, string sessionId, string path, string localPath);
        Task DownloadFileAsync(string serverPath, string localPath);

        Task DeleteFileAsync(string appName, string sessionId, string path);

        Task<bool> FileExistsAsync(string appName, string sessionId, string path);
    }
}
