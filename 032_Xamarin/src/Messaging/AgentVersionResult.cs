namespace Xamarin.Messaging
{
	/// <summary>
	/// Agent version result.
	/// </summary>
	public class AgentVersionResult
	{
		/// <summary>
		/// Gets or sets the client identifier.
		/// </summary>
		/// <value>The client identifier.</value>
		public string ClientId { get; set; }

		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public string Version { get; set; }
	}
}
