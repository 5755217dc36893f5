/*
 * Wraps an SSH.NET ScpClient to copy files, directories and streams to and from a remote host, and
 * re-raises its progress events with this object as the sender. Each public transfer first checks
 * disposal and then runs through Execute. Execute rebuilds and connects the inner client when it
 * is missing or disconnected, and repeats the action once after an SshException. The inner client
 * is the only shared state: InitializeInnerClient and DisposeInnerClient replace and tear it down,
 * and Dispose releases it for good.
 */
using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using Tracer = System.Diagnostics.Tracer;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Messaging SCP client
    /// </summary>
    /// <seealso cref="Xamarin.Messaging.Ssh.IMessagingScpClient" />
    public class MessagingScpClient : IMessagingScpClient, IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one tracer.
        /// </summary>
        private static readonly ITracer tracer = Tracer.Get<MessagingScpClient>();

        /// <summary>
        /// Kept so that each reconnect rebuilds the inner client with the same settings.
        /// </summary>
        private readonly ConnectionInfo connectionInfo;

        /// <summary>
        /// Null after DisposeInnerClient and whenever construction of the client failed. Execute
        /// replaces it whenever it finds it disconnected.
        /// </summary>
        private ScpClient innerClient;

        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagingScpClient"/> class.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        public MessagingScpClient(ConnectionInfo connectionInfo)
        {
            // Stored before InitializeInnerClient runs, because that method reads this field.
            this.connectionInfo = connectionInfo;
            // A failed connect is only traced, so the object is still created. IsConnected then
            // reports false, and the first transfer's Execute tries to connect again.
            try
            {
                InitializeInnerClient();
            }
            catch (Exception e)
            {
                tracer.Error(e, Properties.Resources.MessagingScpClient_ConnectError);
            }
        }

        /// <summary>
        /// Occurs when a file is being downloaded, providing progress information.
        /// </summary>
        public event EventHandler<DownloadProgressStatus> Downloading;

        /// <summary>
        /// Occurs when a file is being uploaded, providing progress information.
        /// </summary>
        public event EventHandler<UploadProgressStatus> Uploading;

        /// <summary>
        /// Gets a value indicating whether this client is connected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this client is connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected
        {
            // The null check covers a client that was torn down or never created, so callers can
            // ask at any time, including after Dispose.
            get { return innerClient != null && innerClient.IsConnected; }
        }

        /// <summary>
        /// Downloads the specified file from the connected SCP server into the specified stream.
        /// </summary>
        /// <param name="filename">Name of the file on the SCP host which needs to be downloaded.</param>
        /// <param name="destination">Stream destination.</param>
        public void Download(string filename, Stream destination)
        {
            CheckDisposed();
            // The closure captures filename and destination, so a retry inside Execute reuses the
            // same arguments.
            Execute(() =>
            {
                tracer.Verbose(Properties.Resources.MessagingScpClient_Downloading, filename);
                innerClient.Download(filename, destination);
            }, true);
        }

        /// <summary>
        /// Downloads the specified file from the connected SCP server into the specified file.
        /// </summary>
        /// <param name="filename">Name of the file on the SCP host which needs to be downloaded.</param>
        /// <param name="fileInfo">Destination file.</param>
        public void Download(string filename, FileInfo fileInfo)
        {
            CheckDisposed();
            Execute(() =>
            {
                tracer.Verbose(Properties.Resources.MessagingScpClient_Downloading, filename);
                innerClient.Download(filename, fileInfo);
            }, true);
        }

        /// <summary>
        /// Downloads the specified directory from the SCP server into the specified directory.
        /// </summary>
        /// <param name="directoryName">Directory on the SCP host which needs to be downloaded.</param>
        /// <param name="directoryInfo">Destination directory.</param>
        public void Download(string directoryName, DirectoryInfo directoryInfo)
        {
            CheckDisposed();
            Execute(() =>
            {
                tracer.Verbose(Properties.Resources.MessagingScpClient_Downloading, directoryName);
                innerClient.Download(directoryName, directoryInfo);
            }, true);
        }

        /// <summary>
        /// Uploads the specified stream to SCP server.
        /// </summary>
        /// <param name="source">Stream to upload.</param>
        /// <param name="path">Destination path.</param>
        public void Upload(Stream source, string path)
        {
            CheckDisposed();
            Execute(() =>
            {
                tracer.Verbose(Properties.Resources.MessagingScpClient_Uploading, path);
                innerClient.Upload(source, path);
            }, true);
        }

        /// <summary>
        /// Uploads the specified file to SCP server.
        /// </summary>
        /// <param name="fileInfo">File to upload.</param>
        /// <param name="path">Destination path.</param>
        public void Upload(FileInfo fileInfo, string path)
        {
            CheckDisposed();
            Execute(() =>
            {
                tracer.Verbose(Properties.Resources.MessagingScpClient_Uploading, path);
                innerClient.Upload(fileInfo, path);
            }, true);
        }

        /// <summary>
        /// Uploads the specified directory to SCP server.
        /// </summary>
        /// <param name="directoryInfo">Directory to upload.</param>
        /// <param name="path">Destination path.</param>
        public void Upload(DirectoryInfo directoryInfo, string path)
        {
            CheckDisposed();
            Execute(() =>
            {
                tracer.Verbose(Properties.Resources.MessagingScpClient_Uploading, path);
                innerClient.Upload(directoryInfo, path);
            }, true);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so disposing twice does nothing more.
            if (disposed)
            {
                return;
            }

            // disposed is set only on this path, so a call with false releases nothing and leaves
            // the client usable.
            if (disposing)
            {
                DisposeInnerClient();
                disposed = true;
            }
        }

        /// <summary>
        /// Called at the start of every public transfer, before Execute could reconnect a client
        /// that has been disposed.
        /// </summary>
        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("MessagingScpClient");
            }
        }

        private void InitializeInnerClient()
        {
            // Tears down any previous client first, so the old connection and its event wiring are
            // released before the replacement is built.
            if (innerClient != null)
            {
                DisposeInnerClient();
            }

            // The keep-alive interval comes from the shared MessagingContext setting, so every
            // rebuilt client gets the same value.
            innerClient = new ScpClient(connectionInfo)
            {
                KeepAliveInterval = MessagingContext.SSHKeepAliveInterval
            };

            // Each lambda reads the event when progress is reported, so subscribers added after
            // connecting still get progress. The null check skips raising when there are no
            // subscribers.
            innerClient.Downloading += (sender, args) => Downloading?.Invoke(this, new DownloadProgressStatus(args));
            innerClient.Uploading += (sender, args) => Uploading?.Invoke(this, new UploadProgressStatus(args));

            // Connect comes last so the handlers are attached before any transfer. If it throws,
            // innerClient is already assigned but not connected.
            innerClient.Connect();
        }

        private void DisposeInnerClient()
        {
            // Any failure during disconnect or disposal is logged as a warning instead of thrown,
            // so reconnecting and Dispose carry on.
            try
            {
                innerClient?.Disconnect();
                innerClient?.Dispose();
                innerClient = null;
            }
            catch (Exception e)
            {
                tracer.Warn(e);
            }
        }

        /// <summary>
        /// Only SshException is caught here; any other exception propagates to the caller of the
        /// transfer method.
        /// </summary>
        private void Execute(Action action, bool retry = true)
        {
            try
            {
                // This also holds on first use after the constructor failed to connect.
                if (!IsConnected)
                {
                    InitializeInnerClient();
                }

                action.Invoke();
            }
            catch (SshException e)
            {
                // retry is true on the first call and the nested call passes false, so an action
                // runs at most twice. Example: if the link dropped and the first attempt throws,
                // the nested call finds IsConnected false, builds and connects a new client, and
                // runs the action again.
                if (retry)
                {
                    tracer.Warn(e, Properties.Resources.MessagingScpClient_Error);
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
