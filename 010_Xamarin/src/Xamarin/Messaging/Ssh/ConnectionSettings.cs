/*
 * Mutable set of connection options whose defaults are set in the constructor. Clone copies every
 * property into a new instance, so a caller can adjust a copy without touching the original. The
 * constructor leaves Port at 0 and leaves ClientIdPrefix and ZipsPath null, so callers that need
 * them must set them.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Holds settings for the connection
    /// </summary>
    public class ConnectionSettings : ICloneable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionSettings"/> class.
        /// </summary>
        public ConnectionSettings()
        {
            // By default a full connection is made, with broker and agents, not SSH alone.
            this.ConnectSshOnly = false;
            // The default range for choosing a server port is 50000 to 60000; the values are
            // stored as given, and nothing here checks their order.
            this.MinPortRange = 50000;
            this.MaxPortRange = 60000;
            // Stored in seconds, while the commands' StartProcessAsync takes milliseconds: 60
            // seconds corresponds to the 60000 ms default there.
            this.StartProcessTimeoutSecs = 60;
            // The broker is installed and started unless this is turned off.
            this.StartBroker = true;
            // Reconnection and agent restarts are both enabled by default.
            this.ReconnectAutomatically = true;
            this.RestartAgentsAutomatically = true;
            // SSH keep-alive is on by default.
            this.KeepAliveEnabled = true;
            // Developer mode defaults to true, which by its property description keeps existing
            // components at their current version.
            this.DeveloperMode = true;
            // Three restart attempts are allowed by default; zero or negative values are stored
            // unchanged.
            this.RestartAgentsMaxAttempts = 3;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the connection with the server host is ssh only  (no broker, no agents).
        /// </summary>
        /// <value><c>true</c> for ssh only connection; otherwise, <c>false</c>.</value>
        public bool ConnectSshOnly { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the minimum port range to generate a port number to use in the connection in the server.
        /// </summary>
        /// <value>The minimum port range.</value>
        public int MinPortRange { get; set; }

        /// <summary>
        /// Gets or sets the max port range.
        /// </summary>
        /// <value>The max port range.</value>
        public int MaxPortRange { get; set; }

        /// <summary>
        /// Gets or sets the client identifier prefix to identify clients connecting to the server.
        /// </summary>
        /// <value>The client identifier prefix.</value>
        public string ClientIdPrefix { get; set; }

        /// <summary>
        /// Gets or sets the start process timeout in seconds.
        /// </summary>
        /// <value>The start process timeout seconds.</value>
        public int StartProcessTimeoutSecs { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Xamarin.Messaging.Ssh.ConnectionSettings"/> will install and start the broker in the server.
        /// </summary>
        /// <value><c>true</c> if start broker; otherwise, <c>false</c>.</value>
        public bool StartBroker { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance reconnect automatically.
        /// </summary>
        /// <value><c>true</c> if reconnect automatically; otherwise, <c>false</c>.</value>
        public bool ReconnectAutomatically { get; set; }

        /// <summary>
        /// Gets or sets if agents need to be restarted if not found the first time trying to connect with them.
        /// </summary>
        /// <value><c>true</c> if restart agents; otherwise, <c>false</c>.</value>
        public bool RestartAgentsAutomatically { get; set; }

        /// <summary>
        /// Gets or sets number of restart attemps for an agent when is not found in the server after starting it.
        /// </summary>
        /// <value>The restart agents maximum attempts.</value>
        public int RestartAgentsMaxAttempts { get; set; }

        /// <summary>
        /// Gets or sets the zips path where the application to be installed in the server are located.
        /// </summary>
        /// <value>The zips path.</value>
        public string ZipsPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether keep alive ssh connection will be enabled.
        /// </summary>
        /// <value><c>true</c> if keep alive is enabled; otherwise, <c>false</c>.</value>
        public bool KeepAliveEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether developer more should be enabled, which does not upgrade the current
        /// version of any existing component during connection.
        /// </summary>
        /// <value><c>true</c> if developer more is enabled; otherwise, <c>false</c>.</value>
        public bool DeveloperMode { get; set; }

        /// <summary>
        /// Clone the instance.
        /// </summary>
        public object Clone()
        {
            // All thirteen properties are copied, and each is a value type or an immutable string,
            // so the copy shares no mutable state with the source. Callers must cast the object
            // result back to ConnectionSettings.
            return new ConnectionSettings
            {
                ConnectSshOnly = this.ConnectSshOnly,
                Port = this.Port,
                MinPortRange = this.MinPortRange,
                MaxPortRange = this.MaxPortRange,
                ClientIdPrefix = this.ClientIdPrefix,
                StartProcessTimeoutSecs = this.StartProcessTimeoutSecs,
                StartBroker = this.StartBroker,
                ReconnectAutomatically = this.ReconnectAutomatically,
                RestartAgentsAutomatically = this.RestartAgentsAutomatically,
                RestartAgentsMaxAttempts = this.RestartAgentsMaxAttempts,
                ZipsPath = this.ZipsPath,
                KeepAliveEnabled = this.KeepAliveEnabled,
                DeveloperMode = this.DeveloperMode
            };
        }
    }
}
