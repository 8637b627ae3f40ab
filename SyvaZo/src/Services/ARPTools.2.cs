/*
 * Finds local IPv4 network adapters and probes which addresses on a subnet answer.
 * GetInterNetworkEthernetInterfaces collects wired and wireless adapters with their IPv4 addresses
 * into an EthernetLookupResults. Its helpers compare those addresses against a required subnet
 * prefix and build a prompt text when none matches. GetSubnetActiveIPs probes all 254 host
 * addresses of a subnet on separate threads through PingAddress. PingAddress asks the Windows IP
 * Helper SendARP call for a hardware address and falls back to an ICMP ping when that library
 * cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyvaZo.Services {
    public static class ARPTools
    {
        /// <summary>
        /// This Windows IP Helper function returns 0 when a hardware address was resolved for
        /// DestIP.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(uint DestIP, uint SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);

        /// <summary>
        /// Any exception stops the scan and its message goes to Error, while adapters already added
        /// stay in Results.
        /// </summary>
        public static EthernetLookupResults GetInterNetworkEthernetInterfaces() {
            EthernetLookupResults ret = new EthernetLookupResults();
            try {
                // Only Ethernet and 802.11 adapters whose description lacks the text Bluetooth are
                // kept.
                List<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(d => (d.NetworkInterfaceType == NetworkInterfaceType.Ethernet || d.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    && (d.Description.Contains("Bluetooth") == false)).ToList();

                foreach (var interface1 in interfaces) {
                    LookupResult foundInterfaceItem = null;
                    foreach (var unicast1 in interface1.GetIPProperties().UnicastAddresses) {
                        if (unicast1.Address.AddressFamily == AddressFamily.InterNetwork) {
                            // An adapter entry is created on its first IPv4 address, so adapters
                            // with only IPv6 addresses never appear in Results.
                            if (foundInterfaceItem == null) {
                                foundInterfaceItem = new LookupResult(interface1);
                                ret.Results.Add(foundInterfaceItem);
                            }
                            foundInterfaceItem.Ipv4IPs.Add(unicast1.Address);
                        }
                    }
                }
            } catch (Exception ex) {
                ret.Error = ex.Message;
            }

            return ret;
        }

        public static List<IPAddress> GetSubnetActiveIPs(string DeviceSubnet) {
            List<IPAddress> foundAddresses = new List<IPAddress>();
            List<Thread> searchThreads = new List<Thread>();
            for (int i = 1; i <= 254; i++) {
                searchThreads.Add(new Thread(delegate (object o) {
                        IPAddress addr = IPAddress.Parse($"{DeviceSubnet}.{o}");
                        if (PingAddress(addr)) {
                            // Probe threads add results concurrently, so the list is locked for
                            // each add.
                            lock (foundAddresses) {
                                foundAddresses.Add(addr);
                            }
                        }
                    }
                ));
            }
            int ipSuffix = 1;
            foreach (Thread searchThread in searchThreads) {
                searchThread.Start(ipSuffix++);
                // Starts are staggered 50 ms apart, so launching alone takes about 12.7 s (254 ×
                // 50 ms) before the joins begin.
                Thread.Sleep(50);
            }

            foreach (Thread searchThread in searchThreads) {
                searchThread.Join();
            }
            return foundAddresses;
        }

        public class LookupResult
        {
            public LookupResult(NetworkInterface ipv4Interface) {
                Ipv4Interface = ipv4Interface;
            }

            public NetworkInterface Ipv4Interface { get; }
            public List<IPAddress> Ipv4IPs { get; } = new List<IPAddress>();

            public bool DoesIpv4SubnetMatch(string subnet) {
                try {
                    // This is a text prefix comparison on the dotted address, so subnet "172.1.1"
                    // matches 172.1.1.20.
                    return Ipv4IPs.Any(d => d.ToString().StartsWith(subnet + "."));
                } catch {
                    return false;
                }
            }
        }

        public class EthernetLookupResults
        {
            public string Error { get; set; } = "";
            public List<LookupResult> Results { get; private set; } = new List<LookupResult>();

            public bool IsSubnetSetOnAny(string subnet) {
                try {
                    return Results.Any(d => d.Ipv4IPs.Any(ip => ip.ToString().StartsWith(subnet + ".")));
                } catch (Exception) {
                    return false;
                }
            }

            /// <summary>
            /// Uses the first adapter and its first IPv4 address, or "NA" when either is absent.
            /// </summary>
            public string GetSubnetMismatchString(string requiredSubnet) {
                var firstAdapterName = Results.Count > 0 ? Results[0].Ipv4Interface.Name : "NA";
                var firstAdapterIp = Results.Count > 0 && Results[0].Ipv4IPs.Count > 0 ? Results[0].Ipv4IPs[0].ToString() : "NA";

                return $"The required subnet mask '{requiredSubnet}' isn't set on any Ethernet adapter.\n" +
                      $"Attempt setting it automatically on adapter '{firstAdapterName}', currently set to '{firstAdapterIp}'?\n\n" +
                       "(NOTE: Elevated privileges may be requested!)";
            }
        }

        //First try ARP.dll if OS supports it, if missing => ping client
        public static bool PingAddress(string deviceIP) {
            return PingAddress(IPAddress.Parse(deviceIP));
        }

        public static bool PingAddress(IPAddress deviceIP) {
            try {
                //First try ARP (may/will fail if approach isn't supported on current OS)
                var mac = new byte[6];
                int macLen = mac.Length;
                // The bytes are read in the machine's byte order, which keeps the octets in memory
                // in the same sequence as the address.
                uint ipuint = BitConverter.ToUInt32(deviceIP.GetAddressBytes(), 0);

                var ret = SendARP(ipuint, 0, mac, ref macLen);
                return ret == 0; //zero is considered success
            } catch (System.DllNotFoundException) { //Use PING when ARP isn't supported

                // This branch runs only when iphlpapi.dll cannot be loaded, and any other
                // exception propagates to the caller.
                using (Ping sender = new Ping()) {
                    PingReply reply = sender.Send(deviceIP);
                    return reply.Status == IPStatus.Success;
                }
            }
        }
    }
}
