using System.Linq;
using AlviZo.Nodes;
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
            Assert.Equal(Plant.Setting("LIB_IFACE"), adapter.Name);
            Assert.True(adapter.IsRunning);
            Assert.False(adapter.IsPCAP);
            Assert.Equal(Plant.Setting("LIB_ADDR").Split('/')[0], adapter.StrIPAddress);
            Assert.Contains(adapter.IPAddresses, addr => addr.StrIP == adapter.StrIPAddress);
            Assert.Empty(ISMaster.Current.UnlinkedDevices);
        }

        [Fact]
        public void Discover_FindsTheModulesAndDropsOnesThatAreGone()
        {
            var a = new ModuleSpec { Serial = 260001, Ip = Plant.Ip(31), Subtype = 0x96, Fw = new byte[] { 106, 12 }, FirstLast = 1 };
            var b = new ModuleSpec { Serial = 260002, Ip = Plant.Ip(32), Subtype = 0x01, Fw = new byte[] { 5, 8 } };
            int discoverID = ISMaster.Current.DiscoverID;
            using (var plant = Plant.Start(a, b))
            {
                ISMaster.Current.Discover();
                var nodes = Plant.Adapter.Nodes.Where(n => n.NodeSerialNumber >= 260001 && n.NodeSerialNumber <= 260002).OrderBy(n => n.NodeSerialNumber).ToList();
                Assert.Equal(2, nodes.Count);
                Assert.Equal(a.Ip, nodes[0].StrIPAddr);
                Assert.Equal("255.255.255.0", nodes[0].SubnetMask);
                Assert.Equal(DEVICE_MAINTYPE.AI, nodes[0].NodeEnumType);
                Assert.Equal("106.12", nodes[0].FWVersion.ToStringFull());
                Assert.Equal(1, nodes[0].FirstLastFlag);
                Assert.Equal(ISNode.GetMACAddrOf(260002), nodes[1].MACAddr);
                Assert.Equal(DEVICE_MAINTYPE.ERSC, nodes[1].NodeEnumType);
                Assert.Equal(nodes[0].DiscoverID, nodes[1].DiscoverID);
                Assert.True(ISMaster.Current.DiscoverID > discoverID);
            }

            using (var plant = Plant.Start(b))
            {
                ISMaster.Current.Discover();
                Assert.DoesNotContain(Plant.Adapter.Nodes, n => n.NodeSerialNumber == 260001);
                Assert.Contains(Plant.Adapter.Nodes, n => n.NodeSerialNumber == 260002);
            }
        }
    }
}
