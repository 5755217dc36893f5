/*
 * Turns status messages arriving through a messaging service into three .NET events, one each for
 * agent, client and message status. The constructor starts registering handlers without waiting,
 * so an event can fire only after its matching registration has completed. Registration runs in
 * sequence inside one try block: a failure is logged as a user error, and the handlers after the
 * failing one are never registered.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingEvents : IMessagingEvents
    {
        static readonly ITracer tracer = Tracer.Get<MessagingEvents>();
        readonly IMessagingService messagingService;
        readonly Task handlersRegistrationTask;

        public MessagingEvents(IMessagingService messagingService)
        {
            this.messagingService = messagingService;

            // The task is stored but not awaited, so construction returns before any handler is
            // registered and registration errors never reach the caller.
            this.handlersRegistrationTask = RegisterHandlersAsync();
        }

        public event EventHandler<AgentStatusData> AgentStatusChanged;

        public event EventHandler<ClientStatusData> ClientStatusChanged;

        public event EventHandler<MessageStatusMessage> MessageStatusChanged;

        protected virtual void OnAgentStatusChanged(AgentStatusData e)
        {
            AgentStatusChanged?.Invoke(this, e);
        }

        protected virtual void OnClientStatusChanged(ClientStatusData e)
        {
            ClientStatusChanged?.Invoke(this, e);
        }

        protected virtual void OnMessageStatusChanged(MessageStatusMessage e)
        {
            this.MessageStatusChanged?.Invoke(this, e);
        }

        private async Task RegisterHandlersAsync()
        {
            try
            {
                await this.messagingService.RegisterHandlerAsync(
                    new DefaultHandler<AgentStatusMessage>( 
                        message => OnAgentStatusChanged(new AgentStatusData(new AgentInfo(message.Agent, message.Version), message.Status, message.Error))))
                        .ConfigureAwait(false);

                await this.messagingService.RegisterHandlerAsync(
                    new DefaultHandler<ClientStatusMessage>(
                        message => OnClientStatusChanged(new ClientStatusData(message.ClientId, message.Status))))
                        .ConfigureAwait(false);

                // Message status messages are raised as they arrive, without conversion.
                await this.messagingService.RegisterHandlerAsync(
                    new DefaultHandler<MessageStatusMessage>(
                        message => OnMessageStatusChanged(message)))
                        .ConfigureAwait(false);

                await this.messagingService.RegisterHandlerAsync(new PingHandler()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.UserError(ex, Resources.MessagingEvents_InitializationError);
            }
        }
    }
}
