/*
 * Extends the SSH.NET client to report disconnections through its own Disconnected event. A
 * disconnect signalled by the library gives Disconnection, while a background poll every five
 * seconds gives Unexpected when a client once seen connected is found not connected, or when the
 * check throws. The poll starts in the constructor and stops on dispose.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using TimeoutException = Renci.SshNet.Common.SshOperationTimeoutException;
using Xamarin.Messaging.Diagnostics;
using ITracer = System.Diagnostics.ITracer;
using Tracer = System.Diagnostics.Tracer;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingSshClient : SshClient
    {
        static readonly ITracer tracer = Tracer.Get<MessagingSshClient>();

        static readonly int connectionCheckIntervalMillisecs = 5000;
        /// <summary>
        /// Set by the poll once the client is seen connected and cleared whenever a disconnect is
        /// reported, so a drop found by polling is reported once.
        /// </summary>
        bool latestState = false;
        IDisposable disconnectSubscription;

        public MessagingSshClient(ConnectionInfo connectionInfo, int keepAliveIntervalMillisecs = 0)
            : base(connectionInfo)
        {
            // Zero or a negative value keeps the library's default keep-alive.
            if (keepAliveIntervalMillisecs > 0)
            {
                KeepAliveInterval = TimeSpan.FromMilliseconds(keepAliveIntervalMillisecs);
            }
            ObserveDisconnection();
        }

        public event EventHandler<SshDisconnectReason> Disconnected;
        protected override void OnDisconnected()
        {
            base.OnDisconnected();

            latestState = false;
            Disconnected?.Invoke(this, SshDisconnectReason.Disconnection);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Errors from disposing are traced as warnings rather than thrown.
                base.Dispose(disposing);
                disconnectSubscription.Dispose();
            }
            catch (Exception ex)
            {
                tracer.Warn(ex);
            }
        }

        void ObserveDisconnection()
        {
            // Runs on its own thread, so Disconnected may be raised off the caller's thread.
            disconnectSubscription = Observable.Interval(TimeSpan.FromMilliseconds(connectionCheckIntervalMillisecs), NewThreadScheduler.Default)
                .Subscribe(_ =>
                {
                    try
                    {
                        if (IsConnected)
                        {
                            latestState = true;
                        }
                        else
                        {
                            if (latestState)
                            {
                                NotifyUnexpectedDisconnection();
                            }
                        }
                    }
                    catch
                    {
                        NotifyUnexpectedDisconnection();
                    }
                });
        }

        void NotifyUnexpectedDisconnection()
        {
            latestState = false;
            Disconnected?.Invoke(this, SshDisconnectReason.Unexpected);
        }
    }
}
