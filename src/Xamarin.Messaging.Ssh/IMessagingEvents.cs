/*
 * Declares status-change events for agents, the client and messages; IMessagingService exposes one
 * through MessagingEvents.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
	public interface IMessagingEvents
	{
		event EventHandler<AgentStatusEventArgs> AgentStatusChanged;
		event EventHandler<ClientStatusEventArgs> ClientStatusChanged;
		event EventHandler<MessageStatusMessage> MessageStatusChanged;
	}
}
