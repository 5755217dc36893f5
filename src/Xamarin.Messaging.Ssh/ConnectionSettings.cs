/*
 * Mutable connection options with defaults set in the constructor. Clone returns a member-wise
 * copy. Every property is a value type or a string, so changing the clone leaves the original as
 * it was. A newly added property must also be listed in Clone, or copies get the default instead
 * of the source value.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Connection settings for the broker
	/// </summary>
	public class ConnectionSettings : ICloneable
	{
		/// <summary>
		/// Port, ClientIdPrefix and ZipsPath are not set here, so they start as 0, null and null.
		/// </summary>
		public ConnectionSettings ()
		{
			ConnectSshOnly = false;
			MinPortRange = 50000;
			MaxPortRange = 60000;
			// Seconds, not milliseconds. The start methods' own default timeout of 60000 ms is the
			// same 60 seconds.
			StartProcessTimeoutSecs = 60;
			StartBroker = true;
			ReconnectAutomatically = true;
			RestartAgentsAutomatically = true;
			KeepAliveEnabled = true;
			DeveloperMode = true;
		}

		/// <summary>
		/// Connect using a direct SSH connection to the client.
		/// </summary>
		/// <value><c>true</c> if direct SSH connection; otherwise, <c>false</c>.</value>
		public bool ConnectSshOnly { get; set; }

		/// <summary>
		/// Port used by the broker.
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Port range minimum used when launching SSH commands.
		/// </summary>
		public int MinPortRange { get; set; }

		/// <summary>
		/// Port range maximum used when launching SSH commands.
		/// </summary>
		public int MaxPortRange { get; set; }

		/// <summary>
		/// ClientId prefix to use when building the unique ClientId for this desktop or mobile device.
		/// </summary>
		public string ClientIdPrefix { get; set; }

		/// <summary>
		/// Time in seconds to wait for a started process.
		/// </summary>
		public int StartProcessTimeoutSecs{ get; set; }

		/// <summary>
		/// Start the broker automatically on connection start.
		/// </summary>
		public bool StartBroker { get; set; }

		/// <summary>
		/// Automatically reconnect via SSH when the connection is lost.
		/// </summary>
		public bool ReconnectAutomatically { get; set; }

		/// <summary>
		/// Automatically restart the agents using the same session information.
		/// </summary>
		public bool RestartAgentsAutomatically { get; set; }

		/// <summary>
		/// Working path for the xma agent and broker zips.
		/// </summary>
		public string ZipsPath { get; set; }

		/// <summary>
		/// Keep alive SSH connection while communication is active.
		/// </summary>
		public bool KeepAliveEnabled { get; set; }

		/// <summary>
		/// Start the remote applications in developer mode.
		/// </summary>
		/// <value><c>true</c> if developer mode; otherwise, <c>false</c>.</value>
		public bool DeveloperMode {get; set; }

		/// <summary>
		/// Creates a clone of this object
		/// </summary>
		public object Clone ()
		{
			// Properties left out of this initializer would take the constructor defaults. For
			// example, omitting DeveloperMode would make every clone true regardless of the
			// source.
			var result = new ConnectionSettings {
				ConnectSshOnly = ConnectSshOnly,
				Port = Port,
				MinPortRange = MinPortRange,
				MaxPortRange = MaxPortRange,
				ClientIdPrefix = ClientIdPrefix,
				StartProcessTimeoutSecs = StartProcessTimeoutSecs,
				StartBroker = StartBroker,
				ReconnectAutomatically = ReconnectAutomatically,
				RestartAgentsAutomatically = RestartAgentsAutomatically,
				ZipsPath = ZipsPath,
				KeepAliveEnabled = KeepAliveEnabled,
				DeveloperMode = DeveloperMode
			};

			return result;
		}
	}
}
