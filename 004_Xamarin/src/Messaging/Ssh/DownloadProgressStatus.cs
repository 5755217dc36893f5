/*
 * Snapshots SCP download progress; for example, 512 of 2048 bytes gives a Progress of 25. With a
 * Size of 0, Progress is NaN or infinity and IsCompleted depends only on Downloaded being 0.
 */
using System;
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
    public class DownloadProgressStatus
    {
        public DownloadProgressStatus(ScpDownloadEventArgs args)
        {
            Filename = args.Filename;
            Size = args.Size;
            Downloaded = args.Downloaded;
            Progress = ((double)Downloaded / (double)Size) * 100;
        }

        public string Filename { get; set; }

        public long Size { get; set; }

        public long Downloaded { get; set; }

        public double Progress { get; set; }

        public bool IsCompleted => Downloaded == Size;
    }
}
