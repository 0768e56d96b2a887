/*
 * Finds which local network interface the OS would route through to reach a given IPv4 or IPv6
 * address, and resolves MAC addresses through ARP. GetBestInterface picks the native address
 * structure by family and asks GetBestInterfaceEx for an interface index. It turns a nonzero
 * return code into a Win32Exception, then maps the index to a managed NetworkInterface by
 * comparing it with each interface's per-protocol index. GetMacAddress passes straight through to
 * SendARP and returns its status code untouched.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace CA.Core.Net
{
    /// <summary>
    /// Get network interface information.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Send ARP packet to get MAC address of device.
        /// </summary>
        /// <param name="destIp">The destination IP.</param>
        /// <param name="srcIp">The source IP.</param>
        /// <param name="macAddress">The mac address.</param>
        /// <param name="macLength">Length of the mac address.</param>
        /// <returns></returns>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIp, int srcIp,
                                          byte[] macAddress, ref int macLength);

        /// <summary>
        /// Gets the best interface for the IP address.
        /// </summary>
        /// <param name="destinationAddress">The destination address.</param>
        /// <returns>The best interface.</returns>
        [CanBeNull]
        public static NetworkInterface GetBestInterface([NotNull] IPAddress destinationAddress)
        {
            // Each family needs its own native address layout, so the switch picks the matching
            // struct; any family other than IPv4 or IPv6 throws.
            switch (destinationAddress.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return GetBestInterfaceIpv4(destinationAddress);

                case AddressFamily.InterNetworkV6:
                    return GetBestInterfaceIpv6(destinationAddress);

                default:
                    throw new ArgumentOutOfRangeException(nameof(destinationAddress), $"Unexpected address family {destinationAddress.AddressFamily}");
            }
        }

        /// <summary>
        /// Returns SendARP's status code as is, 0 meaning success. destIp and srcIp are IPv4
        /// addresses packed into an int in network byte order, macAddress must have room for
        /// macLength bytes, and macLength comes back holding the number of bytes written.
        /// </summary>
        public static int GetMacAddress(int destIp, int srcIp, byte[] macAddress, ref int macLength)
        {
            return SendARP(destIp, srcIp, macAddress, ref macLength);
        }

        /// <summary>
        /// Two overloads bind the same native entry point, so the marshaller can send either the
        /// 16-byte IPv4 layout or the 28-byte IPv6 layout. The native call takes a pointer to the
        /// address, so both pass it by reference.
        /// </summary>
        [DllImport("Iphlpapi.dll", EntryPoint = "GetBestInterfaceEx")]
        private static extern int GetBestInterfaceExNative(ref SockAddrInIpv4 pDestAddr, out UInt32 pdwBestIfIndex);

        [DllImport("Iphlpapi.dll", EntryPoint = "GetBestInterfaceEx")]
        private static extern int GetBestInterfaceExNative(ref SockAddrInIpv6 pDestAddr, out UInt32 pdwBestIfIndex);

        private static NetworkInterface GetBestInterfaceIpv4(IPAddress destinationAddress)
        {
            // A nonzero return is a Win32 error code; Win32Exception turns it into the system's
            // message for that code.
            var address = new SockAddrInIpv4(destinationAddress);
            int errorCode = GetBestInterfaceExNative(ref address, out uint index);
            if (errorCode != 0)
            {
                throw new Win32Exception(errorCode);
            }

            return GetIpv4NetworkInterfaceByIndex(index);
        }

        private static NetworkInterface GetBestInterfaceIpv6(IPAddress destinationAddress)
        {
            var address = new SockAddrInIpv6(destinationAddress);
            int errorCode = GetBestInterfaceExNative(ref address, out uint index);
            if (errorCode != 0)
            {
                throw new Win32Exception(errorCode);
            }

            return GetIpv6NetworkInterfaceByIndex(index);
        }

        /// <summary>
        /// Only IPv4-capable interfaces are asked for IPv4 properties. SingleOrDefault gives null
        /// when no index matches and throws InvalidOperationException if two interfaces report the
        /// same index.
        /// </summary>
        [CanBeNull]
        private static NetworkInterface GetIpv4NetworkInterfaceByIndex(uint index)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .Where(i => i.Supports(NetworkInterfaceComponent.IPv4))
                                   .SingleOrDefault(i =>
                                                    {
                                                        var ipProperties = i.GetIPProperties();
                                                        var ipv4Properties = ipProperties.GetIPv4Properties();

                                                        return ipv4Properties != null &&
                                                               ipv4Properties.Index == index;
                                                    });
        }

        [CanBeNull]
        private static NetworkInterface GetIpv6NetworkInterfaceByIndex(uint index)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .Where(i => i.Supports(NetworkInterfaceComponent.IPv6))
                                   .SingleOrDefault(i =>
                                                    {
                                                        var ipProperties = i.GetIPProperties();
                                                        var ipv6Properties = ipProperties.GetIPv6Properties();

                                                        return ipv6Properties != null &&
                                                               ipv6Properties.Index == index;
                                                    });
        }

        /// <summary>
        /// Mirrors the Winsock sockaddr_in layout: 2-byte family, 2-byte port, 4 address bytes and
        /// 8 bytes of padding, 16 bytes in all.
        /// </summary>
        private struct SockAddrInIpv4
        {
            private short Family;
            private short Port;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            private readonly byte[] Addr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            private readonly byte[] Zero;

            public SockAddrInIpv4(IPAddress ipAddress)
            {
                // AddressFamily values equal the Winsock AF_ constants, so the cast yields AF_INET
                // directly.
                Family = (short)ipAddress.AddressFamily;
                // Port stays 0 because only the destination address matters for route selection; 0
                // reads the same in either byte order.
                Port = 0;
                // GetAddressBytes returns the address in network byte order, which the native
                // structure expects, and its four bytes fit SizeConst 4.
                Addr = ipAddress.GetAddressBytes();
                Zero = new byte[8];
            }
        }

        /// <summary>
        /// Mirrors sockaddr_in6: family, port, 4-byte flow info, 16 address bytes and a 4-byte
        /// scope id, 28 bytes in all.
        /// </summary>
        private struct SockAddrInIpv6
        {
            private short Family;
            private short Port;
            private int FlowInfo;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            private readonly byte[] Addr;

            private int ScopeId;

            public SockAddrInIpv6(IPAddress ipAddress)
            {
                Family = (short)ipAddress.AddressFamily;
                Port = 0;
                FlowInfo = 0;
                Addr = ipAddress.GetAddressBytes();
                // The scope id names the interface for link-local addresses. IPAddress.ScopeId
                // throws for IPv4, so this struct must be built only from IPv6 addresses.
                ScopeId = (int)ipAddress.ScopeId;
            }
        }
    }
}
