/*
 * Wraps an SSH.NET ScpClient built from a stored ConnectionInfo and rebuilds and reconnects it
 * whenever a transfer finds it disconnected. Each public transfer first checks disposal and then
 * runs through Execute, which connects on demand and repeats the action once after an
 * SshException. Progress events from whichever inner client is current are re-raised from this
 * object, so subscribers keep receiving them across reconnections.
 */
using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Exposes the <see cref="ScpClient"/> with all of its logic and supports reconnection.
    /// </summary>
    public class MessagingScpClient : IMessagingScpClient, IDisposable
    {
        private static readonly ITracer tracer = Tracer.Get<MessagingScpClient>();

        /// <summary>
        /// Kept so that every reconnection can build a fresh client with the same settings.
        /// </summary>
        private readonly ConnectionInfo connectionInfo;

        /// <summary>
        /// Replaced by a new instance on each reconnect and set to null when torn down.
        /// </summary>
        private ScpClient innerClient;
        private bool disposed;

        public event EventHandler<DownloadProgressStatus> Downloading;
        public event EventHandler<UploadProgressStatus> Uploading;

        /// <summary>
        /// False both when no client exists and when the current one has dropped, and either case
        /// makes Execute rebuild it.
        /// </summary>
        public bool IsConnected => innerClient != null && innerClient.IsConnected;

        public MessagingScpClient(ConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
            // A failed first connection is only logged, so the object is still created and the
            // first transfer tries to connect again through Execute.
            try
            {
                InitializeInnerClient();
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.MessagingScpClient_ConnectError);
            }
        }

        /// <summary>
        /// Like every transfer method here, throws ObjectDisposedException after disposal and
        /// otherwise runs through Execute's reconnect and retry.
        /// </summary>
        public void Download(string filename, Stream destination)
        {
            CheckDisposed();
            var start = destination?.CanSeek == true ? destination.Position : 0;
            Execute(
                () =>
                {
                    tracer.Verbose(Resources.MessagingScpClient_Downloading, filename);
                    if (destination?.CanSeek == true) destination.Position = start;
                    innerClient.Download(filename, destination);
                });
        }

        public void Download(string filename, FileInfo fileInfo)
        {
            CheckDisposed();
            Execute(
                () =>
                {
                    tracer.Verbose(Resources.MessagingScpClient_Downloading, filename);
                    innerClient.Download(filename, fileInfo);
                });
        }

        public void Download(string directoryName, DirectoryInfo directoryInfo)
        {
            CheckDisposed();
            Execute(
                () =>
                {
                    tracer.Verbose(Resources.MessagingScpClient_Downloading, directoryName);
                    innerClient.Download(directoryName, directoryInfo);
                });
        }

        public void Upload(Stream source, string path)
        {
            CheckDisposed();
            var start = source?.CanSeek == true ? source.Position : 0;
            Execute(() =>
            {
                tracer.Verbose(Resources.MessagingScpClient_Uploading, path);
                if (source?.CanSeek == true) source.Position = start;
                innerClient.Upload(source, path);
            });
        }

        public void Upload(FileInfo fileInfo, string path)
        {
            CheckDisposed();
            Execute(
                () =>
                {
                    tracer.Verbose(Resources.MessagingScpClient_Uploading, path);
                    innerClient.Upload(fileInfo, path);
                });
        }

        public void Upload(DirectoryInfo directoryInfo, string path)
        {
            CheckDisposed();
            Execute(
                () =>
                {
                    tracer.Verbose(Resources.MessagingScpClient_Uploading, path);
                    innerClient.Upload(directoryInfo, path);
                });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // disposed is only set on this path, after which every transfer call throws
            // ObjectDisposedException.
            if (disposing)
            {
                DisposeInnerClient();

                this.disposed = true;
            }
        }

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(MessagingScpClient));
            }
        }

        private void InitializeInnerClient()
        {
            // Any previous client is disconnected and disposed before a new one replaces it,
            // releasing its session and event handlers.
            if (innerClient != null)
            {
                this.DisposeInnerClient();
            }

            innerClient = new ScpClient(connectionInfo);
            innerClient.KeepAliveInterval = MessagingConstants.SSHKeepAliveInterval;

            // Handlers are attached to each new client and wrap SSH.NET's arguments in this
            // library's status types, with this wrapper as sender.
            innerClient.Downloading += (sender, args) => Downloading?.Invoke(this, new DownloadProgressStatus(args));
            innerClient.Uploading += (sender, args) => Uploading?.Invoke(this, new UploadProgressStatus(args));

            // Connect can throw: in the constructor that is only logged, while inside Execute it
            // propagates unless it is an SshException.
            innerClient.Connect();
        }

        private void DisposeInnerClient()
        {
            // Teardown errors are logged as warnings and not rethrown, so a broken connection can
            // still be replaced.
            try
            {
                try
                {
                    innerClient?.Disconnect();
                }
                finally
                {
                    var client = innerClient;
                    innerClient = null;
                    client?.Dispose();
                }
            }
            catch (Exception ex)
            {
                tracer.Warn(ex);
            }
        }

        /// <summary>
        /// A first SshException is logged and the action runs once more with retry off,
        /// reconnecting first if the connection dropped. An SshException on that second run
        /// propagates to the caller, as do other exceptions.
        /// </summary>
        private void Execute(Action action, bool retry = true)
        {
            try
            {
                if (!IsConnected)
                {
                    InitializeInnerClient();
                }

                action.Invoke();
            }
            catch (SshException ex)
            {
                // Ssh exceptions are because of connection lost or a temporary error,
                // this usually happens receiving the output from a process with lot of data
                if (retry)
                {
                    tracer.Warn(ex, Resources.MessagingScpClient_Error);
                    Execute(action, false);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
