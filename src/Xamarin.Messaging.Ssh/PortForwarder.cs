/*
 * Opens and closes SSH tunnels between the loopback interfaces of this machine and the remote
 * host, and picks a random free local port when none is given. Each started tunnel is kept in one
 * of two thread-safe maps keyed by its bound port, so a later stop call finds it by that port and
 * its type. Tunnels are added to the connection's SSH client before they start and removed from it
 * after they stop. Disposal stops every tracked tunnel, and any later start or stop call throws
 * ObjectDisposedException.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
    public class PortForwarder : IPortForwarder
    {
        private static readonly Random random = new Random();

        private readonly SshMessagingConnection connection;
        private readonly ConcurrentDictionary<int, ForwardedPort> localPorts;
        private readonly ConcurrentDictionary<int, ForwardedPort> remotePorts;

        private bool disposed;

        public PortForwarder(SshMessagingConnection connection)
        {
            this.connection = connection;

            localPorts = new ConcurrentDictionary<int, ForwardedPort>();
            remotePorts = new ConcurrentDictionary<int, ForwardedPort>();
        }

        public static int GetAvailablePort()
        {
            return GetAvailablePort(new ConnectionSettings());
        }

        /// <summary>
        /// A nonzero Port in the settings is returned without any check. Otherwise a random port is
        /// drawn from MinPortRange up to but not including MaxPortRange. The draw repeats until no
        /// active IPv4 TCP connection or listener uses that port as its local port.
        /// </summary>
        public static int GetAvailablePort(ConnectionSettings settings)
        {
            if (settings.Port != 0)
            {
                return settings.Port;
            }

            int port;
            lock (random)
            {
                port = random.Next(settings.MinPortRange, settings.MaxPortRange);
            }
            if (!IsPortAvailable(port))
            {
                port = GetAvailablePort(settings);
            }

            return port;
        }

        /// <summary>
        /// Uses the same number on both ends, so a tunnel on port 5000 here reaches port 5000 on
        /// the other side. The number is returned so the caller can stop the tunnel later.
        /// </summary>
        public int StartForwardedPort(ForwardedPortType type = ForwardedPortType.Local)
        {
            var port = GetAvailablePort();

            StartForwardedPort(port, type);

            return port;
        }

        public void StartForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            StartForwardedPort(port, port, type);
        }

        public void StartForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            CheckDisposed();

            ForwardedPort portForwarding = null;

            // A local forward listens on this machine at boundPort and reaches port on the
            // server's loopback. A remote forward listens on the server at boundPort and reaches
            // port on this machine.
            if (type == ForwardedPortType.Local)
            {
                portForwarding = new ForwardedPortLocal(
                    "127.0.0.1",
                    (uint) boundPort,
                    "127.0.0.1",
                    (uint) port);

                // The key is the bound port, the same key StopForwardedPort looks up.
                localPorts.TryAdd(boundPort, portForwarding);
            }
            else
            {
                portForwarding = new ForwardedPortRemote(
                    "127.0.0.1",
                    (uint) boundPort,
                    "127.0.0.1",
                    (uint) port);

                remotePorts.TryAdd(boundPort, portForwarding);
            }

            // SSH.NET will not start a forwarded port that has not been added to a client, so this
            // call must come before Start.
            connection?.SshClient?.AddForwardedPort(portForwarding);

            try
            {
                portForwarding.Start();
            }
            catch
            {
                ForwardedPort tracked;
                var ports = type == ForwardedPortType.Local ? localPorts : remotePorts;
                if (ports.TryGetValue(boundPort, out tracked) && tracked == portForwarding)
                {
                    ports.TryRemove(boundPort, out tracked);
                }

                connection?.SshClient?.RemoveForwardedPort(portForwarding);
                throw;
            }
        }

        public void StopForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            StopForwardedPort(port, port, type);
        }

        public void StopForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            CheckDisposed();

            ForwardedPort portForwarding = null;

            if (type == ForwardedPortType.Local)
            {
                localPorts.TryRemove(boundPort, out portForwarding);
            }
            else
            {
                remotePorts.TryRemove(boundPort, out portForwarding);
            }

            // A port that was never started here, or was already stopped, is ignored.
            if (portForwarding == null)
            {
                return;
            }

            try
            {
                portForwarding.Stop();
            }
            finally
            {
                connection?.SshClient?.RemoveForwardedPort(portForwarding);
            }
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

            // A call with disposing false does nothing, and the disposed flag stays unset.
            if (!disposing)
            {
                return;
            }

            // Errors from Stop are swallowed so that one failing tunnel does not keep the rest
            // open.
            foreach (var portForwarding in localPorts.Select(p => p.Value))
            {
                try
                {
                    try
                    {
                        portForwarding.Stop();
                    }
                    finally
                    {
                        connection?.SshClient?.RemoveForwardedPort(portForwarding);
                    }
                }
                catch
                {
                }
            }

            foreach (var portForwarding in remotePorts.Select(p => p.Value))
            {
                try
                {
                    try
                    {
                        portForwarding.Stop();
                    }
                    finally
                    {
                        connection?.SshClient?.RemoveForwardedPort(portForwarding);
                    }
                }
                catch
                {
                }
            }

            localPorts.Clear();
            remotePorts.Clear();

            disposed = true;
        }

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("PortForwarder");
            }
        }

        private static bool IsPortAvailable(int port)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var connections = properties.GetActiveTcpConnections();

            var listeners = properties.GetActiveTcpListeners();

            return !connections.Any(p => p.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork
                                      && p.LocalEndPoint.Port == port)
                && !listeners.Any(l => l.AddressFamily == AddressFamily.InterNetwork
                                    && l.Port == port);
        }
    }
}
