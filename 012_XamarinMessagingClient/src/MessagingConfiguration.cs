/*
 * Settings holder whose constructor sets the starting values: Normal message priority, a 10-second
 * waiting timeout and status reporting switched on. Callers may overwrite any of these afterward.
 */
namespace Xamarin.Messaging.Client
{
    public class MessagingConfiguration
    {
        public MessagingConfiguration()
        {
            DefaultMessagePriority = MessagePriority.Normal;
            DefaultWaitingTimeoutSecs = 10;
            ReportMessageStatus = true;
        }

        public MessagePriority DefaultMessagePriority { get; set; }

        public int DefaultWaitingTimeoutSecs { get; set; }

        public bool ReportMessageStatus { get; set; }
    }
}
