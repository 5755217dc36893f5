namespace Xamarin.Messaging
{
	/// <summary>
	/// A status message that represents an Agent status change
	/// </summary>
	[Topic("xma/agent-status")]
	public class AgentStatusMessage
	{
		/// <summary>
		/// The agent name
		/// </summary>
		public string Agent { get; set; }

		/// <summary>
		/// The agent version
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// The message status
		/// </summary>
		/// <returns>The status.</returns>
		public AgentStatus Status { get; set; }

		/// <summary>
		/// The error message
		/// </summary>
		public string Error { get; set; }
	}
}
