namespace Xamarin.Messaging
{
	/// <summary>
	/// Ping message.
	/// </summary>
	[Topic("xma/ping/{client}", "xma/ping/{ClientId}")]
	public class PingMessage
	{
	  /// <summary>
	  /// Gets the client identifier.
	  /// </summary>
	  /// <value>The client identifier.</value>
	  public string ClientId { get; set; }
	}
}
