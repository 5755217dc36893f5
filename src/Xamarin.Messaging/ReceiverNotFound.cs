namespace Xamarin.Messaging
{
	/// <summary>
	/// Receiver not found message.
	/// </summary>
	public class ReceiverNotFound
	{
		/// <summary>
		/// Gets the topic.
		/// </summary>
		/// <value>The topic.</value>
		public string Topic { get; set; }

		/// <summary>
		/// Gets the sender identifier.
		/// </summary>
		/// <value>The sender identifier.</value>
		public string SenderId { get; set; }

		/// <summary>
		/// Gets the payload.
		/// </summary>
		/// <value>The payload.</value>
		public byte[] Payload { get; set; }
	}
}
