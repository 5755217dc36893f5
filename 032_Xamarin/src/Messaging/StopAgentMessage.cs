namespace Xamarin.Messaging
{
	/// <summary>
	/// Stop agent message.
	/// </summary>
	[Topic("xma/stop-agent/{client}", "xma/stop-agent/{ClientId}")]
	public class StopAgentMessage
	{
	  /// <summary>
	  /// Gets the client identifier.
	  /// </summary>
	  /// <value>The client identifier.</value>
	  public string ClientId { get; set; }
	}
}
