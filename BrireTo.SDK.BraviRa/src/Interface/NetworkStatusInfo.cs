/*
 * Reports whether any network is available and computes IPv4 broadcast addresses for the machine's
 * interfaces. The address list is rebuilt from the interfaces on every read.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System.Net;
using System.Net.NetworkInformation;

namespace BrireTo.SDK.BraviRa.Interface
{
    public class NetworkStatusInfo : INetworkStatusInfo
    {
        public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

        public System.Collections.Generic.IList<IPAddress> AvailableBroadcastAddresses => AvailableBroadcastAddressList;

        public static System.Collections.Generic.IList<IPAddress> AvailableBroadcastAddressList
        {
            get
            {
                var ret = new System.Collections.Generic.List<IPAddress>();

                foreach (var netif in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (netif.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        foreach (UnicastIPAddressInformation ip in netif.GetIPProperties().UnicastAddresses)
                        {
                            var maskBytes = ip.IPv4Mask.GetAddressBytes();
                            var addrBytes = ip.Address.GetAddressBytes();

                            // Skips addresses whose mask is all zero bytes and loopback addresses
                            // whose first byte is 127.
                            if (System.Linq.Enumerable.Any(maskBytes, b => b != 0) && addrBytes[0] != 127 /* Addresses like 127.0.0.1 for loopback */)
                            {
                                for (var i = 0; i < addrBytes.Length; ++i)
                                {
                                    addrBytes[i] = (byte)(addrBytes[i] | (byte)(~maskBytes[i]));
                                }

                                ret.Add(new System.Net.IPAddress(addrBytes));
                            }
                        }
                    }
                }

                return ret;
            }
        }
    }
}
