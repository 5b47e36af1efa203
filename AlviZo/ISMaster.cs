/*
 * Keeps one process-wide registry of the machine's network adapters as NetworkDevice
 * communicators, plus VPN communicators keyed by local IP, and hands out UDP, raw and debug
 * communicators for them. RefreshDevices reconciles the registry with the operating system's
 * interface list, starting new devices and stopping vanished ones. A NetworkAddressChanged handler
 * installed by the constructor updates the addresses of devices already known. Discover refreshes
 * first, runs each device's discovery on the thread pool, waits for them, then re-sorts the list.
 * VPN communicators are created, shared and retired under one lock as nodes move between local
 * addresses, and OnClosing stops every communicator and re-enables adapters.
 */
using Torvitor;
using static Torvitor.Logger;
using AlviZo.Nodes;
using AlviZo.Online;
using AlviZo.Services;
using AlviZo.VPN;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace AlviZo
{
    /// <summary>
    /// Handles the GUI Interface between the UI Application and the Network Communicator instances
    /// </summary>
    public static class OSShell
    {
        /// <summary>
        /// Null until set from outside; every use in ISMaster goes through ?. so when no shell is
        /// set, IP clean-up is simply skipped.
        /// </summary>
        public static IShellOperations Instance { get; set; } = null;
    }

    public class ISMaster
    {
        /// <summary>
        /// Created once at type initialisation, and the constructor is private, so this is the only
        /// instance and the address-change handler is subscribed once.
        /// </summary>
        public static ISMaster Current { get; private set; } = new ISMaster();

        public bool CFG_DISCOVER_SEARCH_FOR_PREVIOUS = true;

        public static ISMaster CurrentISMaster
        {
            get { return Current; }
        }

        bool IsInit = false;
        internal int DevDiscoverID;

        /// <summary>
        /// Adapters that passed RefreshDevices filtering and were started; Discover re-sorts this
        /// list after each run.
        /// </summary>
        internal SafeList<NetworkDevice> _AvailableDevices { get; private set; } = new SafeList<NetworkDevice>();
        /// <summary>
        /// Rebuilt from scratch on every RefreshDevices call: interfaces that are down and report
        /// Speed -1, excluding loopback, tunnel, unknown and token ring types.
        /// </summary>
        internal SafeList<NetworkDevice> _UnlinkedDevices { get; private set; } = new SafeList<NetworkDevice>();
        internal bool IsDisposed { get; private set; } = false;
        /// <summary>
        /// One communicator per local IP address; the find-or-create steps on this list take
        /// _vpn_provider_lock_.
        /// </summary>
        internal SafeList<ISCommunicatorVPN> VPNCommunicators = new SafeList<ISCommunicatorVPN>();

        internal IEnumerable<NetworkDevice> AllDevices
        {
            get
            {
                // Union drops entries that appear in both lists, so such a device is yielded once.
                return _AvailableDevices.Union(_UnlinkedDevices);
            }
        }

        internal IEnumerable<ISCommunicator> AllCommunicators
        {
            get
            {
                // Adapters and VPN communicators seen through the shared ISCommunicator type;
                // DisposeAllCommunicators and DiscoverIPOnEP search this combined set.
                return _AvailableDevices.AsEnumerable<ISCommunicator>().Union(VPNCommunicators);
            }
        }

        public IEnumerable<NetworkDevice> AvailableDevices
        {
            get
            {
                // Only the first read triggers a full refresh; later reads return the list as it
                // stands, updated by Discover or other RefreshDevices calls.
                if (!IsInit)
                {
                    this.RefreshDevices();

                    IsInit = true;
                }

                return _AvailableDevices;
            }
        }

        public IEnumerable<NetworkDevice> UnlinkedDevices
        {
            get { return _UnlinkedDevices; }
        }

        public IPcapService PcapMaster { get; set; }
        public int DiscoverID { get; private set; }
        public bool PreferPCAP = true;

        ISMaster()
        {
            // The handler only updates devices already in _AvailableDevices and skips interfaces
            // that are not Up; new adapters are added only by RefreshDevices.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += delegate (object obj, EventArgs args)
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Unknown
                        || ni.NetworkInterfaceType == NetworkInterfaceType.TokenRing)
                        continue;

                    // Matched by Id because GetAllNetworkInterfaces returns new objects on each
                    // call; the device then stores the fresh snapshot.
                    var dev = _AvailableDevices.FirstOrDefault(item => item.NetwInterface.Id == ni.Id);

                    if (dev != null)
                    {
                        if (ni.OperationalStatus != OperationalStatus.Up)
                            continue;

                        dev.NetwInterface = ni;

                        // The current address is passed in so the helper can weigh it; if no
                        // usable address comes back, the device keeps its old address and only a
                        // warning is logged.
                        var newAddrInfo = Networking.GetBestIPAddrInformation(ni, dev.StrIPAddress);

                        if (newAddrInfo == null)
                        {
                            MainLogger.Warn("Updated netw interface - there is NO \"Good\" IP to use at NetworkDevice " + dev.Name + ", currentIP = " + dev.StrIPAddress +  "... newIP = null");
                            continue;
                        }

                        var ipv4 = newAddrInfo.Address;

                        if(ipv4 == null)
                        {
                            MainLogger.Warn("Updated netw interface - there is NO \"Good\" IP to use at NetworkDevice " + dev.Name + ", currentIP = " + dev.StrIPAddress);
                            continue;
                        }

                        dev.MainIPAddr = new IPv4Addressation(newAddrInfo);
                    }
                }
            };
        }

        /// <summary>
        /// With adap null the whole registry is reconciled; with an adapter given, only that one
        /// interface is re-checked and then updated or removed. The whole run holds
        /// NetworkDevice._startLock, so it cannot interleave with other code taking that lock.
        /// </summary>
        internal void RefreshDevices(NetworkDevice adap = null)
        {
            lock (NetworkDevice._startLock)
            {
                List<NetworkInterface> liveInterfaces = NetworkInterface.GetAllNetworkInterfaces().ToList();

                MainLogger.Info($"Found {liveInterfaces.Count} interfaces.");

                _UnlinkedDevices.Clear();

                _UnlinkedDevices.AddRange(liveInterfaces
                    .Where(ni =>
                        ni.OperationalStatus == OperationalStatus.Down
                        && ni.Speed == -1
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Unknown
                        && ni.NetworkInterfaceType != NetworkInterfaceType.TokenRing
                    )
                    .Select(ni =>
                    {
                        var bestIPInfoAddr = Networking.GetBestIPAddrInformation(ni);
                        // An interface with no usable address still gets an entry, with a
                        // default-constructed address.
                        var ipAddrToUse = bestIPInfoAddr?.Address == null ? new IPv4Addressation() : new IPv4Addressation(bestIPInfoAddr);

                        MainLogger.Info($"Unlinked Adapter {ni.Id}, {ni.Name}: {ni.OperationalStatus}/{ni.Speed}/{ni.NetworkInterfaceType} & IP {ipAddrToUse}");

                        var result = new NetworkDevice { NetwInterface = ni, MainIPAddr = ipAddrToUse };

                        result.RefreshIPAddresses();

                        return result;
                    })
                );

                var deferedDevicesToRemove = new List<NetworkDevice>();

                // Devices flagged IsDisabledInApp are kept even when their interface is no longer
                // listed.
                if (adap is null)
                {
                    /* Removing NetworkDevice not connected */
                    deferedDevicesToRemove.AddRange(_AvailableDevices.Where(dev => !liveInterfaces.Exists(item => item.Id == dev.NetwInterface.Id) && !dev.IsDisabledInApp).ToList());
                }
                else
                {
                    var adapRef = liveInterfaces.FirstOrDefault(item => item.Id == adap.NetwInterface.Id);

                    // The list is narrowed to the one matching interface so the loop below touches
                    // only that adapter; if it is gone, the device is removed instead.
                    liveInterfaces = new List<NetworkInterface>();

                    if (adapRef != null)
                        liveInterfaces.Add(adapRef);
                    else
                        deferedDevicesToRemove.Add(adap);
                }

                // Each removed device is stopped before it leaves the list, and the shell is then
                // asked to clear the IPs it added for them.
                foreach (var dev in deferedDevicesToRemove)
                {
                    dev.Stop();
                    _AvailableDevices.Remove(dev);
                }


                OSShell.Instance?.ClearAllAddedIPs(deferedDevicesToRemove);

                foreach (NetworkInterface ni in liveInterfaces)
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Unknown
                        || ni.NetworkInterfaceType == NetworkInterfaceType.TokenRing
                        )
                        continue;

                    var dev = _AvailableDevices.FirstOrDefault(item => item.NetwInterface.Id == ni.Id);

                    // A new interface must be Up to be considered; known devices go on to the
                    // address check even when down.
                    if (dev == null && ni.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    var ipAddrToUse = dev?.StrIPAddress;
                    var bestAddrInfo = Networking.GetBestIPAddrInformation(ni, ipAddrToUse);
                    IPv4Addressation addr;

                    // No usable address: a known non-PCAP device is stopped and skipped, while a
                    // known PCAP device, or a new interface when the pcap library is found,
                    // continues with an empty address.
                    if (bestAddrInfo?.Address == null)
                    {
                        if(dev != null)
                        {
                            if (!dev.IsPCAP)
                            {
                                MainLogger.Warn("Currently there is NO \"Good\" IP to use at NetworkDevice " + dev.Name + ", currentIP = " + dev.StrIPAddress );
                                dev.Stop();
                                continue;
                            } else
                                MainLogger.Warn("Currently there is NO \"Good\" IP to use at NetworkDevice " + dev.Name + ", currentIP = " + dev.StrIPAddress + ", but we use PCAP. So continue nevertheless...");

                        } else
                        {
                            if(PcapMaster?.IsPcapDLLFound != true)
                            {
                                MainLogger.Info($"No good IP for interface {ni.Id}, {ni.Name}: {ni.OperationalStatus}/{ni.Speed}/{ni.NetworkInterfaceType}");
                                continue;
                            } else
                            {
                                MainLogger.Info($"No good IP for interface {ni.Id}, {ni.Name}: {ni.OperationalStatus}/{ni.Speed}/{ni.NetworkInterfaceType}, but we use PCAP. So continue nevertheless...");
                                
                            }
                                
                        }

                        addr = new IPv4Addressation();

                    } else
                    {
                        addr = new IPv4Addressation(bestAddrInfo);
                    }

                    if (dev is null)
                    {
                        // Interfaces reporting a negative speed, such as -1, are never added as
                        // new devices.
                        if (ni.Speed < 0)
                        {
                            MainLogger.Info($"Adding a NetworkDevice {ni.Name} was SKIPPED because the Speed = {ni.Speed}");
                            continue;
                        }

                        var result = new NetworkDevice { NetwInterface = ni, MainIPAddr = addr };

                        result.RefreshIPAddresses();

                        _AvailableDevices.Add(result);

                        MainLogger.Info($"NetworkDevice {ni.Name} with IP = {addr}, MAC = {result.MACAddr} was added");

                        result.Start();
                    }
                    else
                    {
                        // A known device that is not Up keeps its old interface snapshot and
                        // address and is not restarted.
                        if (ni.OperationalStatus != OperationalStatus.Up)
                        {
                            MainLogger.Info($"Adapter {ni.Name} has LinkState = {ni.OperationalStatus} -> skip adapter changes");
                            continue;
                        }

                        dev.NetwInterface = ni;
                        dev.MainIPAddr = addr;

                        // Restarts a device stopped earlier, for example by a previous refresh
                        // that found no usable address for it.
                        if (!dev.IsRunning)
                            dev.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Sets IsDisposed first so the Get communicator methods return null from then on. All
        /// communicators are signalled to stop receiving before any is stopped, then both lists are
        /// emptied; unlinked devices are left as they are.
        /// </summary>
        void DisposeAllCommunicators()
        {
            IsDisposed = true;

            foreach (var com in AllCommunicators)
            {
                com.SignalStopReceiving();
            }

            foreach (var com in AllCommunicators)
            {
                com.Stop();
            }

            VPNCommunicators.Clear();
            _AvailableDevices.Clear();
        }

        void EnableDisabledDevicesFrom(IEnumerable<NetworkDevice> devices)
        {
            // Only devices not enabled in the app are touched; a failed Enable is logged and the
            // loop goes on with the rest.
            foreach (var nd in devices.Where(dev => !dev.IsEnabledInApp))
            {
                #region Enebling disabled network interfaces before Exit
                if (!nd.Enable())
                {
                    MainLogger.Warn("Could not enable dev " + nd.Name + " on Exit.");
                }
                #endregion
            }
        }

        /// <summary>
        /// Returns null after disposal. With PreferPCAP set and a PcapMaster that yields a
        /// communicator, pcap is used; otherwise, including when PcapMaster is null, a socket
        /// communicator on the device's main address is created.
        /// </summary>
        internal IUDPCommunicator GetMainCommunicator(NetworkDevice dev, ushort port = 0)
        {
            if (IsDisposed)
                return null;

            if(PreferPCAP)
            {
                var result = PcapMaster?.CreateUDPPCAPCommunicator(dev, dev.MainIPAddr, port);
                    
                if(result != null)
                {
                    MainLogger.Info("Use PCAP on " + dev.FullDescription + "!");
                    return result;
                }
            }

            return new SocketUDPCommunicator(dev, dev.MainIPAddr, port);
        }

        internal IRawCommunicator GetRawCommunicator(NetworkDevice dev)
        {
            if (IsDisposed)
                return null;

            // Unlike GetMainCommunicator there is no socket fallback, so callers get null whenever
            // pcap yields nothing.
            var result = PcapMaster?.GetRAWPCAPCommunicator(dev);

            if(result == null)
                MainLogger.Info("Could not get raw pcap communicator for " + dev.FullDescription + "!");

            return result;
        }

        /// <summary>
        /// Returns the shared communicator for the node's local IP, creating and registering it
        /// under the lock so two callers for the same address get one instance. The node itself is
        /// not added to the communicator's Nodes here; OnChangePCEPOf does that.
        /// </summary>
        internal ISCommunicatorVPN GetVPNCommunicatorFor(NodeVPN node)
        {
            if (IsDisposed)
                return null;

            if (node.LocalIP is null)
                return null;

            var localIP = node.LocalIP;

            lock (_vpn_provider_lock_)
            {
                var comm = VPNCommunicators.FirstOrDefault(x => Equals(x.LocalIPAddrToDiscoverOn, localIP));

                if (comm is null)
                {
                    comm = new ISCommunicatorVPN(localIP);

                    VPNCommunicators.Add(comm);
                }

                return comm;
            }
            
        }

        public IUDPCommunicator GetUDPDebugCommunicator(NetworkDevice dev, IPv4Addressation ipv4)
        {
            if (IsDisposed)
                return null;

            // The requested address must be one of the device's own addresses, compared as
            // little-endian dwords; otherwise null is returned.
            var result = dev.IPAddresses.FirstOrDefault(addr => addr.IPAddrDwordLEndian == ipv4.IPAddrDwordLEndian);

            if (result is null)
                return null;

            if (PreferPCAP)
            {
                var res = PcapMaster?.CreateUDPPCAPCommunicator(dev, result, ISMessages.UDP_DEBUG_PORT);
                if (res != null)
                {
                    MainLogger.Info("Use PCAP for UDP Debug on " + dev.FullDescription + "!");
                    return res;
                }

            }

            // Same pcap-then-socket choice as GetMainCommunicator, but on the matched address and
            // the fixed debug port.
            return new SocketUDPCommunicator(dev, result, ISMessages.UDP_DEBUG_PORT);
        }

        public void OnClosing()
        {
            // Copied before DisposeAllCommunicators empties _AvailableDevices, so re-enabling and
            // IP clean-up still see every device.
            var devices = _AvailableDevices.ToList();

            DisposeAllCommunicators();
            EnableDisabledDevicesFrom(devices);

            OSShell.Instance?.ClearAllAddedIPs(devices);
        }

        public void Discover()
        {
            try
            {

                RefreshDevices();
                var iDevices = _AvailableDevices.AsEnumerable();

                const int DefaultPaddingBroadcastsMS = 150;
                const int MulticastDeviceNotFoundPaddingMS = 250;

                // When no device has any node yet, broadcasts use 250 ms padding instead of 150
                // ms.
                var PaddingBroadcastsMS = iDevices.All(dev => !dev.Nodes.Any()) ? MulticastDeviceNotFoundPaddingMS : DefaultPaddingBroadcastsMS;

                UdpRequestGroup RequestGroup = new UdpRequestGroup();
                ManualResetEventWrapper mre = new ManualResetEventWrapper(false);
                // The counter is given the device count and each queued item calls Set once after
                // its device's Discover returns; WaitOne blocks the caller on this wrapper.
                mre.SetCounter(iDevices.Count());

                foreach (var adap in iDevices)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // All devices share one UdpRequestGroup for this run.
                        adap.Discover(PaddingBroadcastsMS, RequestGroup);
                        mre.Set();
                    });
                }

                mre.WaitOne();
            }
            finally
            {
                // Runs even if refresh or discovery throws. Devices with more nodes come first,
                // ties go by name, nulls last; for example B with 3 nodes, A with 0 and C with 3
                // sort as B, C, A.
                _AvailableDevices.Sort(delegate (NetworkDevice dev1, NetworkDevice dev2)
                {
                    return dev1 == dev2 ? 0 : dev1 == null ? 1 : dev2 == null ? -1 : dev1.Nodes.Count != dev2.Nodes.Count ? (dev1.Nodes.Count > dev2.Nodes.Count ? -1 : 1) : String.Compare(dev1.Name, dev2.Name);
                });

                // Incremented after every Discover call, whether or not it threw.
                DiscoverID++;
            }
        }

        /// <summary>
        /// Searches every communicator, adapter or VPN, for one whose local discovery address
        /// equals localIP, creating a VPN communicator if none matches; the unicast search then
        /// runs outside the lock.
        /// </summary>
        public IEnumerable<IISNode> DiscoverIPOnEP(IPAddress localIP, string ipToSearchFor)
        {
            ISCommunicator currentAdapter= null;

            lock (_vpn_provider_lock_)
            {
                currentAdapter = AllCommunicators.FirstOrDefault(c => Equals(c.LocalIPAddrToDiscoverOn, localIP));

                if (currentAdapter is null)
                {
                    currentAdapter = new ISCommunicatorVPN(localIP);

                    VPNCommunicators.Add(currentAdapter as ISCommunicatorVPN);
                }
            }

            return currentAdapter.DiscoverByUnicast(ipToSearchFor);
        }

        /// <summary>
        /// Moves a node from the VPN communicator of its old local address to that of the new one.
        /// The old communicator is stopped and dropped once it has no nodes left; the new one is
        /// created if needed, and the node is added only once. Equal addresses, including both
        /// null, return at once.
        /// </summary>
        internal void OnChangePCEPOf(NodeVPN node, IPAddress newLocalAddr, IPAddress oldLocalAddress)
        {
            if(Equals(newLocalAddr, oldLocalAddress))
                return;

            lock (_vpn_provider_lock_)
            {
                if (oldLocalAddress != null)
                {
                    var prevComm = VPNCommunicators.FirstOrDefault(x => Equals(x.LocalIPAddrToDiscoverOn, oldLocalAddress));

                    if (prevComm != null)
                    {
                        prevComm.Nodes.Remove(node);

                        if (!prevComm.Nodes.Any())
                        {
                            VPNCommunicators.Remove(prevComm);
                            prevComm.Stop();
                        }
                    }
                }

                if (newLocalAddr != null)
                {
                    var newComm = VPNCommunicators.FirstOrDefault(x => Equals(x.LocalIPAddrToDiscoverOn, newLocalAddr));

                    if (newComm is null)
                    {
                        newComm = new ISCommunicatorVPN(newLocalAddr);

                        VPNCommunicators.Add(newComm);
                    }

                    if (!newComm.Nodes.Contains(node))
                    {
                        newComm.Nodes.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// Guards the find-or-create steps on VPNCommunicators in GetVPNCommunicatorFor,
        /// DiscoverIPOnEP and OnChangePCEPOf.
        /// </summary>
        object _vpn_provider_lock_ = new object();
    }
}
