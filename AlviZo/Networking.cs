using System;
using System.Net;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.ComponentModel;
using Torvitor;
using static Torvitor.Logger;

namespace AlviZo
{
    /// <summary>
    /// Container for the Network END point
    /// </summary>
    public interface INetworkEndPoint
    {
        /// <summary>
        /// MAC addr.
        /// </summary>
        PhysicalAddress MACAddr { get; }
        /// <summary>
        /// IP addr.
        /// </summary>
        IPAddress IPAddr { get; }
    }

    public static class Networking
    {
        /// <summary>
        /// Ping.
        /// </summary>
        /// <param name="ip">IP address as string: "127.0.0.1".</param>
        /// <param name="timeout"> timeout duration in ms.</param>
        public static IPStatus Ping(string ip, int timeout = 300)
        {
            //SENDING ZERO IP CRASHES THE UPS MODULE
            if (ip == "0.0.0.0")
                return IPStatus.BadDestination;

            // If the name cannot be resolved, the lookup throws, and if DNS returns no addresses,
            // iPAddress stays null and Send throws; the general catch below turns both into
            // BadDestination.
            try
            {
                IPAddress iPAddress;
                if (!IPAddress.TryParse(ip, out iPAddress))
                {
                    //in case the string is not an IP but a DNS name
                    IPHostEntry entry = Dns.GetHostEntry(ip);
                    if (entry != null && entry.AddressList != null && entry.AddressList.Length > 0)
                    {
                        // Only the first address DNS returns is pinged, so a host that resolves to
                        // several addresses is tested on one of them only.
                        IPAddress.TryParse(entry.AddressList[0].ToString(), out iPAddress);
                    }
                }

                using Ping ping = new Ping();

                var pingOptions = new PingOptions();
                pingOptions.DontFragment = false;

                // The payload is 32 ASCII bytes. Any reply status, including TimedOut, is returned
                // as is rather than thrown.
                var reply = ping.Send(iPAddress, timeout, Encoding.ASCII.GetBytes(new string('a', 32)), pingOptions);
                return reply.Status;
            }
            catch (PingException pex)
            {
                MainLogger.Info(string.Format("Could not ping {0}. PingException={1}", ip, pex));

                const int PING_FATAL_ECODE_NATIVE_NO_ROUTE = 1231;
                // Win32 codes arrive wrapped as the inner exception of PingException; without an
                // inner Win32Exception the result is BadDestination.
                var ex = pex.InnerException as Win32Exception;
                if (ex != null)
                {
                    switch (ex.NativeErrorCode)
                    {
                        // Native code 1231 means no route to the destination and maps to
                        // DestinationUnreachable; every other native code maps to BadDestination.
                        case PING_FATAL_ECODE_NATIVE_NO_ROUTE://Win32 codes, can be found on google doc https://docs.microsoft.com/en-us/windows/desktop/debug/system-error-codes
                            return IPStatus.DestinationUnreachable;

                        default:
                            return IPStatus.BadDestination;
                    }
                }
                return IPStatus.BadDestination;
            }
            catch (Exception ex)
            {
                MainLogger.Info(string.Format("Could not ping {0}. Ex.= {1}", ip, ex));
                return IPStatus.BadDestination;
            }
        }

        /// <summary>
        /// Returns the first port from port upward that no active TCP connection uses locally, or 0
        /// when none is free below portMax. With the defaults it scans 30100 to 30299, and 30300
        /// itself is never returned. Only TCP connections are checked, not UDP sockets or
        /// listeners.
        /// </summary>
        public static ushort GetAvailablePort(int port = 30100, int portMax = 0)
        {
            // A portMax of 0 means a window of 200 ports starting at port.
            if (portMax == 0)
                portMax = port + 200;

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            while (tcpConnInfoArray.ToList().Exists(t => t.LocalEndPoint.Port == port) && (port < portMax))
                port++;

            if (port >= portMax)
                port = 0;
            
            // The cast keeps only the low 16 bits, so a port above 65535 wraps around.
            return (ushort)port;
        }

        public static bool IsIpV4(string input)
        {
            // An unparsable string, or any family other than InterNetwork, gives false.
            if (IPAddress.TryParse(input, out IPAddress ipAddress))
                switch (ipAddress.AddressFamily)
                {
                    case System.Net.Sockets.AddressFamily.InterNetwork: return true;
                    case System.Net.Sockets.AddressFamily.InterNetworkV6: return false;
                }
            return false;
        }

        /// <summary>
        /// All-zero MAC and IP, used as the empty endpoint.
        /// </summary>
        public static readonly INetworkEndPoint ZERO_EP = new NetworkEndPoint(new PhysicalAddress(new byte[6]), new IPAddress(new byte[4]));
        /// <summary>
        /// Fallback source endpoint: MAC 01:01:01:01:01:01 with the IP 0.0.0.0.
        /// </summary>
        public static readonly INetworkEndPoint FALLBACK_NODE_SRC = new NetworkEndPoint(
            new PhysicalAddress(new byte[] { 1, 1, 1, 1, 1, 1 }), 
            new IPAddress(new byte[4]));
        public static readonly INetworkEndPoint BROADCAST = new NetworkEndPoint(new PhysicalAddress(new byte[] { 255, 255, 255, 255, 255, 255 }), IPAddress.Broadcast);

        /// <summary>
        /// Picks a unicast address of the interface. Priority goes to the preferred private IP,
        /// then the first private IP, then the preferred public IP, then the first public IP.
        /// Returns null when no address qualifies.
        /// </summary>
        internal static UnicastIPAddressInformation GetBestIPAddrInformation(NetworkInterface netwInterface, string ipAddrPrefered = null)
        {
            bool foundPublicWithPrefferedIP = false;
            UnicastIPAddressInformation unicastInformationPublic = null;
            UnicastIPAddressInformation unicastInformationPrivate = null;

            var unicastAddresses = netwInterface.GetIPProperties().UnicastAddresses;
            foreach (var unicast in unicastAddresses)
            {
                // Entries with no IPv4 mask are skipped, which in practice filters out IPv6
                // addresses.
                if (unicast == null 
                    ||unicast.Address==null
                    || unicast.IPv4Mask==null)
                    continue;

                var curIP = unicast.Address.ToString();
                var ipv4Mask = unicast.IPv4Mask.ToString();
                if (string.IsNullOrEmpty(ipv4Mask) || !ipv4Mask.StartsWith("255."))
                    continue;
                
                //prioritize private addresses and sort through them
                if(IsPrivateIP(curIP))
                {
                    if(curIP == ipAddrPrefered)
                    {
                        unicastInformationPrivate = unicast;
                        // Stopping here is safe because nothing found later can outrank the
                        // preferred private address.
                        break;//this is what we're looking for
                    }
                    else if(unicastInformationPrivate == null)
                        unicastInformationPrivate = unicast;
                    //else we have found another private IP that is not the one we're looking for - keep what we have, we'll decide
                    //   afterwards if we don't find the best option
                }
                else
                {
                    //Populate a public IP as a fallback. If the requested private IP is not found afterwards, then we can use the public one.
                    if (curIP == ipAddrPrefered && !foundPublicWithPrefferedIP)
                    {
                        unicastInformationPublic = unicast;
                        foundPublicWithPrefferedIP = true;
                    }
                    else if (unicastInformationPublic == null)
                        unicastInformationPublic = unicast;
                }
            }
            // Any private address wins over a public one, even when the public address equals the
            // preferred IP.
            return unicastInformationPrivate ?? unicastInformationPublic;
        }

        /// <summary>
        /// Null or whitespace input gives false; the octets are taken from IPv4Addressation.
        /// </summary>
        public static bool IsPrivateIP(string strIP)
        {
            if (string.IsNullOrWhiteSpace(strIP))
                return false;

            IPv4Addressation ipAddr = new IPv4Addressation(strIP);
            var ip = ipAddr.ArrIP;
            // 10.x.x.x or 192.168.x.x or 172.16.x.x - 172.31.x.x
            return (ip[0] == 10) ||
                    (ip[0] == 192 && ip[1] == 168) ||
                    (ip[0] == 172 && ip[1] >= 16 && ip[1] <= 31);
        }

        public static bool IsAllowedIP(string strIP)
        {
            IPv4Addressation ipAddr = new IPv4Addressation(strIP);
            var ip = ipAddr.ArrIP;
            //0.x.x.x reserved for local betwork
            return (ip[0] != 0);
        }
    }

    /// <summary>
    /// Container for the Network END point
    /// </summary>
    internal class NetworkEndPoint : INetworkEndPoint
    {
        public NetworkEndPoint(PhysicalAddress macAddr, IPAddress ipAddr)
        {
            MACAddr = macAddr;
            IPAddr = ipAddr;
        }

        public PhysicalAddress MACAddr { get; private set; }

        public IPAddress IPAddr { get; private set; }

        public override string ToString()
        {
            // Null fields are shown as MAC_NULL and IP_NULL, so logging never dereferences null.
            return $"EP {(MACAddr == null ? "MAC_NULL" : MACAddr.ToString())}, {(IPAddr == null ? "IP_NULL" : IPAddr.ToString())}";
        }
    }
}
