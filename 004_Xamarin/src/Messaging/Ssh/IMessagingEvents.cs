/*
 * Exposes three status events, one each for the agent, the client and individual messages, which
 * the events factory builds around one messaging service.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
    public interface IMessagingEvents
    {
        event EventHandler<AgentStatusData> AgentStatusChanged;
        event EventHandler<ClientStatusData> ClientStatusChanged;
        event EventHandler<MessageStatusMessage> MessageStatusChanged;
    }
}
