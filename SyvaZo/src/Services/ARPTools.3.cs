using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyvaZo.Services
{
    /// <summary>
    /// Helpers for finding IPv4 Ethernet adapters and for probing which hosts on a /24 subnet
    /// respond.
    /// </summary>
    public static class ARPTools
    {
        /// <summary>
        ///     The SendARP function sends an Address Resolution Protocol (ARP) request to the destination IPv4 address for the
        ///     specified interface index to obtain the media access control (MAC) layer physical address for the interface.
        ///     <a href="https://msdn.microsoft.com/en-us/library/windows/desktop/aa366358(v=vs.85).aspx">
        ///         (Read more in MSDN
        ///         site)
        ///     </a>
        /// </summary>
        /// <param name="DestIP">
        ///     The destination IP address of the ARP request to send.
        ///     <para>
        ///         The caller supplies this parameter as an IPAddr structure, which stores the address in the IPv4 address
        ///         format.
        ///     </para>
        ///     Use caution when sending ARP requests. Doing so can generate considerable traffic on large networks. In addition,
        ///     ARP requests can be used maliciously to examine network configurations.
        /// </param>
        /// <param name="SrcIP">
        ///     The source IP address to use in sending the ARP request. If this parameter is 0, the function uses
        ///     the first IP address available on the interface, if possible. If no address is available on the interface, the
        ///     function fails with the ERROR_GEN_FAILURE error code.
        ///     <para>
        ///         The caller supplies this parameter as an IPAddr structure, which stores the address in the IPv4 address
        ///         format.
        ///     </para>
        /// </param>
        /// <param name="pMacAddr">
        ///     A caller-allocated byte array that receives the hardware address. The buffer must be large enough to accommodate
        ///     the length value specified by the <paramref name="PhyAddrLen" /> argument.
        /// </param>
        /// <param name="PhyAddrLen">
        ///     The length of the byte array specified by the <paramref name="pMacAddr" /> argument. This parameter is set to the
        ///     length of the hardware address (MAC address) on return. You must allocate a buffer of at least six bytes.
        /// </param>
        /// <returns>If the function succeeds, the return value is NO_ERROR. If the function fails, the return value can be:</returns>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        /// <summary>
        /// Collects non-Bluetooth Ethernet adapters that have at least one IPv4 address. Any
        /// exception stops the scan, goes into Error, and returns the results gathered so far.
        /// </summary>
        public static EthernetLookupResults GetInterNetworkEthernetInterfaces()
        {
            var lookupResults = new EthernetLookupResults();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(d =>
                    d.NetworkInterfaceType == NetworkInterfaceType.Ethernet && !d.Description.Contains("Bluetooth"))
                    .ToList())
                {
                    LookupResult result = null;
                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // An adapter is added only once it shows an IPv4 address, so adapters
                            // with only IPv6 addresses never show up in Results.
                            if (result == null)
                            {
                                result = new LookupResult(ni);
                                lookupResults.Results.Add(result);
                            }

                            result.Ipv4IPs.Add(ip.Address);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lookupResults.Error = ex.Message;
            }

            return lookupResults;
        }

        public class LookupResult
        {
            public LookupResult(NetworkInterface ipv4Interface)
            {
                Ipv4Interface = ipv4Interface;
            }

            public NetworkInterface Ipv4Interface { get; }
            public List<IPAddress> Ipv4IPs { get; } = new List<IPAddress>();

            public bool DoesIpv4SubnetMatch(string subnet)
            {
                try
                {
                    return Ipv4IPs.Any(d => d.ToString().StartsWith(subnet + "."));
                }
                catch
                {
                    return false;
                }
            }
        }

        public class EthernetLookupResults
        {
            public bool IsSubnetSetOnAny(string subnet)
            {
                try
                {
                    return Results.Any(d => d.Ipv4IPs.Any(ip => ip.ToString().StartsWith(subnet + ".")));
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public string GetSubnetMismatchString(string requiredSubnet)
            {
                // Describes only the first adapter and its first IPv4 address. "NA" fills in for
                // either when it is missing.
                var interfaceName = Results.Count > 0 ? Results[0].Ipv4Interface.Name : "NA";
                var interfaceSubnet = Results.Count > 0 && Results[0].Ipv4IPs.Count > 0 ? Results[0].Ipv4IPs[0].ToString() : "NA";
                return "The required subnet mask '" + requiredSubnet +
                       "' isn't set on any Ethernet adapter.\nAttempt setting it automatically on adapter '" +
                       interfaceName + "', currently set to '" + interfaceSubnet +
                       "'?\n\n(NOTE: Elevated privileges may be requested!)";
            }

            public string Error { get; set; } = "";
            public List<LookupResult> Results { get; private set; } = new List<LookupResult>();
        }


        /// <summary>
        /// Expects three octets without a trailing dot, for example "192.168.254". It probes hosts
        /// .1 to .254, one thread per host.
        /// </summary>
        public static List<IPAddress> GetSubnetActiveIPs(string DeviceSubnet)
        {
            var threads = new System.Collections.Generic.List<Thread>();
            //DeviceSubnet //"192.168.254"
            var foundAddresses = new List<IPAddress>();
            for (int i = 1; i < 255; i++)
            {
                threads.Add(new Thread(j =>
                {
                    // j is the boxed host number passed to Start, not the loop variable, so each
                    // thread probes its own address.
                    var address = IPAddress.Parse(string.Format("{0}.{1}", DeviceSubnet, j));
                    if (PingAddress(address))
                    {
                        // The probe threads add results at the same time, so the shared list needs
                        // the lock. The result order follows which reply came first, not the
                        // address order.
                        lock (foundAddresses)
                        {
                            foundAddresses.Add(address);
                        }
                    }
                }));
            }

            int injectNum = 1;
            foreach (var thread in threads)      //Threads must not start altogether, otherwise chances are there's no replies
            {
                thread.Start(injectNum++);
                // Staggering starts by 50 ms spreads the 254 probes over roughly 12.7 seconds
                // before the joins begin.
                Thread.Sleep(50);
            }

            foreach (var thread in threads)
            {
                thread.Join();
            }
            return foundAddresses;
        }

        public static bool PingAddress(string deviceIP)
        {
            return PingAddress(IPAddress.Parse(deviceIP));
        }

        /// <summary>
        /// An ARP reply counts as reachable, so hosts that block ICMP are still found on the local
        /// segment. ICMP ping is used only when iphlpapi.dll cannot be loaded.
        /// </summary>
        public static bool PingAddress(IPAddress deviceIP)
        {
            try
            {
                var macAddr = new byte[6];
                var macAddrLen = macAddr.Length;
                // GetAddressBytes returns network order, and it is reinterpreted here as the raw
                // IPv4 value that SendARP expects. An IPv6 address gives 16 bytes, and only the
                // first 4 are read.
                uint destIp = BitConverter.ToUInt32(deviceIP.GetAddressBytes(), 0);
                // A source address of 0 lets the system pick the interface address. Only a zero
                // return counts as success.
                return SendARP(destIp, 0, macAddr, ref macAddrLen) == 0;
            }
            catch (DllNotFoundException)
            {
                using (Ping ping = new Ping())
                    return ping.Send(deviceIP).Status == IPStatus.Success;
            }
        }
    }
}
