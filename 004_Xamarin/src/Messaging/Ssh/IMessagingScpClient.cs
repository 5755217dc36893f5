/*
 * Wraps a copy channel that moves single streams, files or whole directories in either direction
 * and raises download and upload progress events. It is IDisposable, so whoever creates it must
 * dispose it.
 */
using System.IO;
using System;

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
