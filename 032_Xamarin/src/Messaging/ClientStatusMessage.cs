namespace Xamarin.Messaging
{
	/// <summary>
	/// Client status message.
	/// </summary>
	[Topic("xma/client-status")]
	public class ClientStatusMessage
	{
		/// <summary>
		/// The client unique identifier.
		/// </summary>
		/// <returns>The client identifier.</returns>
		public string ClientId { get; set; }

		/// <summary>
		/// The status of the client.
		/// </summary>
		/// <returns>The status.</returns>
		public ClientStatus Status { get; set; }
	}
}
