/*
 * Builds the IMessagingEvents for a given IMessagingService.
 */
namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingEventsFactory
	{
		IMessagingEvents CreateMessagingEvents(IMessagingService messagingService);
	}
}
