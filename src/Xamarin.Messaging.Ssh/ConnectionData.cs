/*
 * Mutable holder for an SSH endpoint: host name, IP address, port and user name.
 */
using System.Net;

namespace Xamarin.Messaging.Ssh
{
	public class ConnectionData
	{
		public string Host { get; set; }

		public IPAddress Address { get; set; }

		public int Port { get; set; }

		public string User { get; set; }
	}
}
