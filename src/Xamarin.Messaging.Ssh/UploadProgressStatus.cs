/*
 * Wraps an SSH.NET SCP upload event as a snapshot of bytes sent, total size and percentage, for
 * example 512 of 2048 bytes giving 25.
 */
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
    public class UploadProgressStatus
    {
        public UploadProgressStatus(ScpUploadEventArgs args)
        {
            Filename = args.Filename;
            Size = args.Size;
            Uploaded = args.Uploaded;
            Progress = Size == 0 ? 100 : (double)Uploaded / Size * 100;
        }

        public string Filename { get; set; }

        public long Size { get; set; }

        public long Uploaded { get; set; }

        public double Progress { get; set; }

        public bool IsCompleted => Uploaded == Size;
    }
}
