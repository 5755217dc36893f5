/*
 * Turns a remote agent's disconnection into cancellation of a token that callers read from
 * CancellationToken. The constructor subscribes to the messaging service's status events and
 * starts an unawaited task that subscribes to last-will messages. Any of three cases cancels the
 * current token source: a last-will message mentioning the agent's client id, a missing messaging
 * client, or a failed subscription. When the service later reports this agent as Disconnected
 * after such a cancellation, the source is replaced, so tokens read from then on start
 * uncancelled.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Monitors the state of a remote agent.
    /// </summary>
    public class AgentMonitor : IDisposable
    {
        /// <summary>The tracer object. </summary>
        private static readonly ITracer tracer = Tracer.Get<AgentMonitor>();

        /// <summary>
        /// Guards cancellationSource while it is read, cancelled or replaced from the status
        /// handler, the last-will stream and callers of CancellationToken.
        /// </summary>
        private readonly object lockObject = new object();

        private bool disposed = false;
        private readonly AgentInfo agentInfo;
        private readonly IMessagingService messagingService;
        private CancellationTokenSource cancellationSource;
        private Task agentDisconnectionTask;
        private IDisposable agentDisconnectionSubscription;

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentMonitor"/> class.
        /// </summary>
        /// <param name="agentInfo">Agent info.</param>
        /// <param name="messagingService">Messaging service.</param>
        public AgentMonitor(AgentInfo agentInfo, IMessagingService messagingService)
        {
            this.cancellationSource = new CancellationTokenSource();
            this.agentInfo = agentInfo;
            this.messagingService = messagingService;

            this.messagingService.AgentStatusChanged += OnAgentStatusChanged;

            // Not awaited: the task runs synchronously up to its first await and then continues in
            // the background, and it catches its own errors.
            this.agentDisconnectionTask = MonitorAgentDisconnectionAsync();
        }

        /// <summary>
        /// Gets the cancellation token that indicates whether the task must be cancelled and stopped.
        /// </summary>
        /// <value>The cancellation token.</value>
        public CancellationToken CancellationToken
        {
            get
            {
                lock (this.lockObject)
                {
                    // Tokens already handed out stay cancelled after a reset, so callers must read
                    // this property again to get the replacement token.
                    return this.cancellationSource.Token;
                }
            }
        }

        /// <summary>
        /// Releases all resources used by this <see cref="AgentMonitor"/> object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources used by this <see cref="AgentMonitor"/> object.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c>, disposing managed resources,
        /// otherwise, just unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.messagingService.AgentStatusChanged -= OnAgentStatusChanged;

                lock (this.lockObject)
                {
                    this.agentDisconnectionSubscription?.Dispose();
                    this.agentDisconnectionSubscription = null;
                    this.disposed = true;
                }

                if (this.agentDisconnectionTask != null && this.agentDisconnectionTask.IsCompleted)
                {
                    this.agentDisconnectionTask.Dispose();
                }
                this.agentDisconnectionTask = null;

                // The flag is set only on the managed path, so a call with false changes nothing
                // and a later Dispose(true) still runs.
                this.disposed = true;
            }
        }

        private void OnAgentStatusChanged(object sender, AgentStatusData e)
        {
            if (e.Agent.ClientId == this.agentInfo.ClientId &&
                e.Status == AgentStatus.Disconnected)
            {
                // A reset happens only after a cancellation; a Disconnected status while the token
                // is still live leaves it alone.
                if (this.cancellationSource.Token.IsCancellationRequested)
                {
                    ResetCancellationToken();
                }
            }
        }

        private async Task MonitorAgentDisconnectionAsync()
        {
            // With no messaging client there is nothing to watch, so the token is cancelled at
            // once.
            if (this.messagingService.MessagingClient == null)
            {
                RequestCancellation();
                return;
            }

            try
            {
                var lastWill = await this.messagingService.MessagingClient.Receiver
                    .GetLastWillReceiverAsync()
                    .ConfigureAwait(false);

                // Last-will payloads are matched by substring on the agent's ClientId, and each
                // match logs the payload and cancels.
                var subscription = lastWill.Stream
                    .Where(w => w.Contains(agentInfo.ClientId))
                    .Subscribe(w =>
                    {
                        tracer.Warn(w);
                        RequestCancellation();
                    });

                lock (this.lockObject)
                {
                    if (!this.disposed)
                    {
                        agentDisconnectionSubscription = subscription;
                        subscription = null;
                    }
                }

                subscription?.Dispose();
            }
            catch (Exception e)
            {
                tracer.Error(e, Resources.AgentMonitor_AgentDisconnectionSubscribe_Error, MessagingContext.LastWillTopic);
                // The log names MessagingContext.LastWillTopic; failing to subscribe is treated
                // the same as a disconnection.
                RequestCancellation();
            }
        }

        private void RequestCancellation()
        {
            // Checked again inside the lock; calling Cancel on an already-cancelled source has no
            // further effect.
            if (this.cancellationSource != null)
            {
                lock (this.lockObject)
                {
                    if (this.cancellationSource != null)
                    {
                        this.cancellationSource.Cancel();
                    }
                }
            }
        }

        private void ResetCancellationToken()
        {
            if (this.cancellationSource != null)
            {
                lock (this.lockObject)
                {
                    if (this.cancellationSource != null)
                    {
                        // The previous source is replaced, without being disposed or cancelled
                        // again.
                        this.cancellationSource = new CancellationTokenSource();
                    }
                }
            }
        }
    }
}
