/*
 * Declares the host network operations the program relies on. These cover enabling and disabling
 * interfaces, switching them to DHCP, setting, adding and deleting IPv4 addresses and DNS servers,
 * clearing the ARP cache, pinging, sending ARP requests, adding and deleting routes, and tracking
 * addresses on NetworkDevice objects. Most members return a bool. AddRoute passes a value back
 * through routePtr, which is the nint type that DeleteRoute takes.
 */
using System.Collections.Generic;
namespace AlviZo
{
    public interface IShellOperations
    {
        bool EnableInterface(string interfaceName);

        bool DisableInterface(string interfaceName);

        /// <summary>
        /// Takes an interface GUID, unlike the name-based members around it.
        /// </summary>
        bool IsDNSDynamic(string interfaceGuid);

        bool EnableDHCP(string interfaceName);

        bool EnableDHCP_DNS(string interfaceName);

        bool NetshSetIP(string interfaceName, string ip, string mask, string gateway);

        bool NetshAddIP(
          string interfaceName,
          string ip,
          string mask,
          string gateway,
          bool isActive);

        bool NetshDeleteIP(string interfaceName, string ip);

        bool NetshAddDNS(string interfaceName, string dns, int index = 0);

        void ClearArpCache(string ip = null, string old_ip = null);

        void ExternalPing(string ip);

        int SendARPExtern(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        bool AddRoute(uint adapter_ip_uint, uint ifIndex, uint other_ip_uint, ref nint routePtr);

        bool DeleteRoute(nint routePtr);

        void RefreshIPAddresses(NetworkDevice device);

        bool AddIPsToDevice(NetworkDevice device, IEnumerable<IPv4Addressation> addresses);

        void ClearAllAddedIPs(IEnumerable<NetworkDevice> devices);
    }
}
