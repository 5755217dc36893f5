/*
 * Captures one SSH.NET SCP download progress event in settable properties and derives a percentage
 * from it.
 */
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Provides information of the current download operation.
	/// </summary>
	public class DownloadProgressStatus
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.DownloadProgressStatus"/> class.
		/// </summary>
		/// <param name="args">Arguments with the information of the download operation.</param>

		public DownloadProgressStatus(ScpDownloadEventArgs args)
		{
			// These values are copied once. Setting Downloaded or Size later does not recompute
			// Progress, although IsCompleted compares them live.
			Filename = args.Filename;
			Size = args.Size;
			Downloaded = args.Downloaded;

			// Casting Size to double avoids integer division, which would give 0 until the end.
			// For example, 512 of 2048 bytes gives 0.25 * 100 = 25. An empty file counts as
			// fully downloaded.
			Progress = Size == 0 ? 100 : Downloaded / (double)Size * 100;
		}

		/// <summary>
		/// The file being downloaded.
		/// </summary>
		/// <value>The name of the file.</value>
		public string Filename { get; set; }

		/// <summary>
		/// File total size.
		/// </summary>
		/// <value>The file size.</value>
		public long Size { get; set; }

		/// <summary>
		/// Indicates how much of the file has been downloaded (absolute value).
		/// </summary>
		/// <value>The downloaded file.</value>
		public long Downloaded { get; set; }

		/// <summary>
		/// Indicates how much of the file has been downloaded (percentage).
		/// </summary>
		/// <value>The downloaded file.</value>
		public double Progress { get; set; }

		/// <summary>
		/// Gets a value indicating whether the file has been downloaded
		/// </summary>
		/// <value><c>true</c> if completed; otherwise, <c>false</c>.</value>
		public bool IsCompleted { get { return Downloaded == Size; } }
	}
}
