namespace Xamarin.Messaging
{
	/// <summary>
	/// Get agent version message.
	/// </summary>
	[Topic("xma/version/{client}", "xma/version/{ClientId}")]
	public class GetAgentVersionMessage
	{
		/// <summary>
		/// Gets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }
	}
}
