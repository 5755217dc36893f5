/*
 * Relays status messages from the messaging service as ordinary .NET events. The constructor
 * subscribes to the service's Connected event. Each time that event fires, it registers handlers
 * for agent, client and message status plus a ping handler. Incoming messages are turned into
 * event arguments and raised through the protected virtual On methods, which subclasses can
 * override.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Default implementation of messaging events for the SSH Client
	/// </summary>
	public class MessagingEvents : IMessagingEvents
	{
		static readonly ITracer tracer = Tracer.Get<MessagingEvents> ();
		/// <summary>
		/// Kept so that OnConnected can register handlers on the same service that raised
		/// Connected.
		/// </summary>
		readonly IMessagingService messagingService;

		/// <summary>
		/// Occurs when agent status changed.
		/// </summary>
		public event EventHandler<AgentStatusEventArgs> AgentStatusChanged = delegate {};

		/// <summary>
		/// Occurs when client status changed.
		/// </summary>
		public event EventHandler<ClientStatusEventArgs> ClientStatusChanged = delegate {};

		/// <summary>
		/// Occurs when message status changed.
		/// </summary>
		public event EventHandler<MessageStatusMessage> MessageStatusChanged = delegate {};

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.MessagingEvents"/> class.
		/// </summary>
		/// <param name="messagingService">Messaging service.</param>
		public MessagingEvents (IMessagingService messagingService)
		{
			this.messagingService = messagingService;
			// This subscription is never removed, so handlers are registered again on every
			// connection the service reports.
			this.messagingService.Connected += OnConnected;
		}

		/// <summary>
		/// Raises the message status changed event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected virtual void OnMessageStatusChanged (MessageStatusMessage e)
		{
			// Each event starts with an empty delegate, so Invoke never meets a null invocation
			// list, even when there are no subscribers.
			MessageStatusChanged.Invoke (this, e);
		}

		/// <summary>
		/// Raises the agent status changed event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected virtual void OnAgentStatusChanged (AgentStatusEventArgs e)
		{
			AgentStatusChanged.Invoke (this, e);
		}

		/// <summary>
		/// Raises the client status changed event.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected virtual void OnClientStatusChanged(ClientStatusEventArgs e)
		{
			ClientStatusChanged.Invoke (this, e);
		}

		/// <summary>
		/// Nothing awaits this async void handler, so the catch below is the only place a
		/// registration failure is observed.
		/// </summary>
		async void OnConnected (object sender, EventArgs e)
		{
			try {
				var agentHandler = new DefaultHandler<AgentStatusMessage> (message => {
					// The agent name and version are wrapped together into an AgentInfo.
					OnAgentStatusChanged (new AgentStatusEventArgs (new AgentInfo (message.Agent, message.Version), message.Status, message.Error));
				});

				// Registrations run one after another; if one throws, the later handlers are not
				// registered.
				await messagingService.RegisterHandlerAsync (agentHandler).ConfigureAwait (false);

				var clientHandler = new DefaultHandler<ClientStatusMessage> (message => {
					OnClientStatusChanged (new ClientStatusEventArgs (message.ClientId, message.Status));
				});

				await messagingService.RegisterHandlerAsync (clientHandler).ConfigureAwait (false);

				var messageHandler = new DefaultHandler<MessageStatusMessage> (message => {
					OnMessageStatusChanged (message);
				});

				await messagingService.RegisterHandlerAsync (messageHandler).ConfigureAwait (false);

				// The ping handler is registered last and raises no event in this class.
				await messagingService.RegisterHandlerAsync (new PingHandler ()).ConfigureAwait (false);
			} catch (Exception ex) {
				// Failures are logged as user errors and not rethrown.
				tracer.UserError (ex, Properties.Resources.MessagingEvents_InitializationError);
			}
		}
	}
}
