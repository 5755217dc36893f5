using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Defines a set of methods to use for port forwarding.
    /// </summary>
    public class PortForwarder : IPortForwarder, IDisposable
    {
        /// <summary>
        /// Shared by all instances through the static GetAvailablePort overloads.
        /// </summary>
        private static readonly Random random = new Random();
        private readonly SshMessagingConnection connection;
        /// <summary>
        /// Both maps are keyed by the bound port only, so the Stop overloads find a forward by
        /// boundPort and ignore the target port.
        /// </summary>
        private readonly ConcurrentDictionary<int, ForwardedPort> localPorts;
        private readonly ConcurrentDictionary<int, ForwardedPort> remotePorts;
        private bool disposed;

        /// <summary>
        /// Creates a new instance of the <see cref="PortForwarder" /> class.
        /// </summary>
        /// <param name="connection">The connection from which to create port forwarding.</param>
        public PortForwarder(SshMessagingConnection connection)
        {
            this.connection = connection;
            localPorts = new ConcurrentDictionary<int, ForwardedPort>();
            remotePorts = new ConcurrentDictionary<int, ForwardedPort>();
        }

        /// <summary>
        /// Gets an available port.
        /// </summary>
        /// <returns>An available port between 5000 and 60000.</returns>
        public static int GetAvailablePort()
        {
            // Reads the port settings from a freshly constructed ConnectionSettings, so the result
            // follows that type's default Port and range values.
            return GetAvailablePort(new ConnectionSettings());
        }

        /// <summary>
        /// Gets an available port within the specified <see cref="ConnectionSettings.MinPortRange" />
        /// and <see cref="ConnectionSettings.MaxPortRange" /> using the default <see cref="random" /> instance.
        /// <para />
        /// If the specified <see cref="ConnectionSettings.Port" /> value is not zero, returns that value.
        /// </summary>
        /// <returns>An available port between 5000 and 60000.</returns>
        public static int GetAvailablePort(ConnectionSettings settings)
        {
            // A fixed port in the settings wins, and no random number is drawn.
            if (settings.Port != 0)
                return settings.Port;

            // Random.Next excludes its upper bound: with a range of 5000 and 60000 the result lies
            // between 5000 and 59999. The number is drawn at random, and the port is not probed
            // before it is returned.
            return random.Next(settings.MinPortRange, settings.MaxPortRange);
        }

        /// <summary>
        /// Starts forwarding a port using a local port that is automatically assigned.
        /// </summary>
        /// <param name="type">The forwarded port type to be started.</param>
        /// <returns>The local port bound as used for forwarding.</returns>
        public int StartForwardedPort(ForwardedPortType type = ForwardedPortType.Local)
        {
            // The drawn number is used as both the bound port and the target port.
            var port = GetAvailablePort();
            StartForwardedPort(port, type);
            return port;
        }

        /// <summary>
        /// Starts forwarding the specified remote port to a local port with the same number.
        /// </summary>
        /// <param name="port">The port number to forward.</param>
        /// <param name="type">The forwarded port type to be started.</param>
        public void StartForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            StartForwardedPort(port, port, type);
        }

        /// <summary>
        /// Starts forwarding the specified remote port to a local bound port (for incoming connections).
        /// </summary>
        /// <param name="boundPort">The local bound port.</param>
        /// <param name="port">The port number to forward to on the remote end.</param>
        /// <param name="type">The forwarded port type to be started.</param>
        public void StartForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            CheckDisposed();

            ForwardedPort forwardedPort = null;
            if (type == ForwardedPortType.Local)
            {
                // A local forward listens on this machine at boundPort and carries each connection
                // to port on the host's own 127.0.0.1.
                forwardedPort = new ForwardedPortLocal("127.0.0.1", (uint) boundPort, "127.0.0.1", (uint) port);
                // If boundPort is already recorded, TryAdd keeps the earlier entry, and the new
                // forward is still added and started below.
                localPorts.TryAdd(boundPort, forwardedPort);
            }
            else
            {
                // A remote forward makes the host listen on boundPort and carries each connection
                // back to port on this machine's 127.0.0.1.
                forwardedPort = new ForwardedPortRemote("127.0.0.1", (uint) boundPort, "127.0.0.1", (uint) port);
                remotePorts.TryAdd(boundPort, forwardedPort);
            }

            // The forward is attached to the client before Start, because it runs on the client's
            // session. The null-conditionals skip the attach when there is no connection or
            // client.
            connection?.SshClient?.AddForwardedPort(forwardedPort);
            forwardedPort.Start();
        }

        /// <summary>
        /// Stops forwarding the specified port.
        /// </summary>
        /// <param name="port">The port to stop forwarding for.</param>
        /// <param name="type">The forwarded port type to be stopped.</param>
        public void StopForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            StopForwardedPort(port, port, type);
        }

        /// <summary>
        /// Stops forwarding the specified remote port to a local bound port.
        /// </summary>
        /// <param name="boundPort">The local bound port.</param>
        /// <param name="port">The port number to forward to on the remote end.</param>
        /// <param name="type">The forwarded port type to be stopped.</param>
        public void StopForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local)
        {
            CheckDisposed();

            ForwardedPort forwardedPort = null;
            if (type == ForwardedPortType.Local)
            {
                localPorts.TryRemove(boundPort, out forwardedPort);
            }
            else
            {
                remotePorts.TryRemove(boundPort, out forwardedPort);
            }

            // An unknown or already stopped bound port is a no-op.
            if (forwardedPort == null)
                return;

            // Stopped first, then detached from the client, which reverses the order used when
            // starting.
            forwardedPort.Stop();
            connection?.SshClient?.RemoveForwardedPort(forwardedPort);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            // A call from a finalizer path leaves the forwards alone, and the disposed flag stays
            // false.
            if (!disposing)
                return;

            // Failures from Stop are swallowed so that one failing forward does not keep the rest
            // from stopping.
            foreach (var port in localPorts.Select(p => p.Value))
            {
                try
                {
                    port.Stop();
                }
                catch
                {
                }
            }
            foreach (var port in remotePorts.Select(p => p.Value))
            {
                try
                {
                    port.Stop();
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
                throw new ObjectDisposedException("PortForwarder");
        }
    }
}
