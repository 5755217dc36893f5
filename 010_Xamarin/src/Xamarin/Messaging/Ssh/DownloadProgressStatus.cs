/*
 * Snapshot of an SCP download's progress, built from SSH.NET's ScpDownloadEventArgs and adding a
 * percentage and a completion flag.
 */
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Reports the download progress status as a percentage
    /// </summary>
    public class DownloadProgressStatus
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.DownloadProgressStatus"/> class.
        /// </summary>
        /// <param name="args">Status args.</param>
        public DownloadProgressStatus(ScpDownloadEventArgs args)
        {
            // The values are copied at construction, but the setters let them change later;
            // IsCompleted always compares the current Downloaded and Size.
            this.Filename = args.Filename;
            this.Size = args.Size;
            this.Downloaded = args.Downloaded;
            // The percentage is computed from byte counts in floating point, so 512 of 2048 bytes
            // gives 25; a Size of 0 yields NaN or infinity instead of throwing.
            this.Progress = ((double)(args.Downloaded) / (double)args.Size) * 100;
        }

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        /// <value>The filename.</value>
        public string Filename { get; set; }

        /// <summary>
        /// Gets or sets the size of the file.
        /// </summary>
        /// <value>The size.</value>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the bytes downloaded.
        /// </summary>
        /// <value>The downloaded.</value>
        public long Downloaded { get; set; }

        /// <summary>
        /// Gets or sets the progress in percentage.
        /// </summary>
        /// <value>The progress.</value>
        public double Progress { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is completed.
        /// </summary>
        /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
        public bool IsCompleted => this.Downloaded == this.Size;
    }
}
