using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;

namespace SelmeVex
{
    /// <summary>
    /// Extension and static helpers that look up addresses, free UDP ports and the local IPv4
    /// address.
    /// </summary>
    public static class NetworkingExtensions
    {
        /// <summary>
        /// Returns the IP address the machine should use to contact the specified DNS name or address
        /// </summary>
        /// <param name="hostNameOrAddress">A DNS name or IP address</param>
        /// <param name="favorIpV6">If true and the destination has both IPV6 and IPV4 addresses, return the IPV6 address</param>
        /// <returns></returns>
        /// <exception cref="SocketException">No address found</exception>
        /// <exception cref="ArgumentException">hostNameOrAddress was not a valid address</exception>
        public static IPAddress ToIPAddress(this string hostNameOrAddress, bool favorIpV6 = false)
        {
            var favoredFamily = favorIpV6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;

            // A literal IP address is parsed and returned as is; a host name is resolved through
            // DNS.
            var addresses = Dns.GetHostAddresses(hostNameOrAddress);

            // Falls back to the first address of any family when none matches the favored one, and
            // returns null if the lookup gives no addresses.
            return
                addresses.FirstOrDefault(addr => addr.AddressFamily == favoredFamily) // try to find one of our prefered type
                ?? addresses.FirstOrDefault(); // Otherwise return any address we can
        }
        /// <summary>
        /// Scans upward from start for a port with no active UDP listener. "SEND" only accepts even
        /// ports and "RECEIVE" only odd ones, so the two roles never pick the same port. Any other
        /// Tipo takes the first free port, with no parity rule. Returns 0 if nothing up to 65534
        /// qualifies. Example: start 5000 with listeners on 5000 and 5001 gives 5002 for SEND and
        /// 5003 for RECEIVE.
        /// </summary>
        public static int getAvailableUDPPort(string Tipo, int start = 5000)
        {
            //Evaluate current system udp listeners. This is the same information provided
            //by the netstat command line application, just in .Net strongly-typed object
            //form.  We will look through the list and skip every port that is occupied.
            var ipGLobalProperties = IPGlobalProperties.GetIPGlobalProperties();

            var usedPorts = new List<int>();

            var startingPort = start;
            IPEndPoint[] udp_listeners = ipGLobalProperties.GetActiveUdpListeners();
            // Ports below start are dropped because the loop never tests them.
            usedPorts.AddRange(udp_listeners.Where(n => n.Port >= startingPort).Select(n => n.Port));

            usedPorts.Sort();

            // 65535 itself is never tested.
            for (int x = startingPort; x < 65535; x++)
            {
                switch (Tipo)
                {
                    case "SEND":
                        if ((!usedPorts.Contains(x)) && ((x%2) == 0))
                        {
                            return x;
                        }
                        break;
                    case "RECEIVE":
                        if ((!usedPorts.Contains(x)) && ((x % 2) != 0))
                        {
                            return x;
                        }
                        break;
                    default:
                        if (!usedPorts.Contains(x))
                        {
                            return x;
                        }
                        break;
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns an IPv4 address from an Ethernet or Wi-Fi adapter that has a non-zero gateway,
        /// or null if none qualifies. The outer loop never stops early, so when several adapters
        /// qualify the last one enumerated wins.
        /// </summary>
        public static IPAddress getLocalIP()
        {
            IPAddress cl_ip = null;
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                bool isGATEWAY = false;
                IPInterfaceProperties adapterProperties = n.GetIPProperties();

                if (adapterProperties != null)
                {
                    GatewayIPAddressInformationCollection gateway = adapterProperties.GatewayAddresses;
                    if (gateway.Any())
                    {
                        foreach (GatewayIPAddressInformation address in gateway)
                        {
                            if (address.Address != null)
                            {
                                if (address.Address.ToString() != "0.0.0.0")
                                {
                                    isGATEWAY = true;
                                    break;
                                }
                            }
                        }
                        if (isGATEWAY && gateway.FirstOrDefault() != null)
                        {
                            if ((n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) || (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                            {
                                foreach (UnicastIPAddressInformation address in adapterProperties.UnicastAddresses)
                                {
                                    // Within an adapter, only the first IPv4 address flagged as
                                    // DNS-eligible is taken.
                                    if ((address.Address.AddressFamily == AddressFamily.InterNetwork) && (address.IsDnsEligible))
                                    {
                                        cl_ip = address.Address;
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }
            }
            // When no address is found, an empty value is logged.
            UtilityVarie.log("CL IP Local: " + (cl_ip != null ? cl_ip.ToString() : ""), "log");
            return cl_ip;
        }
    }
}
