namespace Xamarin.Messaging.Messages
{
	/// <summary>
	/// Register main client message.
	/// </summary>
	[Xamarin.Messaging.Topic("xma/register-main-client")]
	public class RegisterMainClient
	{
		/// <summary>
		/// The client unique identifier.
		/// </summary>
		public string ClientId { get; set; }
	}
}
