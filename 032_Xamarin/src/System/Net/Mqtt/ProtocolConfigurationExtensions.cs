/*
 * Sets the buffer size, keep-alive and waiting timeout that this messaging layer uses for MQTT.
 */
using System.Net.Mqtt;

namespace System.Net.Mqtt
{
	/// <summary>
	/// MQTT lib extensions.
	/// </summary>
	public static class ProtocolConfigurationExtensions
	{
		/// <summary>
		/// Configures the buffer size parameteres.
		/// </summary>
		/// <param name="configuration">Configuration.</param>
		public static ProtocolConfiguration AsMessagingDefault(this ProtocolConfiguration configuration)
		{
			configuration.BufferSize = 128 * 1024; //128K

			// Disable MQTT KeepAlive
			configuration.KeepAliveSecs = 0;

			configuration.WaitingTimeoutSecs = 10;

			// The same instance is returned after it has been changed in place, so the call can be
			// chained while building a configuration.
			return configuration;
		}
	}
}
