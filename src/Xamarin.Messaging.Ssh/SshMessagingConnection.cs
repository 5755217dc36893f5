/*
 * Runs a messaging connection through an SSH tunnel to a remote machine. ConnectAsync first opens
 * the SSH session and forwards a free local port to the remote messaging port. It then asks the
 * supplied factory for a messaging connection bound to that local port. The host key fingerprint
 * is captured during the handshake, and a lazily created SCP client shares the same connection
 * settings. Losing either the SSH session or the messaging connection releases the forwarded port,
 * the SSH client and the SCP client, and marks the object disposed, so it cannot connect again.
 */
using System;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class SshMessagingConnection : IMessagingConnection
    {
        private static readonly ITracer tracer = Tracer.Get<SshMessagingConnection>();

        /// <summary>
        /// Receives the local forwarded port and builds the messaging connection that talks through
        /// it.
        /// </summary>
        private readonly Func<int, IMessagingConnection> connectionFactory;
        /// <summary>
        /// Remote port that the local forwarded port is tunnelled to.
        /// </summary>
        private readonly int port;
        private readonly ConnectionInfo sshConnectionInfo;

        private IMessagingConnection connection;
        private MessagingSshClient sshClient;
        /// <summary>
        /// Created on first read of ScpClient, using the same ConnectionInfo and therefore the same
        /// authentication method.
        /// </summary>
        private Lazy<MessagingScpClient> scpClient;
        /// <summary>
        /// Chosen in ConnectSsh and needed again by the factory and when stopping the forwarded
        /// port.
        /// </summary>
        private int localPort;
        private bool disposed;
        /// <summary>
        /// True while DisposeAsync is disconnecting the inner connection, so the Disconnected event
        /// that this raises does not start a second teardown.
        /// </summary>
        private bool disconnecting;

        public SshMessagingConnection(string host, int sshPort, string username, int port, Func<SecureString> passwordProvider)
            : this(host, sshPort, username, port, new MessagingAuthenticationMethod(username, passwordProvider))
        {
        }
        
        public SshMessagingConnection(string host, int sshPort, string username, int port, Func<SecureString> passwordProvider, Func<int, IMessagingConnection> connectionFactory)
            : this(host, sshPort, username, port, new MessagingAuthenticationMethod(username, passwordProvider))
        {
            this.connectionFactory = connectionFactory;
        }

        public SshMessagingConnection(string host, int sshPort, string username, int port, ISshInformationProvider sshInformationProvider, Func<int, IMessagingConnection> connectionFactory)
            : this(host, sshPort, username, port, new MessagingAuthenticationMethod(username, sshInformationProvider))
        {
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Serializes teardown triggered by the inner connection's Disconnected events.
        /// </summary>
        private readonly AsyncLock disconnectionLockObject = new AsyncLock();

        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = (sender, e) => { };

        private SshMessagingConnection(string host, int sshPort, string username, int port, MessagingAuthenticationMethod authenticationMethod)
        {
            AuthenticationMethod = authenticationMethod;
            this.port = port;
            this.sshConnectionInfo = new ConnectionInfo(
                host,
                sshPort,
                username,
                new AuthenticationMethod[] { this.AuthenticationMethod });

            this.sshClient = new MessagingSshClient(sshConnectionInfo, 0);
            sshClient.KeepAliveInterval = MessagingConstants.SSHKeepAliveInterval;

            this.sshClient.HostKeyReceived += (sender, e) =>
            {
                if (e.FingerPrint != null)
                {
                    // Stored as hyphen-separated hex pairs, the same form SshFingerprintRetriever
                    // produces.
                    Fingerprint = BitConverter.ToString(e.FingerPrint);
                }
            };

            this.sshClient.ErrorOccurred += (sender, e) =>
            {
                tracer.Error(e.Exception, Resources.SshMessagingConnection_UnexpectedError);
            };

			this.scpClient = new Lazy<MessagingScpClient>(() =>
			{
                return new MessagingScpClient(this.sshConnectionInfo);
            });

            this.Forwarder = new PortForwarder(this);
        }

        public IMessagingConnection InnerConnection => connection;

        public MessagingAuthenticationMethod AuthenticationMethod { get; }

        public string Fingerprint { get; private set; }
        
        public bool IsConnected
        {
            get
            {
                try
                {
                    // Both layers must be up; any exception while checking, such as from a client
                    // being torn down at that moment, reads as not connected.
                    return sshClient != null && sshClient.IsConnected && connection != null && connection.IsConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        public IMessagingClient Client => connection?.Client;

        public SshClient SshClient => this.sshClient;

        public IMessagingScpClient ScpClient => this.scpClient?.Value;

        public IPortForwarder Forwarder { get; }

        /// <summary>
        /// Does nothing if SSH is already connected; the forwarded port is only started after
        /// Connect leaves the client connected.
        /// </summary>
        public void ConnectSsh()
        {
            this.CheckDisposed();

            if (sshClient.IsConnected)
            {
                return;
            }

            sshClient.Disconnected += OnSshClientDisconnected;
            sshClient.Connect();

            if (sshClient.IsConnected)
            {
                // A free local port is picked, and traffic sent to it is forwarded to the remote
                // messaging port.
                this.localPort = PortForwarder.GetAvailablePort();
                this.Forwarder.StartForwardedPort(this.localPort, this.port, ForwardedPortType.Local);
            }
        }

        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = false)
        {
            this.CheckDisposed();

            ConnectSsh();

            // When the SSH session is not up after ConnectSsh, no messaging connection is created
            // and the caller gets null.
            if (!this.sshClient.IsConnected)
            {
                return null;
            }

            this.connection = this.connectionFactory.Invoke(this.localPort);
            // Subscribed so that a drop of the inner connection also closes the tunnel.
            this.connection.Disconnected += OnMessagingConnectionDisconnected;

            var client = await this.connection.ConnectAsync(cleanSession).ConfigureAwait(false);

            return client;
        }

        /// <summary>
        /// Disconnecting disposes the object; afterwards ConnectAsync and ConnectSsh throw
        /// ObjectDisposedException.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await this.DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        void IDisposable.Dispose()
        {
            // Blocks the calling thread until the asynchronous teardown finishes.
            this.DisconnectAsync().Wait();
        }

        protected virtual async Task DisposeAsync(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // Nothing is released when disposing is false.
            if (disposing)
            {
                try
                {
                    if (this.connection != null && this.connection.IsConnected)
                    {
                        disconnecting = true;
                        await this.connection.DisconnectAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // A failed inner disconnect is logged and reported to listeners as a manual
                    // disconnect; the teardown below still runs.
                    tracer.Warn(e, Resources.SshMessagingConnection_Dispose_Error);
                    Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.ManuallyDisconnected, e.Message));
                }
                finally
                {
                    // Runs whether or not the inner disconnect succeeded, so the tunnel and
                    // clients are released and the object ends up disposed.
                    this.DisconnectSsh();
                    this.connection = null;
                    disconnecting = false;
                    this.disposed = true;
                }
            }
        }

        private async void OnSshClientDisconnected(object sender, SshDisconnectReason e)
        {
            // Only a lost connection triggers teardown; other disconnect reasons are ignored here.
            if (e == SshDisconnectReason.Unexpected)
            {
                tracer.UserInfo(Resources.SshMessagingConnection_SessionDisconnected);
                await this.DisconnectAsync().ConfigureAwait(false);
            }
        }

        private async void OnMessagingConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            // Listeners are notified first, even when the drop was caused by this object's own
            // DisconnectAsync.
            this.Disconnected(this, e);

            // Checked once without the lock to skip waiting during a manual disconnect, then again
            // inside it in case the state changed while waiting. A repeated DisconnectAsync
            // returns at once because of the disposed flag.
            if (this.disconnecting)
            {
                return;
            }

            using (await this.disconnectionLockObject.LockAsync())
            {
                if (!this.disconnecting)
                {
                    tracer.Verbose(Resources.SshMessagingConnection_Disconnected, e.Reason, e.Message);
                    await this.DisconnectAsync().ConfigureAwait(false);
                }
            }
        }

        private void CheckDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("SshMessagingConnection");
            }
        }

        /// <summary>
        /// The forwarded port is stopped first, while the SSH client it was started on still
        /// exists. Each step catches and logs its own errors, so one failure does not skip the
        /// rest.
        /// </summary>
        private void DisconnectSsh()
        {
            this.StopForwardedPort();
            this.DisconnectSshClient();
            this.DisconnectScpClient();
        }

        private void StopForwardedPort()
        {
            try
            {
                this.Forwarder.StopForwardedPort(this.localPort, this.port, ForwardedPortType.Local);
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resources.SshMessagingConnection_StopForwardedPort_Error);
            }
        }

        private void DisconnectSshClient()
        {
            try
            {
                if (this.sshClient != null)
                {
                    if (this.sshClient.IsConnected)
                    {
                        this.sshClient.Disconnect();
                    }

                    this.sshClient.Dispose();
                    // Cleared so IsConnected reports false from now on.
                    this.sshClient = null;
                }
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resources.SshMessagingConnection_DisconnectSsh_Error);
            }
        }

        private void DisconnectScpClient()
        {
            try
            {
                // Reading Value here creates the SCP client if it was never used, and then
                // disposes it.
                if (this.scpClient != null && this.scpClient.Value != null)
                {
                    this.scpClient.Value.Dispose();
                    this.scpClient = null;
                }
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resources.SshMessagingConnection_DisconnectScp_Error);
            }
        }
    }
}
