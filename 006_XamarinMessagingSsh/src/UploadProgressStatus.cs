/*
 * Captures one SCP upload event and adds completion as a percentage.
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
            // Percentage uploaded, e.g. 512 of 2048 bytes gives 25. Because the division is done
            // in double, a Size of 0 gives NaN or infinity instead of throwing.
            Progress = (double)Uploaded / Size * 100;
        }
        
        public string Filename { get; set; }
        public long Size { get; set; }
        public long Uploaded { get; set; }
        public double Progress { get; set; }
        /// <summary>
        /// Compares raw byte counts, so an upload of 0 bytes with nothing sent counts as completed.
        /// </summary>
        public bool IsCompleted { get { return Uploaded == Size; } }
    }
}
