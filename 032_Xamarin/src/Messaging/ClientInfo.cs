namespace Xamarin.Messaging
{
	/// <summary>
	/// Get active agents message.
	/// </summary>
	[Topic("xma/clients")]
	public class GetActiveClientsMessage
	{
	}

	/// <summary>
	/// Get active agents result.
	/// </summary>
	public class GetActiveClientsResult
	{
		/// <summary>
		/// Gets or sets the list of active clients
		/// </summary>
		/// <value>The active clients.</value>
		public string[] ActiveClients { get; set; }
	}
}
