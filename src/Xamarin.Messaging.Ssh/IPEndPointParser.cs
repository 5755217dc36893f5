using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Parses end points for ip-name with port or just name
	/// ex: 192.168.1.1:22 or 192.168.1.1, or localhost:22
	/// </summary>
	public static class IPEndPointParser
	{
		/// <summary>
		/// Gets the remote endpoint (host + port) from the address passed
		/// </summary>
		/// <returns>The remote endpoint.</returns>
		/// <param name="address">The target address string (Hostname:Port or Hostname).</param>
		public static async Task<IPEndPoint> GetRemoteEndpointAsync (string address)
		{
			// Port and host are parsed independently from the same string. "localhost" gets
			// MessagingConstants.SSHDefaultPort, while "localhost:2222" gets 2222.
			int sshPort = GetPortNumberOrDefault (address, MessagingConstants.SSHDefaultPort);
			string hostname = GetAddressOrHost (address);
			IPAddress remoteIP = await ResolveRemoteAddressAsync (hostname).ConfigureAwait (false);

			// Null here covers both an unresolvable host and a wildcard or broadcast address, so
			// callers cannot tell the two apart.
			if (!IsConnectable (remoteIP)) {
				return null;
			}

			return new IPEndPoint (remoteIP, sshPort);
		}

		/// <summary>
		/// Whether the specified hostName can be resolved the DNS lookup
		/// </summary>
		/// <param name="hostName">Host name.</param>
		public static async Task<bool> CanResolveRemoteAddressAsync (string hostName)
		{
			IPAddress address = await ResolveRemoteAddressAsync (hostName).ConfigureAwait (false);
			return address != null;
		}

		/// <summary>
		/// Resolves the host name to an ipaddress.
		/// If the dns name needs to be resolved, it will default to the IpV4 address
		/// </summary>
		/// <returns>The remote IP address.</returns>
		/// <param name="hostName">Host name.</param>
		public static async Task<IPAddress> ResolveRemoteAddressAsync (string hostName)
		{
			IPAddress ip = null;
			// Null or empty input returns null without attempting a lookup.
			if (string.IsNullOrEmpty (hostName)) {
				return ip;
			}

			// A literal is accepted as it is, so an IPv6 literal is kept even though DNS results
			// below are narrowed to IPv4.
			bool success = IPAddress.TryParse (hostName.Trim (), out ip);

			if (!success) {
				IEnumerable<IPAddress> addresses = await FastDnsResolveAsync (hostName).ConfigureAwait (false);
				// FirstOrDefault yields null when the lookup returned nothing or only non-IPv4
				// addresses.
				ip = addresses.FirstOrDefault (x => x.AddressFamily == AddressFamily.InterNetwork);
			}

			return ip;
		}

		/// <summary>
		/// Gets an list of host the  address list entries.
		/// Operation time is limited to the specified timeout
		/// </summary>
		/// <returns>The dns resolve async.</returns>
		/// <param name="address">Address to resolve.</param>
		/// <param name="timeout">Timeout.</param>
		public static async Task<IEnumerable<IPAddress>> FastDnsResolveAsync (string address, int timeout = 5000)
		{
			try {
				// The lookup is bounded by the timeout in milliseconds, 5000 by default.
				var addresses = await Dns.GetHostEntryAsync (address).Timeout (timeout).ConfigureAwait (false);
				return addresses?.AddressList?.Where (a => a != null);
			} catch (Exception) {
				// Any exception from the lookup or its time limit becomes an empty sequence, so
				// callers see no address instead of an exception.
				return Enumerable.Empty<IPAddress> ();
			}
		}

		/// <summary>
		/// Extracts the address or host from the address string.
		/// ex: localhost:22 extracts localhost and discards the port
		/// </summary>
		/// <returns>The address or host.</returns>
		/// <param name="value">Value.</param>
		public static string GetAddressOrHost (string value)
		{
			if (string.IsNullOrEmpty (value)) {
				return value;
			}

			// Keeps everything before the first colon. "localhost:22" gives "localhost", and a
			// value without a colon comes back whole.
			return value.Split (new char[] { ':' }).First ();
		}

		/// <summary>
		/// Extracts the port from the address string or sets the endpoint to the default port number
		/// </summary>
		/// <returns>The port number or default.</returns>
		/// <param name="value">Value.</param>
		/// <param name="defaultPortNumber">Default port number.</param>
		public static int GetPortNumberOrDefault (string value, int defaultPortNumber)
		{
			if (string.IsNullOrEmpty (value)) {
				return defaultPortNumber;
			}

			// RemoveEmptyEntries drops empty pieces, so "host:" yields one token and falls back to
			// the default port.
			var args = value.Split (":".ToCharArray (), StringSplitOptions.RemoveEmptyEntries);

			// Parse the port number
			if (args.Length > 1) {
				// Only the second token is read, so "host:22:extra" still gives 22.
				string portToken = args [1];
				int port;

				// A non-numeric port such as "host:ssh" fails TryParse and falls through to the
				// default.
				if (int.TryParse (portToken, out port) && port >= IPEndPoint.MinPort && port <= IPEndPoint.MaxPort) {
					return port;
				}
			}

			return defaultPortNumber;
		}

		/// <summary>
		/// Rejects null, the IPv4 and IPv6 wildcard and "none" addresses, and the IPv4 broadcast
		/// address.
		/// </summary>
		static bool IsConnectable (IPAddress address)
		{
			return (address != null) && !address.Equals (IPAddress.Any) && !address.Equals (IPAddress.Broadcast) && !address.Equals (IPAddress.IPv6Any)
				&& !address.Equals (IPAddress.IPv6None) && !address.Equals (IPAddress.None);
		}
	}
}
