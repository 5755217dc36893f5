/*
 * Holds the options for a messaging connection over SSH, with defaults set in the constructor.
 * Clone copies them so that one set can be adjusted without changing another.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Every property is a bool, int or string, so a copy made by Clone shares no mutable state
    /// with its source.
    /// </summary>
    public class ConnectionSettings : ICloneable
    {
        /// <summary>
        /// Port, ClientIdPrefix and ZipsPath are left unset here, so they start as 0, null and
        /// null.
        /// </summary>
        public ConnectionSettings()
        {
            ConnectSshOnly = false;
            // The defaults give the range 50000 to 60000; the setters accept any int.
            MinPortRange = 50000;
            MaxPortRange = 60000;
            // Seconds, whereas StartProcessAsync on agents and the broker takes milliseconds: the
            // default of 60 here corresponds to their 60000.
            StartProcessTimeoutSecs = 60;
            // With StartBroker true and ConnectSshOnly false, the default is to upload and start
            // the broker, agents and client.
            StartBroker = true;
            // Reconnect and agent restart are both on by default, with restarts capped by
            // RestartAgentsMaxAttempts.
            ReconnectAutomatically = true;
            RestartAgentsAutomatically = true;
            KeepAliveEnabled = true;
            // The commands classes take a developerMode flag of their own and pass it on to
            // StartProcessWithLaunchCtlAsync.
            DeveloperMode = true;
            // Defaults to three restart attempts.
            RestartAgentsMaxAttempts = 3;
        }

        /// <summary>
        /// Gets or sets a value indicating whether Xamarin.Messaging should connect to SSH server only.
        /// If true, agents, brokers and client won't be uploaded to and started on SSH server.
        /// </summary>
        public bool ConnectSshOnly { get; set; }

        /// <summary>
        /// Gets or sets port used for client/broker/agents communication.
        /// If not specified, random port will be generated based on MinPortRange and MaxPortRange
        /// </summary>
        public int Port { get; set; }

        public int MinPortRange { get; set; }

        public int MaxPortRange { get; set; }

        /// <summary>
        /// Null unless set, because the constructor gives it no default.
        /// </summary>
        public string ClientIdPrefix { get; set; }

        /// <summary>
        /// Gets or sets the number of seconds to wait for start newly uploaded processes (ie: broker or agent) on SSH Server. The default is 60 seconds.
        /// </summary>
        public int StartProcessTimeoutSecs { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Xamarin.Messaging should start broker on host located on SSH Server.
        /// If true, broker, agents and client will be uploaded to and started on SSH server.
        /// </summary>
        public bool StartBroker { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Xamarin.Messaging should try to connect automatically when connection ends unexpectedly or not.
        /// Automatic reconnect only works if the process was started in the same process as original.
        /// This is the default implementation for the mobile devices.
        /// </summary>
        public bool ReconnectAutomatically { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Xamarin.Messaging should try to re-start a registered agent when it ends unexpectedly.
        /// Restart ends on disconnection.
        /// Automatic agents restart only works if Xamarin.Messaging start then.
        /// This is the default implementation for the desktop clients.
        /// </summary>
        public bool RestartAgentsAutomatically { get; set; }

        public int RestartAgentsMaxAttempts { get; set; }

        /// <summary>
        /// Gets or sets a value with the path where the zips for agents, broker and messaging client are.
        /// </summary>
        public string ZipsPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Xamarin.Messaging should try to keep alive the SSH connection when idle.
        /// Xamarin.Messaging Broker will need to be available when keep alive starts.
        /// This is used to detect when the network connection comes up again after Xamarin.Messaging lost connectivity.
        /// </summary>
        public bool KeepAliveEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Xamarin.Messaging reinstalls client, broker and agents again or not when
        /// those are already installed on the SSH server.
        /// </summary>
        public bool DeveloperMode { get; set; }

        /// <summary>
        /// Just perfoms a field by field shallow copy from this instance.
        /// </summary>
        /// <returns>A clone of this object.</returns>
        public object Clone()
        {
            // Lists each property by hand, so a property added to the class is dropped by Clone
            // unless it is added here too.
            return new ConnectionSettings()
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
