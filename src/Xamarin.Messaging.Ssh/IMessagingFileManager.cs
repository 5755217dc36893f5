/*
 * Declares file transfers between the local machine and the remote host. A transfer names either
 * an explicit server path or an app name, session id and path, and Uploading reports upload
 * progress.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingFileManager
	{
		event EventHandler<UploadProgressStatus> Uploading;
		/// <summary>
		/// Only this overload returns a Boolean and takes a retry count (3 by default), an optional
		/// checksum and progress logging. Caching is off by default here but on in the
		/// app-and-session uploads.
		/// </summary>
		Task<bool> UploadFileAsync(Stream source, string file, bool calculateChecksum = false, int retryAttemps = 3, string description = "", bool logProgress = false, bool useCache = false);
		Task UploadFileAsync(string appName, string sessionId, string path, bool useCache = true);
		Task UploadFileAsync(Stream source, string appName, string sessionId, string path, bool useCache = true);
		Task DownloadFileAsync(string appName, string sessionId, string path);
		Task DownloadFileAsync(string appName, string sessionId, string path, string localPath);
		Task DownloadFileAsync(string serverPath, string localPath);
	}
}
