/*
 * Wraps the SSH client so that callers learn of both requested and unrequested disconnections
 * through one Disconnected event. A background timer polls IsConnected every five seconds, and
 * latestState records whether a connection has been seen, so the poll reports a drop only after
 * the client was once connected. OnDisconnected clears that flag and raises Disconnection instead,
 * so the next poll does not report a requested close again as unexpected.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingSshClient : SshClient
    {
        private static readonly ITracer tracer = Tracer.Get<MessagingSshClient>();
        private static readonly int connectionCheckIntervalMillisecs = 5000;

        /// <summary>
        /// Set by the poll while connected and cleared by both notifications, so a lost connection
        /// is reported once rather than on every later tick.
        /// </summary>
        private bool latestState;
        private readonly object stateLock = new object();
        private IDisposable disconnectSubscription;

        public event EventHandler<SshDisconnectReason> Disconnected;

        public MessagingSshClient(ConnectionInfo connectionInfo, int keepAliveIntervalMillisecs = 0)
            : base(connectionInfo)
        {
            // Zero or a negative value leaves the base client's keep-alive setting as it is.
            if (keepAliveIntervalMillisecs > 0)
            {
                KeepAliveInterval = TimeSpan.FromMilliseconds(keepAliveIntervalMillisecs);
            }

            ObserveDisconnection();
        }

        protected override void OnDisconnected()
        {
            base.OnDisconnected();

            lock (stateLock)
            {
                latestState = false;
            }

            Disconnected?.Invoke(this, SshDisconnectReason.Disconnection);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);

                disconnectSubscription.Dispose();
            }
            catch (Exception exc)
            {
                tracer.Warn(exc);
            }
        }

        private void ObserveDisconnection()
        {
            // Ticks run on a new-thread scheduler, so Disconnected handlers may run on a
            // background thread.
            disconnectSubscription = Observable
                .Interval(TimeSpan.FromMilliseconds(connectionCheckIntervalMillisecs),
                NewThreadScheduler.Default)
                .Subscribe(_ => 
                {
                    try
                    {
                        if (IsConnected)
                        {
                            lock (stateLock)
                            {
                                if (IsConnected)
                                {
                                    latestState = true;
                                }
                            }
                        }
                        else if (latestState)
                        {
                            NotifyUnexpectedDisconnection();
                        }
                    }
                    catch
                    {
                        // A failing check raises Unexpected whatever latestState holds.
                        NotifyUnexpectedDisconnection();
                    }
                });
        }

        private void NotifyUnexpectedDisconnection()
        {
            latestState = false;

            Disconnected?.Invoke(this, SshDisconnectReason.Unexpected);
        }
    }
}
