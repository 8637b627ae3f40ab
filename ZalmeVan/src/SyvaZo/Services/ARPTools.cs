/*
 * Finds the IPv4 addresses on wired network adapters and probes a /24 range for hosts that answer.
 * GetInterNetworkEthernetInterfaces walks every adapter of type Ethernet whose description lacks
 * "Bluetooth" and groups each adapter's IPv4 unicast addresses into a LookupResult. The returned
 * EthernetLookupResults then answers subnet questions by a text prefix match. GetSubnetActiveIPs
 * starts one thread per host number from 1 to 254, and each thread calls PingAddress. PingAddress
 * tries an ARP request through the Windows iphlpapi library and falls back to an ICMP ping when
 * that library cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SyvaZo.Services
{
    public static class ARPTools
    {
        /// <summary>
        /// Holds one adapter and the IPv4 addresses found on it. When
        /// GetInterNetworkEthernetInterfaces builds it, the list always has at least one entry,
        /// because a result is created only on the first IPv4 address.
        /// </summary>
        public class LookupResult
        {
            public NetworkInterface Ipv4Interface { get; }
            public List<IPAddress> Ipv4IPs { get; } = new List<IPAddress>();

            public LookupResult(NetworkInterface ipv4Interface)
            {
                this.Ipv4Interface = ipv4Interface;
            }

            /// <summary>
            ///     Does one of IPv4 Subnets starts with given subnet?
            /// </summary>
            /// <param name="subnet">Target Subnet</param>
            public bool DoesIpv4SubnetMatch(string subnet)
            {
                try
                {
                    return Ipv4IPs[0].ToString().StartsWith(subnet + ".");
                }
                catch (Exception )
                {
                    return false;
                }
            }
        }

        public class EthernetLookupResults
        {
            /// <summary>
            ///     Does any of the configured subnets start w/ of given subnet?
            /// </summary>
            /// <param name="subnet">Target subnet</param>
            public bool IsSubnetSetOnAny(string subnet)
            {
                try
                {
                    // Unlike DoesIpv4SubnetMatch, every address of every adapter is checked, using
                    // the same dot-terminated prefix test.
                    return Results.Any(r => r.Ipv4IPs.Any(ip => ip.ToString().StartsWith(subnet + ".")));
                }
                catch (Exception )
                {
                    return false;
                }
            }

            /// <summary>
            /// Holds the exception message when enumeration failed; Results may then still hold the
            /// adapters collected before the failure.
            /// </summary>
            public string Error { get; set; } = "";
            public List<LookupResult> Results { get; private set; } = new List<LookupResult>();

            /// <summary>
            /// Builds a prompt for the user that names the first adapter and its first IPv4
            /// address, using "NA" for either one when none was found.
            /// </summary>
            public string GetSubnetMismatchString(string requiredSubnet)
            {
                // Has no valid interfaces
                var ifName = Results.Count > 0 ? Results[0].Ipv4Interface.Name : "NA";
                var addr = Results.Count > 0 && Results[0].Ipv4IPs.Count > 0 ? Results[0].Ipv4IPs[0].ToString() : "NA";
                return $"The required subnet mask '{requiredSubnet}' isn't set on any Ethernet adapter." +
                       $"\nAttempt setting it automatically on adapter '{ifName}', currently set to '{addr}'?" +
                       "\n\n(NOTE: Elevated privileges may be requested!)";
            }
        }

        /// <summary>
        /// Any exception during enumeration is caught and stored in Error rather than thrown, so
        /// callers must check Error as well as Results.
        /// </summary>
        public static EthernetLookupResults GetInterNetworkEthernetInterfaces()
        {
            EthernetLookupResults results = new EthernetLookupResults();
            try
            {
                var eths = NetworkInterface.GetAllNetworkInterfaces()
                                                .Where(n =>
                                                                   n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                                                   && !n.Description.Contains("Bluetooth")).ToList();
                foreach (NetworkInterface ni in eths)
                {
                    LookupResult res = null;
                    IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                    foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // The LookupResult is created lazily, so adapters with no IPv4 address
                            // are left out of Results.
                            if (res == null)
                            {
                                res = new LookupResult(ni);
                                results.Results.Add(res);
                            }

                            res.Ipv4IPs.Add(ip.Address);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                results.Error = ex.Message;
            }

            return results;
        }


        /// <summary>
        ///     Scan the network for target subnet
        /// </summary>
        /// <param name="DeviceSubnet">The network subnet to scan for</param>
        public static List<IPAddress> GetSubnetActiveIPs(string DeviceSubnet)
        {
            List<IPAddress> foundAddresses = new List<IPAddress>();
            List<Thread> threads = new List<Thread>();

            // Host numbers 1 to 254 are probed; 0 and 255 are left out.
            for (int i = 1; i < 255; i++)
            {
                // The host number is passed as the thread start argument rather than captured from
                // i, so each thread gets its own value.
                threads.Add(new Thread((j) =>
                {
                    IPAddress ip = IPAddress.Parse($"{DeviceSubnet}.{j}");
                    if (PingAddress(ip))
                    {
                        // List<T> is not thread-safe, so additions from the probing threads are
                        // serialized on the list itself. The order of the result follows reply
                        // timing, not address order.
                        lock (foundAddresses)
                            foundAddresses.Add(ip);
                    }
                }));
            }

            // n counts from 1 in step with the creation loop, so the k-th thread created receives
            // host number k.
            int n = 1;
            foreach (Thread thread in threads)
                thread.Start(n++);

            // Joining every thread means the call blocks until the slowest probe returns.
            foreach (Thread thread in threads)
                thread.Join();

            return foundAddresses;
        }

        public static bool PingAddress(string deviceIP)
        {
            return PingAddress(IPAddress.Parse(deviceIP));
        }

        public static bool PingAddress(IPAddress deviceIP)
        {
            try
            {
                byte[] macAddr = new byte[6];
                int macAddrLen = macAddr.Length;
                // The four address bytes are read as one uint. A source of 0 is passed, and a
                // return of 0 means the call succeeded.
                uint dstIP = BitConverter.ToUInt32(deviceIP.GetAddressBytes(), 0);
                return SendARP(dstIP, 0, macAddr, ref macAddrLen) == 0;
            }
            catch (DllNotFoundException )
            {
                // Reached only when iphlpapi.dll cannot be loaded; the ICMP echo then finds only
                // hosts that answer ping.
                using (Ping ping = new Ping())
                {
                    var reply = ping.Send(deviceIP);
                    return reply.Status == IPStatus.Success;
                }
            }
        }

        /// <summary>
        /// IP Helper call that resolves DestIP to a hardware address, writing it into pMacAddr and
        /// its length into PhyAddrLen.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(UInt32 DestIP, UInt32 SrcIP, byte[] pMacAddr, ref Int32 PhyAddrLen);
    }
}
