/*
 * Turns a user-entered host[:port] string into an endpoint for an SSH connection.
 * GetRemoteEndpointAsync splits the text into host and port, then resolves the host by parsing it
 * as a literal IP address or, failing that, by a DNS lookup capped by a timeout. It returns null
 * when nothing usable comes back or when the address is a wildcard, broadcast or none value. DNS
 * failures are caught and come back as a null address rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    public static class IPEndPointParser
    {
        public static async Task<IPEndPoint> GetRemoteEndpointAsync(string address)
        {
            var addressOrHost = GetAddressOrHost(address);
            var sshPort = GetPort(address);
            var ipAddress = await ResolveRemoteAddressAsync(addressOrHost).ConfigureAwait(false);
            // Null here covers both a host that did not resolve and an address that IsConnectable
            // rejects, so callers have to check for null.
            return IsConnectable(ipAddress) ? new IPEndPoint(ipAddress, sshPort) : null;
        }

        public static async Task<bool> CanResolveRemoteAddressAsync(string address)
        {
            // Resolves the whole string as given, without the host/port split that
            // GetRemoteEndpointAsync does.
            return await ResolveRemoteAddressAsync(address).ConfigureAwait(false) != null;
        }

        public static async Task<IPAddress> ResolveRemoteAddressAsync(string address)
        {
            IPAddress ipAddress = null;

            if (string.IsNullOrEmpty(address))
            {
                return ipAddress;
            }

            // Only the parse uses the trimmed text; when it is not a literal address, the first
            // IPv4 or IPv6 entry from DNS is taken, or null if there is none.
            if (!IPAddress.TryParse(address.Trim(), out ipAddress))
            {
                var ipAddresses = await FastDnsResolveAsync(address).ConfigureAwait(false);
                ipAddress =
                    ipAddresses.FirstOrDefault(
                        x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            }

            return ipAddress;
        }

        public static string GetAddressOrHost(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return address;
            }

            // Exactly two parts means host and port: "build:2222" gives "build", while "::1"
            // splits into three parts and comes back whole.
            var addressParts = address.Split(':');

            if (addressParts.Count() != 2)
            {
                return address;
            }

            return addressParts.First();
        }

        public static int GetPort(string address, int defaultPortNumber = 22)
        {
            if (string.IsNullOrEmpty(address))
            {
                return defaultPortNumber;
            }

            int portNumber = 0;
            // As in GetAddressOrHost, empty parts are kept, so "build:" yields an empty port and
            // the default 22; "build:abc" fails to parse and also falls back to the default.
            var addressParts = address.Split(':');
            if (addressParts.Count() == 2)
            {
                if (!int.TryParse(addressParts.Last(), out portNumber))
                {
                    portNumber = defaultPortNumber;
                }
            }
            else
            {
                portNumber = defaultPortNumber;
            }

            return portNumber;
        }

        async static Task<IEnumerable<IPAddress>> FastDnsResolveAsync(string address, int timeout = 5000)
        {
            try
            {
                var hostEntry = await GetHostEntryAsync(address).Timeout(timeout).ConfigureAwait(false);
                // A null entry or a null address list becomes an empty sequence, and any exception
                // raised while waiting up to timeout milliseconds is caught below with the same
                // empty result.
                return hostEntry?.AddressList?.Where(a => a != null) ?? Enumerable.Empty<IPAddress>();
            }
            catch
            {
                return Enumerable.Empty<IPAddress>();
            }
        }

        private async static Task<IPHostEntry> GetHostEntryAsync(string address)
        {
            try
            {
                return await Dns.GetHostEntryAsync(address).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsConnectable(IPAddress address)
        {
            return address != null
                   && !address.Equals(IPAddress.Any)
                   && !address.Equals(IPAddress.Broadcast)
                   && !address.Equals(IPAddress.IPv6Any)
                   && !address.Equals(IPAddress.IPv6None)
                   && !address.Equals(IPAddress.None);
        }
    }
}
