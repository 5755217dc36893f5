namespace Xamarin.Messaging
{
	/// <summary>
	/// Ack message.
	/// </summary>
	public class AckMessage
	{
		/// <summary>
		/// The client unique identifier.
		/// </summary>
		/// <returns>The client identifier.</returns>
		public string ClientId { get; set; }
	}
}
