/*
 * Declares a disposable SCP client that copies streams, single files or whole directories to and
 * from the host. It raises Downloading and Uploading progress events, and IsConnected reports the
 * link state.
 */
using System;
using System.IO;

namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingScpClient : IDisposable
	{
		event EventHandler<DownloadProgressStatus> Downloading;
		event EventHandler<UploadProgressStatus> Uploading;

		bool IsConnected { get; }

		void Download(string filename, Stream destination);
		void Download(string filename, FileInfo fileInfo);
		void Download(string directoryName, DirectoryInfo directoryInfo);
		void Upload(Stream source, string path);
		void Upload(FileInfo fileInfo, string path);
		void Upload(DirectoryInfo directoryInfo, string path);
	}
}
