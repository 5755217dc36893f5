/*
 * Builds an event source that is bound to the one messaging service it is given.
 */
namespace Xamarin.Messaging.Ssh
{
    public interface IMessagingEventsFactory
    {
        IMessagingEvents CreateMessagingEvents(IMessagingService messagingService);
    }
}
