/*
 * Supplies MessagingEvents instances through the factory interface, with a shared Default instance
 * for callers that need no customisation.
 */
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Default factory for messaging events. Used by SSH Client.
	/// </summary>
	public class MessagingEventsFactory : IMessagingEventsFactory
	{
		/// <summary>
		/// Default instance
		/// </summary>
		public static readonly MessagingEventsFactory Default = new MessagingEventsFactory ();

		/// <summary>
		/// Creates the messaging events instance used by the SSH client
		/// </summary>
		/// <returns>The messaging events.</returns>
		/// <param name="messagingService">Messaging service.</param>
		public IMessagingEvents CreateMessagingEvents (IMessagingService messagingService)
		{
			// Each call builds a new object that subscribes to the service's Connected event.
			// Calling it twice for one service therefore registers each handler twice on every
			// connection.
			return new MessagingEvents (messagingService);
		}
	}
}
