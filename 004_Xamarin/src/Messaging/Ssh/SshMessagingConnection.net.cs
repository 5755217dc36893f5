/*
 * Wraps an SSH session that forwards a free local TCP port to a remote port; an inner messaging
 * connection built by a caller-supplied factory runs over that forward. ConnectAsync opens SSH and
 * the forward, then gets a connection for the local port from the factory and connects it.
 * ConnectSsh alone opens SSH without any inner connection. A lazily created SCP client uses the
 * same connection info. Teardown goes through DisposeAsync and can be started by an explicit
 * disconnect, an SSH error, a lost SSH session or the inner connection dropping; after it the
 * object is marked disposed and further connects throw.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Diagnostics;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class SshMessagingConnection : IMessagingConnection
    {
        private static readonly ITracer tracer = Tracer.Get<SshMessagingConnection>();

        private IMessagingConnection connection;

        /// <summary>
        /// Gets the local forwarded port and returns the inner connection; it is set only by the
        /// constructors that take it, and ConnectAsync depends on it.
        /// </summary>
        private readonly Func<int, Task<IMessagingConnection>> connectionFactory;

        private readonly int remoteTcpPort;
        private readonly ConnectionInfo sshConnectionInfo;
        private MessagingSshClient sshClient;
        private Lazy<MessagingScpClient> scpClient;

        /// <summary>
        /// Set by ConnectAsync, so that IsConnected then also requires the inner connection; after
        /// ConnectSsh alone only the SSH client counts.
        /// </summary>
        private bool useInnerConnection;

        /// <summary>
        /// Stays zero until ConnectSsh forwards a port.
        /// </summary>
        private int localTcpPort;

        private bool disposed;
        /// <summary>
        /// True while DisposeAsync disconnects the inner connection, so the Disconnected callback
        /// that results does not start a second teardown.
        /// </summary>
        private bool disconnecting;
        private readonly AsyncLock disconnectionLockObject = new AsyncLock();

        /// <summary>
        /// An empty handler is attached from the start, so the event can be raised without a null
        /// check.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> Disconnected = (sender, args) => { };

        public IMessagingConnection InnerConnection
        {
            get { return connection; }
        }

        public MessagingAuthenticationMethod AuthenticationMethod { get; }

        public string Fingerprint { get; private set; }

        public bool IsConnected
        {
            get
            {
                try
                {
                    bool connected = sshClient != null && sshClient.IsConnected;
                    if (useInnerConnection)
                        connected &= connection != null && connection.IsConnected;
                    return connected;
                }
                catch
                {
                    // Any exception while reading the client state counts as not connected.
                    return false;
                }
            }
        }

        public IMessagingClient Client
        {
            get { return connection != null ? connection.Client : null; }
        }

        public SshClient SshClient
        {
            get { return sshClient; }
        }

        public IMessagingScpClient ScpClient
        {
            // Reading Value creates the SCP client on first access; after teardown the Lazy is
            // null and this returns null.
            get { return scpClient != null ? scpClient.Value : null; }
        }

        public IPortForwarder Forwarder { get; }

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

        SshMessagingConnection(string host, int sshPort, string username, int remoteTcpPort, MessagingAuthenticationMethod authenticationMethod)
            : this(new ConnectionInfo(host, sshPort, username, authenticationMethod))
        {
            AuthenticationMethod = authenticationMethod;
            this.remoteTcpPort = remoteTcpPort;
        }

        public SshMessagingConnection(ConnectionInfo info)
        {
            sshConnectionInfo = info;
            sshClient = new MessagingSshClient(sshConnectionInfo);
            // The keep-alive interval comes from a shared setting, so every connection uses the
            // same value.
            sshClient.KeepAliveInterval = MessagingContext.SSHKeepAliveInterval;

            sshClient.HostKeyReceived += (sender, e) =>
            {
                // Keeps the server's host key fingerprint as hyphen-separated hex pairs for
                // callers to read after connecting.
                if (e.FingerPrint != null)
                    Fingerprint = BitConverter.ToString(e.FingerPrint);
            };

            // An async void handler: it tears the connection down first, then tells listeners that
            // the disconnect was caused by an error.
            sshClient.ErrorOccurred += async (sender, e) =>
            {
                tracer.Error(e.Exception, Resources.SshMessagingConnection_UnexpectedError);
                await DisconnectAsync().ConfigureAwait(false);
                Disconnected(this, new ClientDisconnectedEventArgs(ClientDisconnectedReason.Error, e.Exception.Message));
            };

            // Lazy, so the SCP client is built only when ScpClient is first read.
            scpClient = new Lazy<MessagingScpClient>(() => new MessagingScpClient(sshConnectionInfo));

            Forwarder = new PortForwarder(this);
        }

        public void ConnectSsh(bool forwardTcpPort = true)
        {
            CheckDisposed();

            // An already connected client makes this a no-op, and no new port forward is started.
            if (sshClient.IsConnected)
                return;

            try
            {
                // Subscribed before Connect, so a session lost later starts teardown.
                sshClient.Disconnected += OnSshClientDisconnected;
                sshClient.Connect();

                if (sshClient.IsConnected && forwardTcpPort)
                {
                    // Picks a free local port and forwards it to remoteTcpPort; ConnectAsync
                    // passes this port to the connection factory.
                    localTcpPort = PortForwarder.GetAvailablePort();
                    Forwarder.StartForwardedPort(localTcpPort, remoteTcpPort, ForwardedPortType.Local);
                }
            }
            catch (SshAuthenticationException ex)
            {
                var message = Resources.SshMessagingConnection_ConnectSsh_Authentication_Error;
                // SSH authentication failures are rethrown as MessagingAuthenticationException,
                // carrying whether SSH keys were in use.
                throw new MessagingAuthenticationException(message, ex, AuthenticationMethod.UseSshKeys);
            }
        }

        public async Task<IMessagingClient> ConnectAsync(bool cleanSession = false)
        {
            CheckDisposed();

            useInnerConnection = true;
            ConnectSsh();

            // Returns null instead of throwing when the SSH session did not come up.
            if (!sshClient.IsConnected)
                return null;

            connection = await connectionFactory(localTcpPort).ConfigureAwait(false);
            connection.Disconnected += OnMessagingConnectionDisconnected;

            return await connection.ConnectAsync(cleanSession).ConfigureAwait(false);
        }

        public async Task DisconnectAsync()
        {
            await DisposeAsync(true).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        void IDisposable.Dispose()
        {
            // Blocks the caller until the asynchronous teardown finishes.
            DisconnectAsync().Wait();
        }

        protected virtual async Task DisposeAsync(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                try
                {
                    // Returning here still runs the finally block, so with no connected inner
                    // connection the SSH and SCP clients are still torn down and the object is
                    // marked disposed.
                    if (connection == null || !connection.IsConnected)
                        return;

                    disconnecting = true;
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    tracer.Warn(ex, Resources.SshMessagingConnection_Dispose_Error);
                    // A failed inner disconnect is logged and reported to listeners as an error;
                    // cleanup still runs in finally.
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
            // Only a lost connection starts teardown; other disconnect reasons are ignored here.
            if (e == SshDisconnectReason.ConnectionLost)
            {
                tracer.UserInfo(Resources.SshMessagingConnection_SessionDisconnected);
                await DisconnectAsync().ConfigureAwait(false);
            }
        }

        private async void OnMessagingConnectionDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            // Listeners are always notified first, including when the disconnect was started from
            // this class.
            Disconnected(this, e);

            if (!disconnecting)
            {
                // The check is repeated under the lock, so concurrent drop notifications start
                // teardown only once.
                using (await disconnectionLockObject.LockAsync())
                {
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
            if (disposed)
                throw new ObjectDisposedException(nameof(SshMessagingConnection));
        }

        private void DisconnectSsh()
        {
            StopForwardedPort();
            DisconnectSshClient();
            DisconnectScpClient();
        }

        private void StopForwardedPort()
        {
            try
            {
                // Errors are logged and ignored so that the SSH and SCP clients are still disposed
                // afterwards.
                Forwarder.StopForwardedPort(localTcpPort, remoteTcpPort, ForwardedPortType.Local);
            }
            catch (Exception ex)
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
                    // Nulling the field makes IsConnected and SshClient report no session after
                    // teardown.
                    sshClient = null;
                }
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, Resources.SshMessagingConnection_DisconnectSsh_Error);
            }
        }

        private void DisconnectScpClient()
        {
            try
            {
                // Reading Value creates the SCP client if it was never requested, and it is then
                // disposed; the field is nulled so that ScpClient returns null afterwards.
                if (scpClient != null && scpClient.Value != null)
                {
                    scpClient.Value.Dispose();
                    scpClient = null;
                }
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, Resources.SshMessagingConnection_DisconnectScp_Error);
            }
        }
    }
}
