/*
 * Watches the messaging client for last-will notices about one agent and turns the first match
 * into a cancelled token. The constructor starts MonitorAgentDisconnectionAsync without awaiting
 * it, so CancellationToken can be handed out at once while the subscription is set up in the
 * background. Callers pass that token to work that should stop when the agent drops, and Dispose
 * tears down the subscription and the stored task.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class AgentMonitor : IDisposable
    {
        private static readonly ITracer tracer = Tracer.Get<AgentMonitor>();

        /// <summary>
        /// Cancelled either when no client is given or when a matching last-will message arrives;
        /// it is never reset, so a monitor's token goes from live to cancelled only once.
        /// </summary>
        private readonly CancellationTokenSource cancellationSource;
        private Task agentDisconnectionTask;
        private IDisposable agentDisconnectionSubscription;
        private bool disposed;
        private readonly object syncLock = new object();

        public AgentMonitor(AgentInfo info, IMessagingClient client)
        {
            cancellationSource = new CancellationTokenSource();

            // Not awaited here, so an exception thrown while getting the receiver stays inside the
            // stored task and does not reach the constructor.
            agentDisconnectionTask = MonitorAgentDisconnectionAsync(info, client);
        }

        public CancellationToken CancellationToken
        {
            get { return cancellationSource.Token; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                lock (syncLock)
                {
                    agentDisconnectionSubscription?.Dispose();
                    agentDisconnectionSubscription = null;

                    if (agentDisconnectionTask != null && agentDisconnectionTask.IsCompleted)
                    {
                        agentDisconnectionTask.Dispose();
                    }
                    agentDisconnectionTask = null;

                    disposed = true;
                }
            }
        }

        private async Task MonitorAgentDisconnectionAsync(AgentInfo info, IMessagingClient client)
        {
            // With no client nothing can be watched, so the token is cancelled at once, as if the
            // agent were already gone.
            if (client == null)
            {
                cancellationSource.Cancel();
                return;
            }

            var receiver = await client.Receiver.GetMessageReceiverAsync<string>(MessagingConstants.LastWillTopic).ConfigureAwait(false);
            // Last-will payloads are read as plain strings; any one whose text contains this
            // agent's ClientId counts as its disconnection, is logged as a warning and cancels the
            // token.
            var subscription = receiver.Stream
                                                     .Where(w => w.Contains(info.ClientId))
                                                     .Subscribe(w =>
                                                                {
                                                                    tracer.Warn(w);
                                                                    cancellationSource.Cancel();
                                                                });
            lock (syncLock)
            {
                if (!disposed)
                {
                    agentDisconnectionSubscription = subscription;
                    return;
                }
            }
            subscription.Dispose();
        }
    }
}
