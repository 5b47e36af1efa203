using Torvitor;
using static Torvitor.Logger;
using AlviZo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanriLio
{
    public class Win32ShellOperations : IShellOperations
    {
        [ComVisible(false)]
        internal struct IPForwardTable
        {
            public uint Size;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public PMIB_IPFORWARDROW[] Table;
        }

        [ComVisible(false)]
        internal struct PMIB_IPFORWARDROW
        {
            /// <summary>
            /// Destination IP address.
            /// </summary>
            internal uint dwForwardDest;
            /// <summary>
            /// Network mask of the IP address network.
            /// </summary>
            internal uint dwForwardMask;
            /// <summary>
            /// Routing policy of this routing entry. This is protocol-specific and usually not set.
            /// </summary>
            internal uint dwForwardPolicy;
            /// <summary>
            /// Gateway IP address (next hop).
            /// </summary>
            internal uint dwForwardNextHop;
            /// <summary>
            /// Interface index for the interface.
            /// </summary>
            internal uint dwForwardIfIndex;
            /// <summary>
            /// Type of route.For possible values, see Default IP Route Table Values
            /// </summary>
            internal uint dwForwardType;
            /// <summary>
            /// The protocol by which the route was learned.For possible values see
            /// MIB_IPFORWARDROW.
            /// </summary>
            internal uint dwForwardProto;
            /// <summary>
            /// Age, in seconds, of the route.
            /// </summary>
            internal uint dwForwardAge;
            /// <summary>
            /// AS number of the next hop. This is protocol-specific and usually not set.
            /// </summary>
            internal uint dwForwardNextHopAS;
            /// <summary>
            /// Cost of the route.
            /// </summary>
            internal uint dwForwardMetric1;
            /// <summary>
            /// Protocol-specific cost of the route.This is protocol-specific and usually not set.
            /// </summary>
            internal uint dwForwardMetric2;
            /// <summary>
            /// Protocol-specific cost of the route.This is protocol-specific and usually not set.
            /// </summary>
            internal uint dwForwardMetric3;
            /// <summary>
            /// Protocol-specific cost of the route.This is protocol-specific and usually not set.
            /// </summary>
            internal uint dwForwardMetric4;
            /// <summary>
            /// Protocol-specific cost of the route.This is protocol-specific and usually not set.
            /// </summary>
            internal uint dwForwardMetric5;
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);

        //reference: https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-getipforwardtable
        //Routes stored in table (NetworkDestination, Netmask, gateway, interface, metric) *ROUTE PRINT
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        //reference: https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-createipforwardentry
        //Adds a route to a network
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int CreateIpForwardEntry(IntPtr pRoute);

        //reference: https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-deleteipforwardentry
        //Deletes a route (*ROUTE DELETE x.x.x.x)
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int DeleteIpForwardEntry(IntPtr pRoute);

        private static IPForwardTable ReadIPForwardTable(IntPtr tablePtr)
        {
            // Only Size is usable from this read; the Table field is marshalled as a single
            // element and gets replaced below with the full row array.
            var table = (IPForwardTable)Marshal.PtrToStructure(tablePtr, typeof(IPForwardTable));
            var rows = new PMIB_IPFORWARDROW[table.Size];

            // The row array starts right after the 4-byte Size field, which is a uint, so
            // Marshal.SizeOf gives 4 here; the rows are then read one after another at fixed
            // stride.
            var rowPtr = new IntPtr(tablePtr.ToInt64() + Marshal.SizeOf(table.Size));

            for (int i = 0; i < table.Size; ++i)
            {
                rows[i] = (PMIB_IPFORWARDROW)Marshal.PtrToStructure(rowPtr, typeof(PMIB_IPFORWARDROW));
                // Each step advances by the managed-marshalled size of one row, which holds 14
                // uints, so 56 bytes per row.
                rowPtr = new IntPtr(rowPtr.ToInt64() + Marshal.SizeOf(typeof(PMIB_IPFORWARDROW)));
            }

            table.Table = rows;
            return table;
        }

        /// <summary>
        /// Windows-Shell operation for network interface - enabled
        /// </summary>
        /// <param name="interfaceName"></param>
        public bool EnableInterface(string interfaceName)
        {
            if (string.IsNullOrWhiteSpace(interfaceName))
                return false;

            // The name is quoted so interface names with spaces pass as one netsh argument.
            return NetshCmd($"interface set interface \"{interfaceName}\" enable");
        }

        /// <summary>
        /// Windows-Shell operation for network interface - disable
        /// </summary>
        /// <param name="interfaceName"></param>
        public bool DisableInterface(string interfaceName)
        {
            if (string.IsNullOrWhiteSpace(interfaceName))
                return false;

            return NetshCmd($"interface set interface \"{interfaceName}\" disable");
        }

        public bool IsDNSDynamic(string interfaceGuid)
        {
            // An empty or missing static NameServer value in the interface's TCP/IP registry key
            // means DNS comes from DHCP. The key is looked up by interface GUID, not by name.
            return string.IsNullOrWhiteSpace((string)Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + interfaceGuid, "NameServer",
                null));
        }

        /// <summary>
        /// Windows-Shell operation for network adapter - Enable DHCP
        /// </summary>
        /// <param name="interfaceName"></param>
        public bool EnableDHCP(string interfaceName)
        {
            if (string.IsNullOrWhiteSpace(interfaceName))
                return false;

            return NetshCmd($"int ip set address \"{interfaceName}\" dhcp");
        }

        public bool EnableDHCP_DNS(string interfaceName)
        {
            if (string.IsNullOrWhiteSpace(interfaceName))
                return false;

            // This puts DNS back to DHCP separately from the address, because EnableDHCP changes
            // only the IP settings.
            return NetshCmd($"interface ipv4 set dnsservers name=\"{interfaceName}\" source=dhcp");
        }

        private static bool NetshCmd(string command)
        {
            try
            {
                using var netshProc = Process.Start(new ProcessStartInfo("netsh")
                {
                    Arguments = command,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                });
                // WaitForExit returns false after 9 seconds; a netsh that exits in time succeeds
                // only with exit code 0.
                bool success = netshProc.WaitForExit(9000) && netshProc.ExitCode == 0;
                // Output is read only after the wait. A very large output could fill the pipe and
                // stall netsh until the timeout. StandardError is redirected but never read.
                string netshOutputResult = netshProc.StandardOutput.ReadToEnd();

                MainLogger.Info($"Netsh Command {command} result={success}" +
                    $" {(string.IsNullOrWhiteSpace(netshOutputResult) ? string.Empty : "output=" + netshOutputResult)}");

                return success;
            }
            catch (System.ComponentModel.Win32Exception w32ex)
            {
                MainLogger.Error($"Win32Exception => Failed running netsh {command} with Exc. {w32ex}");
                return false;
            }
            catch (Exception ex)
            {
                MainLogger.Error($"Exception => Failed running netsh {command} with Exc. {ex}");
                return false;
            }
        }

        public bool NetshSetIP(string interfaceName, string ip, string mask, string gateway)
        {
            if (string.IsNullOrEmpty(interfaceName))
                return false;

            // A static set replaces all addresses on the interface. Callers use it only for the
            // first address, then add the rest.
            var cmd = $"interface ipv4 set address name=\"{interfaceName}\" source=static address={ip} mask={mask}";
            if (!string.IsNullOrEmpty(gateway))
                cmd += $" gateway={gateway}";

            return NetshCmd(cmd);
        }

        public bool NetshAddIP(string interfaceName, string ip, string mask, string gateway, bool isActive)
        {
            if (string.IsNullOrEmpty(interfaceName))
                return false;

            var cmd = $"interface ipv4 add address name=\"{interfaceName}\" address={ip} mask={mask}";
            if (!string.IsNullOrEmpty(gateway))
                cmd += $" gateway={gateway}";

            // store=active keeps the address only until reboot. Without it, netsh writes the
            // address to the persistent configuration.
            if (isActive)
                cmd += " store=active";

            return NetshCmd(cmd);
        }

        public bool NetshDeleteIP(string interfaceName, string ip)
        {
            if (string.IsNullOrEmpty(interfaceName))
                return false;

            var cmd = $"interface ipv4 delete address name=\"{interfaceName}\" address={ip}";
            return NetshCmd(cmd);
        }

        public bool NetshAddDNS(string interfaceName, string dns, int index = 0)
        {
            if (string.IsNullOrEmpty(interfaceName))
                return false;

            var cmd = $"interface ipv4 set dnsservers name=\"{interfaceName}\" static {dns}";
            // Index 0 sets the list to this one server. Any other value adds the server at that
            // position in the list, which only the add command takes.
            if (index != 0)
                cmd = $"interface ipv4 add dnsservers name=\"{interfaceName}\" address={dns} index={index}";

            return NetshCmd(cmd);
        }

        /// <summary>
        /// Only letters, digits, '.', '-', ':' and '*' are allowed. This keeps cmd operators such
        /// as '|' and '&amp;' out of the argument strings built below.
        /// </summary>
        private static bool IsSafeHostArgument(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                value.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == ':' || c == '*');
        }

        /// <summary>
        /// Windows-Shell operation for clear arp cache
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="old_ip"></param>
        public void ClearArpCache(string ip = null, string old_ip = null)
        {
            // A null argument is allowed and changes the command. A non-null argument that fails
            // the character check cancels the whole call with no output.
            if ((ip != null && !IsSafeHostArgument(ip)) || (old_ip != null && !IsSafeHostArgument(old_ip)))
                return;

            var proc = new Process();
            var stInfo = new ProcessStartInfo();
            stInfo.WindowStyle = ProcessWindowStyle.Hidden;
            stInfo.FileName = "cmd.exe";
            // The runas verb only takes effect with UseShellExecute, which is the default on .NET
            // Framework. The process is started without waiting, so the method returns before arp
            // finishes.
            stInfo.Verb = "runas";
            string command = "/C arp -d ";

            if (ip != null)
            {
                command += ip;
                if (old_ip != null)
                {
                    // The '|' sits inside the cmd /C string, so cmd runs a second arp -d for the
                    // old address.
                    command += " | arp -d " + old_ip;
                }
            }
            else
            {
                // With no address given, every ARP entry is deleted.
                command += "*";
            }

            stInfo.Arguments = command;
            proc.StartInfo = stInfo;
            proc.Start();
        }

        public void ExternalPing(string ip)
        {
            if (ip != null && !IsSafeHostArgument(ip))
                return;

            var proc = new Process();
            var stInfo = new ProcessStartInfo();
            stInfo.WindowStyle = ProcessWindowStyle.Hidden;
            stInfo.FileName = "cmd.exe";
            stInfo.Verb = "runas";
            string command = "/C ping ";

            if (ip != null)
            {
                // With a null address, plain "ping" runs with no host and only prints its usage.
                command += " " + ip;
            }

            stInfo.Arguments = command;
            proc.StartInfo = stInfo;
            proc.Start();
        }

        public int SendARPExtern(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen)
        {
            return SendARP(DestIP, SrcIP, pMacAddr, ref PhyAddrLen);
        }

        //https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-createipforwardentry
        //Example: route add 10.121.16.0 mask 255.255.255.0 x.x.x.1 metric 3
        public bool AddRoute(uint adapter_ip_uint, uint ifIndex, uint other_ip_uint, ref IntPtr routePtr)
        {
            var ipforwardPtr = IntPtr.Zero;

            try
            {
                // Retrieve the IP forward table
                int iRetVal = 0;
                int dwSize = 0;

                // The first call passes a null buffer only to learn the needed size in dwSize; its
                // return value is ignored on purpose.
                GetIpForwardTable(ipforwardPtr, ref dwSize, true);

                // Allocate memory for our pointer.
                ipforwardPtr = Marshal.AllocHGlobal(dwSize);

                // Make a second call to GetIpForwardTable to get the actual data we want.
                iRetVal = GetIpForwardTable(ipforwardPtr, ref dwSize, true);

                // A failed second call (the table grew since the size query) leaves the buffer
                // unfilled, so nothing is read from it.
                if (iRetVal != 0)
                {
                    Marshal.FreeHGlobal(ipforwardPtr);
                    return false;
                }

                // The table has to be copied into managed rows before the buffer is freed, because
                // every later check reads only ipfRowTable.
                IPForwardTable ipfRowTable = ReadIPForwardTable(ipforwardPtr);

                // Free our pointer.
                Marshal.FreeHGlobal(ipforwardPtr);

                // Check if route to be added already exists.
                if (ipfRowTable.Table.Any(item => item.dwForwardDest == other_ip_uint))
                {
                    // If new route and destination already exists no need to modify
                    if (ipfRowTable.Table.Any(item => item.dwForwardDest == other_ip_uint && item.dwForwardNextHop == adapter_ip_uint))
                    {
                        // A zero pointer tells the caller there is nothing to delete later, since
                        // DeleteRoute returns false for IntPtr.Zero.
                        routePtr = IntPtr.Zero;
                        return true;
                    }
                    else { return false; }
                }

                // 100 is the fallback metric, used when this adapter has no route yet or when all
                // of its routes have metric 0.
                uint metricValue = 100;

                //If the Adapter already has a route with a metric that is not zero, we need to match the metric from our new route
                //with the already existing metric in order to be shown in the route table
                if (ipfRowTable.Table.Any(item => item.dwForwardNextHop == adapter_ip_uint))
                {
                    var rows = ipfRowTable.Table.Where(item => item.dwForwardNextHop == adapter_ip_uint);
                    if (rows.Count() > 0)
                    {
                        // The lowest metric among this adapter's routes is reused. For example,
                        // routes with metrics 25 and 50 give the new host route a metric of 25.
                        uint metric = rows.Min(item => item.dwForwardMetric1);
                        if (metric > 0)
                        {
                            metricValue = metric;
                        }
                    }
                }

                PMIB_IPFORWARDROW ipforward = new PMIB_IPFORWARDROW
                {
                    // The destination IP address - IP address of the Device we want to ping!
                    dwForwardDest = other_ip_uint,

                    // The subnet mask, in this is a "host route", the subnet will be 255.255.255.255
                    dwForwardMask = BitConverter.ToUInt32(System.Net.IPAddress.Parse("255.255.255.255").GetAddressBytes(), 0),

                    // The next gateway that packets need to go to get to that machine.
                    // For us, the IP of the adapter
                    //**********************************************
                    // METRIC ISSUE (DIFFERENCE BETWEEN WINDOWS ROUTE PRINT AND CREATEIPFORWARDENTRY)
                    //
                    // With IPHLPAPI CreateIpForwardEntry, a route will not appear in route -print if the dwForwardNextHop is not reachable
                    // What is the solution?
                    //
                    // A valid metric is needed to add a route to a destination through the logical interface (Adapter?) that has no gateway
                    // Destination: 10.121.16.62
                    // Netmask: 255.255.255.255 (To make our destination a host route)
                    // Gateway: 10.1.5.26 (Gateway we initially used to communicate with destination)
                    // Interface: 10.1.5.26 (We can ping 10.121.16.62 from here via ping -S 10.1.5.26 10.121.16.62)
                    // Metric: Auto-assign
                    //
                    // If we invoke CreateIpForwardEntry with our dwForwardNextHop = 10.1.5.26 (IP of adapter!), the route would not
                    // appear even though we could ping the device! The reason is that 10.1.5.26 is a LOGICAL interface to the ADAPTER.
                    // The gateway is assigned automatically if we call the api with dwForwardNextHop = 0.
                    // Either we add the route via Java/C# (ProcessStartInfo => 'route add 10.121.16.62 mask 255.255.255.255 10.1.5.26 metric [auto-assign]')
                    // Or Win32 CreateIpForwardEntry(pRoute) with dwForwardNextHop = 0!
                    dwForwardNextHop = adapter_ip_uint,

                    dwForwardIfIndex = ifIndex, // ; interface IP seems to not matter for ping just the interface index!

                    dwForwardMetric1 = metricValue, // ; metric

                    dwForwardType = 3, // ; route type (ROUTE_TYPE_INDIRECT)
                    dwForwardProto = 3, // route proto (3 - MIB_IPPROTO_NETMGMT)
                    dwForwardAge = 0,
                };

                // On success, ownership of this unmanaged row passes to the caller, who must hand
                // it to DeleteRoute to remove the route and free the memory.
                routePtr = IntPtr.Zero;
                routePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PMIB_IPFORWARDROW)));
                Marshal.StructureToPtr(ipforward, routePtr, false);

                int retv = CreateIpForwardEntry(routePtr);

                if (retv != 0)
                {
                    // On failure the row is freed here and routePtr is cleared, so a caller's
                    // DeleteRoute finds nothing to free again.
                    Marshal.FreeHGlobal(routePtr);
                    routePtr = IntPtr.Zero;
                }

                return retv == 0;
            }
            catch (Exception e)
            {
                MainLogger.Error("Adapter add route failed! Info:" + e.ToString());

                // ipforwardPtr is freed before the code that can throw, so by then this check sees
                // a pointer that was already freed.
                if (ipforwardPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ipforwardPtr);

                if (routePtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(routePtr);

                return false;
            }
        }

        public bool DeleteRoute(IntPtr routePtr)
        {
            if (routePtr == IntPtr.Zero)
                return false;

            // The route is deleted with the same row bytes that were used to create it. The buffer
            // is freed no matter what the API returns, so the pointer must not be used again.
            int retValue = DeleteIpForwardEntry(routePtr);
            Marshal.FreeHGlobal(routePtr);

            return retValue == 0; //if no errors retValue will be set to zero
        }

        /// <summary>
        /// Add a list of IPs for the network adapter
        /// </summary>
        /// <param name="device"></param>
        /// <param name="addresses"></param>
        /// <returns></returns>
        public bool AddIPsToDevice(NetworkDevice device, IEnumerable<IPv4Addressation> addresses)
        {
            try
            {
                var networkConfig = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                foreach (System.Management.ManagementObject moReturn in networkConfig.GetInstances())
                {
                    // Only adapters with IP enabled and a MAC address are considered. The MAC
                    // check also guards the ToString call below.
                    if ((bool)moReturn["IPEnabled"] && (moReturn["MACAddress"] != null))
                    {
                        // An empty SourceMAC matches every adapter. Otherwise the match is a
                        // prefix match against the WMI MAC string.
                        if (string.IsNullOrWhiteSpace(device.SourceMAC) ||
                            device.SourceMAC.StartsWith(moReturn["MACAddress"].ToString())) // Only apply to Real NIC
                        {
                            try
                            {
                                bool dhcpEnabled = (bool)moReturn["DHCPEnabled"];
                                string[] moIPAddresses = (string[])moReturn["IPAddress"];
                                string[] moMasks = (string[])moReturn["IPSubnet"];
                                string[] gateways = (string[])moReturn["DefaultIPGateway"];
                                string[] moDNSservers = (string[])moReturn["DNSServerSearchOrder"];

                                // On a DHCP adapter, the current leased addresses are first
                                // written back as static settings so that adding more addresses
                                // does not drop them. The first address uses set and replaces
                                // everything; the rest are added.
                                if (dhcpEnabled)
                                {
                                    device.IsDHCP_AnytimeDuringRun = true;

                                    if (moIPAddresses != null)
                                        for (int i = 0; i < moIPAddresses.Length; i++)
                                        {
                                            var ipTemp = moIPAddresses[i];
                                            if (Networking.IsIpV4(moIPAddresses[i]))
                                            {
                                                // A missing mask falls back to 255.255.255.0. A
                                                // missing gateway is left out of the command.
                                                var ipMask = (moMasks != null && moMasks.Length > i) ? moMasks[i] : "255.255.255.0";
                                                var gateway = (gateways != null && gateways.Length > i) ? gateways[i] : string.Empty;

                                                if (i == 0)
                                                    NetshSetIP(device.Name, ipTemp, ipMask, gateway);
                                                else
                                                    NetshAddIP(device.Name, ipTemp, ipMask, gateway, false);
                                            }
                                        }
                                }

                                if (IsDNSDynamic(device.NetwInterface.Id))
                                {
                                    device.IsDNS_DHCP_AnytimeDuringRun = true;
                                    if (moDNSservers != null)
                                        for (int j = 0; j < moDNSservers.Length; j++)
                                            if (!string.IsNullOrWhiteSpace(moDNSservers[j]))
                                                NetshAddDNS(device.Name, moDNSservers[j], j > 0 ? j + 1 : j);
                                }


                                bool anyAdd = false;
                                foreach (var ipv4 in addresses)
                                {
                                    // Addresses are compared by their dword value, so the same
                                    // address in another string form still counts as a duplicate.
                                    var strExisting = device.IPAddresses.FirstOrDefault(item => item.IPAddrDword == ipv4.IPAddrDword);
                                    if (strExisting != null)
                                    {
                                        MainLogger.Warn($"{device.Name} already has an IP {strExisting} - request to add = {ipv4}");
                                        continue;
                                    }

                                    if (!NetshAddIP(device.Name, ipv4.StrIP, ipv4.StrMask, string.Empty, true))
                                    {
                                        MainLogger.Warn($"Unable to Add IP {ipv4} to device {device.Name}");
                                        continue;
                                    }
                                    else
                                    {
                                        MainLogger.Info($"Successfully added {ipv4} to device {device.Name}");
                                        // Only addresses netsh accepted within the timeout are
                                        // recorded. AddedIPAddresses is the list that
                                        // ClearAllAddedIPs later removes.
                                        device.IPAddressesList.Add(ipv4);
                                        device.AddedIPAddresses.Add(ipv4);
                                        anyAdd = true;
                                    }
                                }

                                // If nothing was added on this adapter, the search moves on to the
                                // next matching adapter instead of returning.
                                if (!anyAdd)
                                    continue;

                                return true;
                            }
                            catch (Exception ex)
                            {
                                MainLogger.Info($"Exc on try add IP to dev {device.Name} => {ex}");
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                MainLogger.Error($"AddIPToDevice ex.: {e}");
                return false;
            }
        }

        /// <summary>
        /// Refresh the IPs of the interface from OS management class
        /// </summary>
        /// <param name="device"></param>
        public void RefreshIPAddresses(NetworkDevice device)
        {
            try
            {
                var networkConfig = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                foreach (System.Management.ManagementObject moReturn in networkConfig.GetInstances())
                {
                    if ((bool)moReturn["IPEnabled"] && (moReturn["MACAddress"] != null))
                    {
                        if (string.IsNullOrWhiteSpace(device.SourceMAC) ||
                            device.SourceMAC.StartsWith(moReturn["MACAddress"].ToString())) // Only apply to Real NIC
                        {
                            bool dhcpEnabled = (bool)moReturn["DHCPEnabled"];
                            string[] gateways = (string[])moReturn["DefaultIPGateway"];
                            string[] moDNSservers = (string[])moReturn["DNSServerSearchOrder"];

                            if (dhcpEnabled)
                            {
                                device.IsDHCP_AnytimeDuringRun = true;
                            }

                            if (IsDNSDynamic(device.NetwInterface.Id))
                            {
                                device.IsDNS_DHCP_AnytimeDuringRun = true;
                            }

                            try
                            {
                                string[] moIPAddresses = (string[])moReturn["IPAddress"];
                                string[] moIPSubnet = (string[])moReturn["IPSubnet"];

                                // A matching adapter with no addresses ends the whole refresh. The
                                // finally block still runs.
                                if (moIPAddresses == null)
                                    return;

                                for (int i = 0; i < moIPAddresses.Length; i++)
                                {
                                    if (Networking.IsIpV4(moIPAddresses[i]))
                                    {
                                        IPv4Addressation device_ip = device.IPAddresses.FirstOrDefault(item => item.StrIP == moIPAddresses[i]);
                                        if (device_ip == null)
                                        {
                                            device_ip = new IPv4Addressation(moIPAddresses[i]);
                                            device.IPAddressesList.Add(device_ip);
                                        }

                                        // moIPSubnet is dereferenced without a null check. A throw
                                        // here is caught below and stops the refresh for this
                                        // adapter only.
                                        if (moIPSubnet.Length == 0)
                                        {
                                            device_ip.StrMask = "255.255.255.0";
                                        }
                                        else if (i > moIPSubnet.Length - 1)
                                        {
                                            // Extra addresses beyond the mask list reuse the last
                                            // mask. For example, 3 addresses with masks [A, B] get
                                            // A, B, B.
                                            device_ip.StrMask = moIPSubnet[moIPSubnet.Length - 1];
                                        }
                                        else
                                        {
                                            device_ip.StrMask = moIPSubnet[i];
                                        }
                                    }
                                }

                                //Remove any IP addresses added by ARP
                                device.IPAddressesList.RemoveAll(addr => !moIPAddresses.Contains(addr.StrIP));


                            }
                            catch (Exception e)
                            {
                                MainLogger.Error("Unable to get ips of device : " + device.Name + "   Exception is: " + e.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainLogger.Error($"RefreshIPAddresses ex. -> {e}");
            }
            finally
            {
                //Ensure the main IP (e.g. an APIPA 169... address from DHCP) is always
                //in the list, even if nothing was added - to prevent errors in loops
                if (!device.IPAddressesList.Any(addr => addr.IPAddrDword == device.MainIPAddr.IPAddrDword))
                    device.IPAddressesList.Insert(0, device.MainIPAddr);
            }
        }

        /// <summary>
        /// Clear all added ips, and disable dhcp if it was set
        /// </summary>
        /// <param name="devices"></param>
        public void ClearAllAddedIPs(IEnumerable<NetworkDevice> devices)
        {
            if (devices == null || !devices.Any())
                return;

            try
            {
                var networkConfig = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                // The collection is fetched once and reused for every device. Each device walks
                // the same adapter instances.
                var moCollection = networkConfig.GetInstances();

                foreach (var device in devices)
                {
                    // Only devices this program added addresses to are restored. Devices that were
                    // left untouched are skipped, including their DNS.
                    if (device.AddedIPAddresses.Any())
                    {
                        try
                        {
                            // A device that was on DHCP at any point gets DHCP back, which drops
                            // all static addresses in one step. The per-address delete is skipped.
                            if (device.IsDHCP_AnytimeDuringRun)
                            {
                                EnableDHCP(device.Name);
                            }
                            else
                            {
                                foreach (System.Management.ManagementObject moReturn in moCollection)
                                {
                                    if ((bool)moReturn["IPEnabled"])
                                    {
                                        if (string.IsNullOrWhiteSpace(device.SourceMAC) ||
                                            device.SourceMAC.StartsWith(moReturn["MACAddress"].ToString())) // Only apply to Real NIC
                                        {
                                            try
                                            {
                                                foreach (var addedIP in device.AddedIPAddresses)
                                                {
                                                    // The added addresses are taken out of the tracked
                                                    // list before netsh runs, so the list shows the
                                                    // intended state even if a delete fails.
                                                    device.IPAddressesList.Remove(addedIP);
                                                }

                                                // If only added addresses were tracked, DHCP is
                                                // switched on instead of deleting one by one, so the
                                                // adapter is not left without an address.
                                                if (!device.IPAddressesList.Any())
                                                {
                                                    MainLogger.Info($"ClearAllAddedIPs... IPs Count = null for DevMAC {device.SourceMAC}. EnableDHCP...");
                                                    EnableDHCP(device.Name); // Refresh link to set DHCP values again!
                                                }
                                                else
                                                {
                                                    foreach (var addedIP in device.AddedIPAddresses)
                                                    {
                                                        if (!NetshDeleteIP(device.Name, addedIP.StrIP))
                                                            MainLogger.Info("ERROR: NetshDeleteIP Unable to remove IP " + addedIP.StrIP +
                                                            " of device " + device.Name + "(" + device.SourceMAC + ")");
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                MainLogger.Info("Unable to remove IPs for device : " + device.SourceMAC + "   Exception is: " + e.Message);
                                            }
                                        }
                                    }
                                }
                            }

                            // DNS is restored apart from the address path and runs even when DHCP
                            // was re-enabled above.
                            if (device.IsDNS_DHCP_AnytimeDuringRun)
                            {
                                EnableDHCP_DNS(device.Name);
                            }
                        }
                        catch (Exception e)
                        {
                            MainLogger.Info("Exception in clear all ip addresses added: " + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainLogger.Error($"ClearAllAddedIPs ex.: {e}");
            }
        }
    }
}
