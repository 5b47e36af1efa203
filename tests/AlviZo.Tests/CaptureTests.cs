/*
 * Runs the library's traffic through packet capture instead of the adapter's socket. The
 * constructor makes PcapService.Instance the master's PcapMaster and stops the adapter, and each
 * test then starts a plant and discovers or sends through it. Dispose clears the PcapMaster and
 * restarts the adapter, so the tests of other classes find it back on its socket. The checks rest
 * on the plant's log lines, "<serial> <operation> [details]", to see which module got a request.
 */
using System;
using System.Linq;
using AlviZo.Nodes;
using MelneTra;
using Xunit;

namespace AlviZo.Tests
{
    /// <summary>
    /// The adapter's traffic through capture, with PcapService as the master's PcapMaster as a host
    /// application sets it; the adapter goes back to its socket afterwards.
    /// </summary>
    public class CaptureTests : IDisposable
    {
        public CaptureTests()
        {
            // The PcapMaster is set before Stop so that the adapter's next start can see it; the
            // first test checks that start through IsPCAP.
            ISMaster.Current.PcapMaster = PcapService.Instance;
            Plant.Adapter.Stop();
        }

        public void Dispose()
        {
            ISMaster.Current.PcapMaster = null;
            // The same order is used in reverse: PcapMaster is cleared first, then Stop and Start
            // bring the adapter up again without capture.
            Plant.Adapter.Stop();
            Plant.Adapter.Start();
        }

        [Fact]
        public void Discover_RunsOverCapture()
        {
            // Capture needs the pcap library, so a missing one fails here rather than as a timeout
            // further on.
            Assert.True(PcapService.Instance.IsPcapDLLFound);
            using var plant = Plant.Start(
                new ModuleSpec { Serial = 290001, Ip = Plant.Ip(131), Subtype = 0x01, Fw = new[] { 5, 8 } },
                new ModuleSpec { Serial = 290002, Ip = Plant.Ip(132), Subtype = 0x96, Fw = new[] { 107, 2 } });

            var node = Plant.Discovered(290002);
            Assert.True(Plant.Adapter.IsPCAP);
            Assert.True(Plant.Adapter.IsRunning);
            Assert.Equal(Plant.Ip(132), node.StrIPAddr);
            // The discovered MAC must equal the one ISNode.GetMACAddrOf derives from the serial.
            Assert.Equal(ISNode.GetMACAddrOf(290002), node.MACAddr);
            // Discovering 290002 also lists the other module of the plant.
            Assert.Contains(Plant.Adapter.Nodes, n => n.NodeSerialNumber == 290001);
            // A request after discovery still gets OK over capture.
            Assert.Equal(OPER_STATE.OK, node.ReadLockBits().Result);
        }

        [Fact]
        public void TwoModulesOnOneIP_AreToldApartByMAC()
        {
            // Both modules share one IP. The plant picks its target by destination MAC before IP,
            // so only the module whose MAC the library used can answer.
            using var plant = Plant.Start(
                new ModuleSpec { Serial = 290101, Ip = Plant.Ip(141), Subtype = 0x01, Fw = new[] { 5, 8 } },
                new ModuleSpec { Serial = 290102, Ip = Plant.Ip(141), Subtype = 0x01, Fw = new[] { 5, 8 } });
            var first = Plant.Discovered(290101);
            Assert.True(first.HasDuplicatedIPOnPCEndpoint);

            Assert.Equal(OPER_STATE.OK, first.SetFirstLast(1).Result);
            Assert.Equal(OPER_STATE.OK, first.ReadLockBits().Result);
            // Only 290101 logs the request. Without capture the same setup gives
            // DUPLICATED_IP_ADDR and nothing is sent.
            Assert.True(plant.WaitFor(line => line == "290101 PACKET_SET_FIRST_LAST 1"));
            Assert.DoesNotContain(plant.Lines, line => line.StartsWith("290102 PACKET_SET_FIRST_LAST"));
        }

        [Fact]
        public void FactoryDefault_OfOldFirmware_GoesRaw_BesideTheUdpUser()
        {
            // The old-firmware module starts with FirstLast 1 so the factory default can be seen
            // to reset it to 0.
            var old = new ModuleSpec { Serial = 290201, Ip = Plant.Ip(151), Subtype = 0x90, Fw = new[] { 105, 1 }, OldFirmware = true, FirstLast = 1 };
            var current = new ModuleSpec { Serial = 290202, Ip = Plant.Ip(152), Subtype = 0x01, Fw = new[] { 5, 8 } };
            // The nodes are kept outside the first plant's scope so they can be used against the
            // second plant.
            NodeLocalPair nodes;
            using (var plant = Plant.Start(old, current))
            {
                nodes = new NodeLocalPair(Plant.Discovered(290201), Plant.Node(290202));
                Assert.Equal(OPER_STATE.OK, nodes.Old.FactoryDefault().Result);
                Assert.True(plant.WaitFor(line => line == "290201 RAW PACKET_FACTORY_DEFAULT"));
                Assert.Equal(OPER_STATE.OK, nodes.Old.DiscoverByUnicast().Result);
                Assert.Equal(0, nodes.Old.FirstLastFlag);
            }

            using (var plant = Plant.Start(current))
            {
                // The old module is absent from the second plant, so its raw request gets no
                // answer.
                Assert.Equal(OPER_STATE.NOT_RECEIVED, nodes.Old.FactoryDefault().Result);
                // The raw user closed; the UDP user of the same capture session goes on.
                Assert.True(Plant.Adapter.IsRunning);
                // The UDP path of the same capture session still reaches the current module.
                Assert.Equal(OPER_STATE.OK, nodes.Current.DiscoverByUnicast().Result);
            }

            // Two raw users: the one that stays keeps the raw communicator open.
            var raw = PcapService.Instance.GetRAWPCAPCommunicator(Plant.Adapter);
            // Each Open hands out its own handle, and IsOpen stays true until every handle is
            // closed.
            Assert.Equal(NetworkManagementErrorCode.NONE, raw.Open(out var first));
            Assert.Equal(NetworkManagementErrorCode.NONE, raw.Open(out var second));
            raw.Close(first);
            Assert.True(raw.IsOpen);
            raw.Close(second);
            Assert.False(raw.IsOpen);
        }

        private record NodeLocalPair(AlviZo.Online.NodeLocal Old, AlviZo.Online.NodeLocal Current);
    }
}
