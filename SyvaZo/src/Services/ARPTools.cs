/*
 * Discovers local wired IPv4 adapters and live hosts on a subnet, so a controller can be reached
 * over Ethernet. GetInterNetworkEthernetInterfaces groups each adapter's IPv4 addresses into a
 * LookupResult inside an EthernetLookupResults. That container's helpers then test a subnet prefix
 * against the addresses or build prompt text. GetSubnetActiveIPs probes every host, 1 to 254, of a
 * three-octet subnet on its own thread. Each thread calls PingAddress, which asks the Windows IP
 * helper for an ARP reply and falls back to an ICMP ping only when that library cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyvaZo.Services
{
    public static class ARPTools
    {
        /// <summary>
        /// Native ARP request taking IPv4 addresses packed into 32-bit integers; a return of 0
        /// means a hardware address came back.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(UInt32 DestIP, UInt32 SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        /// <summary>
        /// Any exception stops the scan and is reported through Error instead of being thrown, so
        /// Results may hold only the adapters read before the failure.
        /// </summary>
        public static EthernetLookupResults GetInterNetworkEthernetInterfaces(bool preferredOnly)
        {
            EthernetLookupResults results = new EthernetLookupResults();
            try
            {
                //get all Ethernet network adapters available on local PC
                var interfaces = (from d in NetworkInterface.GetAllNetworkInterfaces()
                                  where d.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                        && !d.Description.Contains("Bluetooth")
                                  select d).ToList();

                // Only Ethernet-type adapters reach this loop; those whose description contains
                // the excluded text were already dropped by the query above.
                foreach (NetworkInterface ethernetInterface in interfaces)
                {
                    LookupResult interfaceRecord = null;

                    IPInterfaceProperties ipProperties = ethernetInterface.GetIPProperties();
                    UnicastIPAddressInformationCollection ips = ipProperties.UnicastAddresses;

                    // With preferredOnly set, addresses that are not in the Preferred
                    // duplicate-detection state are skipped; without it every IPv4 address is
                    // kept.
                    foreach (UnicastIPAddressInformation ip in ips)
                    {
                        //get only IPv4 addresses
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && //if only preferred IPs are requested, check their status. Otherwise ok, don't check them. 
                            (!preferredOnly || ip.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
                            )
                        {
                            //First IP found for interface
                            if (interfaceRecord == null)
                            {
                                // Created on the first accepted address, so an adapter with no
                                // usable IPv4 address never appears in Results.
                                interfaceRecord = new LookupResult(ethernetInterface);
                                results.Results.Add(interfaceRecord);
                            }
                            interfaceRecord.Ipv4IPs.Add(ip.Address);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                results.Error = e.Message;
            }
            
            return results;
        }

        public static List<IPAddress> GetSubnetActiveIPs(string DeviceSubnet)
        {
            List<IPAddress> foundAddresses = new List<IPAddress>();
            List<Thread> threads = new List<Thread>();

            for (int i = 1; i <= 254; i++)
            {
                threads.Add(new Thread(new ParameterizedThreadStart((object idx) =>
                {
                    var theIP = IPAddress.Parse($"{DeviceSubnet}.{idx}");
                    if (ARPTools.PingAddress(theIP))
                    {
                        // Probe threads finish concurrently, so every insert into the shared list
                        // is done under a lock.
                        lock (foundAddresses)
                        {
                            foundAddresses.Add(theIP);
                        }
                    }
                })));
            }

            int start = 1;
            foreach (var thread in threads)
            {
                // Each thread receives its own octet as its start argument, so no thread depends
                // on a counter that keeps changing while threads are still starting.
                thread.Start(start++);
                Thread.Sleep(50);
            }
            foreach (var thread in threads)
            {
                // Waits for every probe, so the list is complete before it is returned.
                thread.Join();
            }

            return foundAddresses;
        }

        public static bool PingAddress(string deviceIP)
        {
            return PingAddress(IPAddress.Parse(deviceIP));
        }

        /// <summary>
        /// The four address bytes are packed into a UInt32 in the order GetAddressBytes returns
        /// them. Only DllNotFoundException switches to the ICMP fallback; any other exception
        /// propagates to the caller, but a fallback ping that fails (no route or no permission)
        /// answers false, as one that is not answered.
        /// </summary>
        public static bool PingAddress(IPAddress deviceIP)
        {
            try
            {
                byte[] macBytes = new byte[6];
                int macBytesLen = macBytes.Length;
                uint iDestIpAddr = BitConverter.ToUInt32(deviceIP.GetAddressBytes(), 0);

                return SendARP(iDestIpAddr, 0, macBytes, ref macBytesLen) == 0;
            }
            catch(System.DllNotFoundException)
            {
                using (Ping ping = new Ping())
                try
                {
                    return ping.Send(deviceIP).Status == IPStatus.Success;
                }
                catch (PingException)
                {
                    return false;
                }
            }
        }

        public class LookupResult
        {
            public NetworkInterface Ipv4Interface { get; }

            public List<IPAddress> Ipv4IPs { get; } = new List<IPAddress>();

            public LookupResult(NetworkInterface ipv4Interface)
            {
                Ipv4Interface = ipv4Interface;
            }

            /// <summary>
            /// Compares each address's dotted text against the subnet followed by a dot; any
            /// exception yields false.
            /// </summary>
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
            /// <summary>
            /// Runs the same subnet test as DoesIpv4SubnetMatch across every adapter found; any
            /// exception yields false.
            /// </summary>
            public bool IsSubnetSetOnAny(string subnet)
            {
                try
                {
                    return Results.Any(d => d.DoesIpv4SubnetMatch(subnet));
                }
                catch(Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Describes only the first adapter in Results and its first address, and uses NA when
            /// either is missing.
            /// </summary>
            public string GetSubnetMismatchString(string requiredSubnet)
            {
                string ipAdapterName = Results.Count > 0 ? Results[0].Ipv4Interface.Name : "NA";
                string ipAdaterAddress = Results.Count > 0 && Results[0].Ipv4IPs.Count > 0 ? Results[0].Ipv4IPs[0].ToString() : "NA";

                return $"The required subnet mask '{requiredSubnet}' isn't set on any Ethernet adapter.\n" +
                        $"Attempt setting it automatically on adapter '{ipAdapterName}', currently set to '{ipAdaterAddress}'?\n\n" +
                        $"(NOTE: Elevated privileges may be requested!)";
            }

            /// <summary>
            /// Stays empty unless the adapter scan threw, in which case it holds the exception
            /// message.
            /// </summary>
            public string Error { get; set; } = "";

            public List<LookupResult> Results { get; private set; } = new List<LookupResult>();
        }
    }
}
