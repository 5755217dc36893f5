/*
 * Exposes a cancellation token that is cancelled when the given agent's last-will message arrives,
 * when no client is supplied, or when subscribing to the last-will topic fails. The subscription
 * is set up from the constructor and released by Dispose.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Properties;

namespace Xamarin.Messaging.Client
{
	public class AgentMonitor : IDisposable
	{
		static readonly ITracer tracer = Tracer.Get<AgentMonitor>();
		readonly CancellationTokenSource cancellationSource;
		readonly object subscriptionGate = new object();

		Task agentDisconnectionTask;
		IDisposable agentDisconnectionSubscription;
		bool disposed;

		public AgentMonitor(AgentInfo info, IMessagingClient client)
		{
			cancellationSource = new CancellationTokenSource();
			agentDisconnectionTask = MonitorAgentDisconnectionAsync(info, client);
		}

		public CancellationToken CancellationToken => cancellationSource.Token;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				lock (subscriptionGate)
				{
					agentDisconnectionSubscription?.Dispose();
					agentDisconnectionSubscription = null;
					disposed = true;
				}
				if (agentDisconnectionTask != null && agentDisconnectionTask.IsCompleted)
					agentDisconnectionTask.Dispose();
				agentDisconnectionTask = null;
			}
		}

		/// <summary>
		/// Keeps only last-will messages whose text contains this agent's client ID, so messages
		/// about other agents are ignored.
		/// </summary>
		async Task MonitorAgentDisconnectionAsync(AgentInfo info, IMessagingClient client)
		{
			// This runs before the first await, so with a null client the token is already
			// cancelled when the constructor returns.
			if (client == null)
			{
				cancellationSource.Cancel();
				return;
			}

			try
			{
				var stream = await client.Receiver.GetMessageReceiverAsync<string>(MessagingContext.LastWillTopic).ConfigureAwait(false);
				var subscription = stream.Stream.Where(w => w.Contains(info.ClientId)).Subscribe(w =>
				{
					tracer.Warn(w);
					cancellationSource.Cancel();
				});
				lock (subscriptionGate)
				{
					if (disposed)
						subscription.Dispose();
					else
						agentDisconnectionSubscription = subscription;
				}
			}
			catch (Exception exception)
			{
				tracer.Error(exception, Resources.AgentMonitor_AgentDisconnectionSubscribe_Error, MessagingContext.LastWillTopic);
				cancellationSource.Cancel();
			}
		}
	}
}
