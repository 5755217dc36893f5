/*
 * Wraps an SSH session to a remote host and forwards a free local TCP port to a remote port. A
 * caller-supplied factory then builds an inner messaging connection over that tunnel. ConnectSsh
 * opens the SSH client and starts forwarding; ConnectAsync does the same, then passes the local
 * port to the factory and connects the inner client. SSH errors, an SSH disconnect with reason
 * None and loss of the inner connection all lead to DisconnectAsync. That closes the inner
 * connection, stops forwarding, disposes the SSH and SCP clients and marks the object disposed, so
 * an instance cannot be connected again.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Local to remote port-forwarded ssh client connection.
    /// </summary>
    /// <remarks>
    /// This client enables port-forwarded access to a remote server
    /// over ssh when the local port and remote ports differ.
    /// </remarks>
    public class SshMessagingConnection : IMessagingConnection, IDisposable
    {
        /// <summary>
        /// Serialises the disconnect triggered by inner-connection loss, so concurrent
        /// notifications do not run it twice.
        /// </summary>
        private readonly AsyncLock disconnectionLockObject = new AsyncLock();
        /// <summary>
        /// Receives the local forwarded port and returns a messaging connection that ConnectAsync
        /// then connects; only the constructors that take a factory set it.
        /// </summary>
        private readonly Func<int, Task<IMessagingConnection>> connectionFactory;
        private readonly int remoteTcpPort;
        private readonly ConnectionInfo sshConnectionInfo;
        private static readonly ITracer tracer = Tracer.Get<SshMessagingConnection>();

        private IMessagingConnection connection;
        private MessagingSshClient sshClient;
        private Lazy<MessagingScpClient> scpClient;
        /// <summary>
        /// Set by ConnectAsync; from then on IsConnected also requires the inner connection to be
        /// connected.
        /// </summary>
        private bool useInnerConnection;
        /// <summary>
        /// Local end of the forward; it stays 0 until ConnectSsh forwards a port.
        /// </summary>
        private int localTcpPort;
        private bool disposed;
        /// <summary>
        /// True while DisposeAsync is closing the inner connection, so that connection's own
        /// Disconnected event does not start a second disconnect.
        /// </summary>
        private bool disconnecting;

        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = delegate { };

        public SshMessagingConnection(string host, int sshPort, string username, int port, Func<SecureString> passwordProvider)
            : this(host, sshPort, username, port, new MessagingAuthenticationMethod(username, passwordProvider))
        {
        }

        public SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, Func<SecureString> passwordProvider, Func<int, Task<IMessagingConnection>> connectionFactory)
            : this(host, sshPort, username, remoteTcpPort, new MessagingAuthenticationMethod(username, passwordProvider))
        {
            this.connectionFactory = connectionFactory;
        }

        public SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, ISshInformationProvider sshInformationProvider, Func<int, Task<IMessagingConnection>> connectionFactory)
            : this(host, sshPort, username, remoteTcpPort, new MessagingAuthenticationMethod(username, sshInformationProvider))
        {
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Every constructor that takes a host and username ends here, wrapping its single
        /// authentication method into a ConnectionInfo.
        /// </summary>
        private SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, MessagingAuthenticationMethod authenticationMethod)
            : this(new ConnectionInfo(host, sshPort, username, new AuthenticationMethod[] { authenticationMethod }))
        {
            AuthenticationMethod = authenticationMethod;
            this.remoteTcpPort = remoteTcpPort;
        }

        public SshMessagingConnection(ConnectionInfo info)
        {
            sshConnectionInfo = info;

            sshClient = new MessagingSshClient(sshConnectionInfo, 0);
            sshClient.KeepAliveInterval = MessagingContext.SSHKeepAliveInterval;

            // Records the server's host key as dash-separated hex whenever one arrives during a
            // handshake.
            sshClient.HostKeyReceived += (sender, e) =>
            {
                if (e.FingerPrint != null)
                {
                    Fingerprint = BitConverter.ToString(e.FingerPrint);
                }
            };

            // This async void handler disconnects first, then raises Disconnected with reason
            // Error and the exception's message.
            sshClient.ErrorOccurred += async (sender, e) =>
            {
                tracer.Error(e.Exception, Resources.SshMessagingConnection_UnexpectedError);
                await DisconnectAsync().ConfigureAwait(false);
                Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Exception.Message));
            };

            // The SCP client is built on first access to ScpClient and shares the same
            // ConnectionInfo.
            scpClient = new Lazy<MessagingScpClient>(
                () => new MessagingScpClient(sshConnectionInfo));

            Forwarder = new PortForwarder(this);
        }

        /// <summary>
        /// Messaging connection created over the forwarded port.
        /// </summary>
        public IMessagingConnection InnerConnection { get { return connection; } }

        /// <summary>
        /// Authentication method to be used for this connection
        /// </summary>
        public MessagingAuthenticationMethod AuthenticationMethod { get; }

        /// <summary>
        /// Fingerprint of the remote host key.
        /// </summary>
        public string Fingerprint { get; private set; }

        public bool IsConnected
        {
            get
            {
                try
                {
                    // Any exception while querying the clients is treated as disconnected.
                    var connected = sshClient != null && sshClient.IsConnected;
                    if(useInnerConnection)
                        connected = connected && connection != null && connection.IsConnected;
                    return connected;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Messaging service client.
        /// </summary>
        public IMessagingClient Client
        {
            get { return connection?.Client; }
        }

        /// <summary>
        /// Ssh client.
        /// </summary>
        public SshClient SshClient { get { return sshClient; } }

        /// <summary>
        /// Secure copy client.
        /// </summary>
        public IMessagingScpClient ScpClient { get { return scpClient.Value; } }

        /// <summary>
        /// Port forwarding controller.
        /// </summary>
        public IPortForwarder Forwarder { get; }

        /// <summary>
        /// Connects the ssh client to the remote server and,
        /// optionally, forwards the port.
        /// </summary>
        public void ConnectSsh(bool forwardTcpPort = true)
        {
            CheckDisposed();

            // When already connected there is no new subscription, connect or port forward.
            if(sshClient.IsConnected)
                return;

            // OnSshClientDisconnected tears the whole object down when the session ends with
            // reason None.
            sshClient.Disconnected += OnSshClientDisconnected;
            sshClient.Connect();

            if(sshClient.IsConnected && forwardTcpPort)
            {
                // A port is forwarded only when the connect succeeded and forwarding was
                // requested. The chosen port is kept for ConnectAsync and StopForwardedPort.
                localTcpPort = PortForwarder.GetAvailablePort();
                Forwarder.StartForwardedPort(localTcpPort, remoteTcpPort, ForwardedPortType.Local);
            }
        }

        /// <summary>
        /// Connects this client to the remote server;
        /// connects all internal clients, forwards the port and 
        /// returns the configured messaging client
        /// </summary>
        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = false)
        {
            CheckDisposed();

            // Set before connecting, so IsConnected stays false until the inner connection is up
            // as well.
            useInnerConnection = true;

            // Forwarding is always on here, because the inner connection reaches the remote
            // service through localTcpPort.
            ConnectSsh();

            // A null result tells the caller the SSH connect did not succeed even though no
            // exception was thrown.
            if(!sshClient.IsConnected)
                return null;

            connection = await connectionFactory.Invoke(localTcpPort).ConfigureAwait(false);

            // Loss of the inner connection is relayed through this object's Disconnected event,
            // and then everything is disconnected.
            connection.Disconnected += OnMessagingConnectionDisconnected;

            return await connection.ConnectAsync(cleanSession).ConfigureAwait(false);
        }

        /// <summary>
        /// Disconnects from the remote server, releasing the clients and cleaning up all the resources.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Afterwards the object is always marked disposed, so later ConnectSsh or ConnectAsync
            // calls throw ObjectDisposedException.
            await DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        void IDisposable.Dispose()
        {
            // Blocks the calling thread until the asynchronous disconnect finishes.
            DisconnectAsync().Wait();
        }

        protected virtual async Task DisposeAsync(bool disposing)
        {
            if(disposed)
                return;
            
            if(disposing)
            {
                try
                {
                    // Returning here still runs the finally block. The SSH side is torn down and
                    // the object marked disposed even when no inner connection was ever made.
                    if(connection == null || !connection.IsConnected)
                        return;

                    disconnecting = true;

                    // disconnecting stays true across this await, so
                    // OnMessagingConnectionDisconnected skips its own disconnect.
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }
                catch(Exception ex)
                {
                    tracer.Warn(ex, Resources.SshMessagingConnection_Dispose_Error);
                    // A failed inner disconnect is reported as an Error disconnect instead of
                    // being thrown.
                    Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, ex.Message));
                }
                finally
                {
                    DisconnectSsh();
                    connection = null;
                    disconnecting = false;
                    disposed = true;
                }
            }
        }

        private async void OnSshClientDisconnected(object sender, SshDisconnectReason e)
        {
            // Only reason None leads to a full disconnect; other reasons are ignored by this
            // handler.
            if(e == SshDisconnectReason.None)
            {
                tracer.UserInfo(Resources.SshMessagingConnection_SessionDisconnected);
                await DisconnectAsync().ConfigureAwait(false);
            }
        }

        private async void OnMessagingConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            // Subscribers see every inner disconnect, including one this object started itself.
            Disconnected(this, e);

            if(!disconnecting)
            {
                using (await disconnectionLockObject.LockAsync())
                {
                    // Checked again under the lock, because DisposeAsync or another notification
                    // may have begun while this one waited.
                    if (!disconnecting)
                    {
                        tracer.Verbose(Resources.SshMessagingConnection_Disconnected, e.Reason, e.Message);
                        await DisconnectAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        private void CheckDisposed()
        {
            if(disposed)
                throw new ObjectDisposedException("SshMessagingConnection");
        }

        private void DisconnectSsh()
        {
            // Each step catches and logs its own exceptions, so one failing step does not stop the
            // others.
            StopForwardedPort();
            DisconnectSshClient();
            DisconnectScpClient();
        }

        private void StopForwardedPort()
        {
            try
            {
                // Also called when no port was forwarded and localTcpPort is still 0; any
                // exception is only logged.
                Forwarder.StopForwardedPort(localTcpPort, remoteTcpPort, ForwardedPortType.Local);
            }
            catch(Exception ex)
            {
                tracer.Warn(ex, Resources.SshMessagingConnection_StopForwardedPort_Error);
            }
        }

        private void DisconnectSshClient()
        {
            try
            {
                if (sshClient != null)
                {
                    if (sshClient.IsConnected)
                        sshClient.Disconnect();

                    sshClient.Dispose();
                    // Set to null so IsConnected and later disconnects see no client.
                    sshClient = null;
                }
            }
            catch(Exception ex)
            {
                tracer.Warn(ex, Resources.SshMessagingConnection_DisconnectSsh_Error);
            }
        }

        private void DisconnectScpClient()
        {
            try
            {
                // Reading Value creates the SCP client if it was never used, so it may be built
                // here only to be disposed.
                if(scpClient != null && scpClient.Value != null)
                {
                    scpClient.Value.Dispose();
                    scpClient = null;
                }
            }
            catch(Exception ex)
            {
                tracer.Warn(ex, Resources.SshMessagingConnection_DisconnectScp_Error);
            }
        }
    }
}
