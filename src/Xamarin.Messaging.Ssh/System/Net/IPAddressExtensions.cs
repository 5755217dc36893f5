/*
 * Decides whether an address is loopback or in a private range, first by its text form for IPv6
 * and then by its leading bytes for IPv4.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace System.Net
{
    /// <summary>
    /// <see cref="IPAddress"/>  class methods extensions class.
    /// </summary>
    public static class IPAddressExtensions
    {
        /// <summary>
        /// Determines whether the specified address is assigned to local machine.
        /// </summary>
        public static bool IsLocal(this IPAddress address)
        {
            string s = address.ToString().ToLowerInvariant();
            // Covers the IPv6 loopback ::1 and any text starting with fd, which is the
            // unique-local fd00::/8 block.
            if (s == "::1" || s.StartsWith("fd"))
            {
                return true;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            else if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return false;
            }

            byte[] ipBytes = address.GetAddressBytes();

            switch (ipBytes[0])
            {
                case 10:
                case 127:
                    return true;
                case 172:
                    return ipBytes[1] >= 16 && ipBytes[1] < 32;
                case 192:
                    return ipBytes[1] == 168;
                default:
                    return false;
            }
        }
    }
}
