/*
 * Supplies MessagingEvents instances for a messaging service. Each call builds a new instance,
 * which at once starts registering its own handlers on that service, and Default offers one shared
 * factory.
 */
namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Messaging events factory
    /// </summary>
    /// <seealso cref="Xamarin.Messaging.Ssh.IMessagingEventsFactory" />
    public class MessagingEventsFactory : IMessagingEventsFactory
    {
        /// <summary>
        /// The default messaging events factory
        /// </summary>
        public static readonly MessagingEventsFactory Default = new MessagingEventsFactory();

        /// <summary>
        /// Creates the messaging events.
        /// </summary>
        /// <param name="messagingService">The messaging service.</param>
        /// <returns>The messaging event service</returns>
        public IMessagingEvents CreateMessagingEvents(IMessagingService messagingService)
        {
            return new MessagingEvents(messagingService);
        }
    }
}
