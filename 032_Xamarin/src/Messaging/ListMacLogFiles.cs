namespace Xamarin.Messaging
{
	/// <summary>
	/// List mac log files message.
	/// </summary>
	[Topic("xma/list-log-files")]
	public class ListMacLogFilesMessage
	{
	}

	/// <summary>
	/// Get a mac log file message.
	/// </summary>
	[Topic("xma/list-log-file")]
	public class MacLogFileMessage
	{
		/// <summary>
		/// The full path to the log file
		/// </summary>
		public string LogFile { get; set; }
	}
}
