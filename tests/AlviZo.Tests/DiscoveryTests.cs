/*
 * Tests the adapter and discovery against the plant. The first test checks the started adapter, a
 * socket reopened after a stop signal, and route lookup. Most others start a plant of listed
 * modules inside a using block, discover, and check results and the plant's log lines. Some keep a
 * node after its plant is disposed to see how requests fail. The last test builds a master of its
 * own over a recording shell to check what closing does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AlviZo.Nodes;
using AlviZo.Online;
using AlviZo.VPN;
using Xunit;

namespace AlviZo.Tests
{
    /// <summary>The adapters and discovery, each test with a plant of its own.</summary>
    public class DiscoveryTests
    {
        [Fact]
        public void AvailableDevices_HoldsOneStartedDevicePerLiveAdapter()
        {
            var adapter = Plant.Adapter;
            // The adapter's name and address come from the settings; the part after '/' in
            // LIB_ADDR is dropped.
            Assert.Equal(Plant.Setting("LIB_IFACE"), adapter.Name);
            Assert.True(adapter.IsRunning);
            // No PcapMaster is set here, so the adapter runs on its socket.
            Assert.False(adapter.IsPCAP);
            Assert.Equal(Plant.Setting("LIB_ADDR").Split('/')[0], adapter.StrIPAddress);
            Assert.Contains(adapter.IPAddresses, addr => addr.StrIP == adapter.StrIPAddress);
            // The adapter's main address has no gateway.
            Assert.Equal(0u, adapter.MainIPAddr.GatewayDword);
            Assert.Empty(ISMaster.Current.UnlinkedDevices);

            // A socket opened again after a stop signal receives on a new thread.
            var socket = new Services.SocketUDPCommunicator(adapter, adapter.MainIPAddr);
            // The socket is opened, signalled to stop, opened again, and then closed so it is
            // released before the route checks.
            socket.Open();
            socket.SignalStopReceiving();
            socket.Open();
            Assert.True(socket.IsRunning);
            socket.Close();

            // A host route is asked for only outside the adapter's subnet.
            var neighbour = IPv4Addressation.FromBigEndian(adapter.MainIPAddr.IPAddrDword + 1);
            var elsewhere = IPv4Addressation.FromBigEndian(adapter.MainIPAddr.IPAddrDword + 0x100);
            // Inside the subnet no route is needed: the call returns false and the index stays
            // null.
            Assert.False(adapter.GetRouteIdx(adapter.MainIPAddr, neighbour, out uint? idx));
            Assert.Null(idx);
            Assert.True(adapter.GetRouteIdx(adapter.MainIPAddr, elsewhere, out idx));
            // Outside the subnet the route index is the interface's IPv4 index.
            Assert.Equal((uint)adapter.NetwInterface.GetIPProperties().GetIPv4Properties().Index, idx);
        }

        [Fact]
        public void Discover_FindsTheModulesAndDropsOnesThatAreGone()
        {
            // Subtype 0x96 is read back as AI and 0x01 as ERSC, and a has FirstLast 1 so that
            // value can be checked after discovery.
            var a = new ModuleSpec { Serial = 260001, Ip = Plant.Ip(31), Subtype = 0x96, Fw = new[] { 106, 12 }, FirstLast = 1 };
            var b = new ModuleSpec { Serial = 260002, Ip = Plant.Ip(32), Subtype = 0x01, Fw = new[] { 5, 8 } };
            // The discover ID before the run, to check that Discover raises it.
            int discoverID = ISMaster.Current.DiscoverID;
            NodeLocal gone;
            using (var plant = Plant.Start(a, b))
            {
                ISMaster.Current.Discover();
                // Nodes from other tests can stay on the shared adapter, so only this test's
                // serial range is taken, ordered by serial.
                var nodes = Plant.Adapter.Nodes.Where(n => n.NodeSerialNumber >= 260001 && n.NodeSerialNumber <= 260002).OrderBy(n => n.NodeSerialNumber).ToList();
                Assert.Equal(2, nodes.Count);
                // The node of a is kept for the second plant, where a is gone.
                gone = nodes[0];
                Assert.Equal(a.Ip, nodes[0].StrIPAddr);
                Assert.Equal("255.255.255.0", nodes[0].SubnetMask);
                Assert.Equal(DEVICE_MAINTYPE.AI, nodes[0].NodeEnumType);
                Assert.Equal("106.12", nodes[0].FWVersion.ToStringFull());
                Assert.Equal(1, nodes[0].FirstLastFlag);
                Assert.True(nodes[0].IsConnectable);
                Assert.Equal(ISNode.GetMACAddrOf(260002), nodes[1].MACAddr);
                Assert.Equal(DEVICE_MAINTYPE.ERSC, nodes[1].NodeEnumType);
                // Both nodes carry the ID of the same discovery run.
                Assert.Equal(nodes[0].DiscoverID, nodes[1].DiscoverID);
                Assert.True(ISMaster.Current.DiscoverID > discoverID);
            }

            using (var plant = Plant.Start(b))
            {
                // A new Discover with only b answering drops a from the adapter's nodes.
                ISMaster.Current.Discover();
                Assert.DoesNotContain(Plant.Adapter.Nodes, n => n.NodeSerialNumber == 260001);
                Assert.Contains(Plant.Adapter.Nodes, n => n.NodeSerialNumber == 260002);
                // The dropped node gets NO_ENDPOINT_FOUND_FOR_NODE. A node whose module stops
                // answering without a new Discover gets NOT_RECEIVED instead, as a later test
                // shows.
                Assert.Equal(OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE, gone.FactoryDefault().Result);
                Assert.Equal(OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE, gone.SetFirstLast(1).Result);
            }
        }

        [Fact]
        public void DiscoverIPOnEP_AndANodeVPN_ReachAModuleThroughTheVPNCommunicator()
        {
            // LockBits 0x10 is the value that ReadLockBits later turns into LockPLCMode being
            // true.
            var spec = new ModuleSpec { Serial = 260101, Ip = Plant.Ip(51), Subtype = 0x01, Fw = new[] { 5, 8 }, LockBits = 0x10 };
            // The address of the VPN endpoint, without the prefix part of the setting.
            var vpnIP = IPAddress.Parse(Plant.Setting("VPN_ADDR").Split('/')[0]);
            using var plant = Plant.Start(spec);

            // Discovery through the VPN endpoint sends a unicast ping, which the plant logs as
            // "unicast".
            var found = ISMaster.Current.DiscoverIPOnEP(vpnIP, spec.Ip).Single();
            Assert.Equal(260101u, found.NodeSerialNumber);
            Assert.Equal(spec.Ip, found.StrIPAddr);
            Assert.True(plant.WaitFor(line => line == "260101 PACKET_PING_ALL_REQUEST unicast"));

            var node = new NodeVPN(spec.Ip) { LocalIP = vpnIP };
            // The expected serial, subtype and firmware 5.8 match the spec, so DiscoverByUnicast
            // can confirm the module.
            node.SetExpectedInfo(260101, 0x01, 5, 8);
            try
            {
                Assert.True(node.GetBestPCEndpoint().IsVPN);
                Assert.Equal(OPER_STATE.OK, node.DiscoverByUnicast().Result);
                Assert.True(node.IsDiscoveredByUnicast);
                Assert.Equal(OPER_STATE.OK, node.ReadLockBits().Result);
                Assert.True(node.LockPLCMode);
                Assert.Equal(ISNode.GetMACAddrOf(260101), node.MACAddr);
            }
            finally
            {
                // LocalIP is put back to null even when an assertion above fails.
                node.LocalIP = null;
            }
        }

        [Fact]
        public void AModuleThatNoLongerAnswers_GivesNotReceived()
        {
            var spec = new ModuleSpec { Serial = 260201, Ip = Plant.Ip(61), Subtype = 0x01, Fw = new[] { 5, 8 } };
            NodeLocal node;
            // The plant is disposed right after discovery, so the node outlives its module.
            using (Plant.Start(spec))
                node = Plant.Discovered(260201);

            var result = node.SetFirstLast(1);
            Assert.Equal(OPER_STATE.NOT_RECEIVED, result.Result);
            // The result text is the quoted IP, "(SN" and the serial, then the message.
            Assert.Equal("\"" + spec.Ip + "\"(SN260201) - No answer received", result.StrResult);
            Assert.Equal(OPER_STATE.NOT_RECEIVED, node.DiscoverByUnicast().Result);
            Assert.False(node.IsDiscoveredByUnicast);
            // With no answer, ReadProcessData gives null.
            Assert.Null(node.ReadProcessData(0, 0));
        }

        [Fact]
        public void TwoModulesOnOneIP_NeedCaptureToBeTold()
        {
            var a = new ModuleSpec { Serial = 260301, Ip = Plant.Ip(71), Subtype = 0x01, Fw = new[] { 5, 8 } };
            var b = new ModuleSpec { Serial = 260302, Ip = Plant.Ip(71), Subtype = 0x01, Fw = new[] { 5, 8 } };
            using var plant = Plant.Start(a, b);
            var first = Plant.Discovered(260301);
            // The library sees two modules on one IP.
            Assert.True(first.HasDuplicatedIPOnPCEndpoint);

            // Without capture the library refuses both requests, and no PACKET_SET_FIRST_LAST
            // reaches the plant.
            Assert.Equal(OPER_STATE.DUPLICATED_IP_ADDR, first.SetFirstLast(1).Result);
            Assert.Equal(OPER_STATE.DUPLICATED_IP_ADDR, first.ReadLockBits().Result);
            Assert.DoesNotContain(plant.Lines, line => line.Contains("PACKET_SET_FIRST_LAST"));
        }

        /// <summary>
        /// Records the four shell calls that listing and closing devices make. ClearArpCache does
        /// nothing, and the other calls throw NotSupportedException, so any other call shows up as
        /// a failure.
        /// </summary>
        class RecordingShell : IShellOperations
        {
            public readonly List<string> Calls = new List<string>();
            public bool EnableInterface(string interfaceName) { Calls.Add("enable " + interfaceName); return true; }
            public bool DisableInterface(string interfaceName) { Calls.Add("disable " + interfaceName); return true; }
            public void ClearAllAddedIPs(IEnumerable<NetworkDevice> devices) => Calls.Add("clear " + string.Join(",", devices.Select(d => d.Name)));
            public void RefreshIPAddresses(NetworkDevice device) => Calls.Add("refresh " + device.Name);
            public bool IsDNSDynamic(string interfaceGuid) => throw new NotSupportedException();
            public bool EnableDHCP(string interfaceName) => throw new NotSupportedException();
            public bool EnableDHCP_DNS(string interfaceName) => throw new NotSupportedException();
            public bool NetshSetIP(string interfaceName, string ip, string mask, string gateway) => throw new NotSupportedException();
            public bool NetshAddIP(string interfaceName, string ip, string mask, string gateway, bool isActive) => throw new NotSupportedException();
            public bool NetshDeleteIP(string interfaceName, string ip) => throw new NotSupportedException();
            public bool NetshAddDNS(string interfaceName, string dns, int index = 0) => throw new NotSupportedException();
            public void ClearArpCache(string ip = null, string old_ip = null) { }
            public void ExternalPing(string ip) => throw new NotSupportedException();
            public int SendARPExtern(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen) => throw new NotSupportedException();
            public bool AddRoute(uint adapter_ip_uint, uint ifIndex, uint other_ip_uint, ref nint routePtr) => throw new NotSupportedException();
            public bool DeleteRoute(nint routePtr) => throw new NotSupportedException();
            public bool AddIPsToDevice(NetworkDevice device, IEnumerable<IPv4Addressation> addresses) => throw new NotSupportedException();
        }

        [Fact]
        public void OnClosing_StopsTheDevices_ReenablesThoseDisabledInTheApp_AndClearsAddedIPs()
        {
            // A master of its own, as a second run of the program has: ISMaster.Current stays open
            // for the other tests.
            var master = (ISMaster)Activator.CreateInstance(typeof(ISMaster), nonPublic: true);
            var shell = new RecordingShell();
            // The shell is set before AvailableDevices is read, because listing the device already
            // records its refresh call.
            OSShell.Instance = shell;
            try
            {
                var device = master.AvailableDevices.Single();
                Assert.True(device.IsRunning);
                Assert.Contains("refresh " + device.Name, shell.Calls);
                // The device is disabled in the app so that OnClosing has one to enable again.
                Assert.True(device.Disable());
                Assert.True(device.IsDisabledInApp);

                master.OnClosing();

                // OnClosing stops the device, empties the list and leaves no debug communicator
                // for it.
                Assert.False(device.IsRunning);
                Assert.Empty(master.AvailableDevices);
                Assert.Null(master.GetUDPDebugCommunicator(device, device.MainIPAddr));
                Assert.Contains("enable " + device.Name, shell.Calls);
                Assert.True(device.IsEnabledInApp);
                // Clearing the added IPs is the last shell call OnClosing makes.
                Assert.Equal("clear " + device.Name, shell.Calls.Last());
            }
            finally
            {
                // The shell is reset even when an assertion fails.
                OSShell.Instance = null;
            }
        }
    }
}
