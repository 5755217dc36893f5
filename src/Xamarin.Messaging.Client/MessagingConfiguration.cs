/*
 * Holds client-wide messaging defaults in settable properties. A new instance starts at Normal
 * priority, a 60-second response wait and message status reporting switched on.
 */
using System.Net.Mqtt;

namespace Xamarin.Messaging.Client
{
    public class MessagingConfiguration
    {
        public MessagingConfiguration()
        {
            DefaultMessagePriority = MessagePriority.Normal;
            DefaultWaitingTimeoutSecs = 60;
            ReportMessageStatus = true;
        }

        public MessagePriority DefaultMessagePriority
        {
            get; 
            set;
        }

        public int DefaultWaitingTimeoutSecs
        {
            get;
            set;
        }

        public bool ReportMessageStatus
        {
            get;
            set;
        }
    }
}
