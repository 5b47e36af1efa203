/*
 * Checks the helpers the module jobs rest on, mostly without the plant. They cover address
 * conversions and subnet checks, private and allowed addresses, and the port and ping helpers on
 * loopback. They also cover module type lookups, firmware comparisons, discovery parsing and
 * result texts. PingResponse builds a module's discovery answer so that NodeLocal can be tested
 * without a network.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AlviZo.Nodes;
using AlviZo.Online;
using Xunit;

namespace AlviZo.Tests
{
    /// <summary>
    /// The rules that the module jobs rest on: addresses, networking helpers, module lookups,
    /// firmware comparisons and result texts.
    /// </summary>
    public class RuleTests
    {
        /// <summary>A PACKET_PING_RESPONSE as a module sends it.</summary>
        internal static byte[] PingResponse(uint serial, string ip, string mask, byte subtype, byte major, byte minor, byte flags = 0)
        {
            // The answer is 28 bytes: an 8-byte header with the operation at byte 0, the flags at
            // byte 2 and the length 20 at byte 3, followed by 20 bytes of body.
            var buffer = new byte[28];
            buffer[0] = (byte)UDP_OPERATION.PACKET_PING_RESPONSE;
            buffer[2] = flags;
            buffer[3] = 20;
            // The serial goes big-endian into bytes 8 to 11; 250001, which is 0x0003D091, becomes
            // 00 03 D0 91.
            buffer[8] = (byte)(serial >> 24); buffer[9] = (byte)(serial >> 16); buffer[10] = (byte)(serial >> 8); buffer[11] = (byte)serial;
            // The address block from AsArrayForSetPackage starts at offset 12.
            new IPv4Addressation(ip, mask, "").AsArrayForSetPackage().CopyTo(buffer, 12);
            // The subtype sits at byte 25, and the firmware major and minor at bytes 26 and 27.
            buffer[25] = subtype;
            buffer[26] = major;
            buffer[27] = minor;
            return buffer;
        }

        [Fact]
        public void IPv4Addressation_KeepsBothByteOrdersAndStrings()
        {
            var addr = new IPv4Addressation("10.1.2.3", "255.255.255.0", "10.1.2.254");
            Assert.Equal(0x0A010203u, addr.IPAddrDword);
            Assert.Equal(0x0302010Au, addr.IPAddrDwordLEndian);
            Assert.Equal(new byte[] { 10, 1, 2, 3 }, addr.ArrIP);
            Assert.Equal("10.1.2", addr.StrSubnet);
            Assert.Equal(IPAddress.Parse("10.1.2.3"), addr.IPAddr);
            // The IP, mask and gateway, four bytes each.
            Assert.Equal(new byte[] { 10, 1, 2, 3, 255, 255, 255, 0, 10, 1, 2, 254 }, addr.AsArrayForSetPackage());
            Assert.Equal("\"10.1.2.3\",\"255.255.255.0\",\"10.1.2.254\"", addr.ToString());

            // Both byte orders convert back to the same strings.
            var fromLE = IPv4Addressation.FromLittleEndian(addr.IPAddrDwordLEndian, addr.MaskDwordLEndian);
            var fromBE = IPv4Addressation.FromBigEndian(addr.IPAddrDword, addr.MaskDword);
            Assert.Equal(addr.StrIP, fromLE.StrIP);
            Assert.Equal(addr.StrMask, fromBE.StrMask);
            // Text that is not an address gives 0.
            Assert.Equal(0u, new IPv4Addressation("not an ip").IPAddrDword);
        }

        [Fact]
        public void IPv4Addressation_IsConnectableTo_NeedsEachAddressInTheOthersSubnet()
        {
            var pc = new IPv4Addressation("192.168.1.10", "255.255.255.0");
            // The PC must lie in the module's subnet and the module in the PC's, so .1.77 passes
            // and .2.77 fails.
            Assert.True(pc.IsConnectableTo(new IPv4Addressation("192.168.1.77", "255.255.255.0")));
            Assert.False(pc.IsConnectableTo(new IPv4Addressation("192.168.2.77", "255.255.255.0")));
            // The module's wider mask holds the PC, but the PC's mask does not hold the module.
            Assert.False(pc.IsConnectableTo(new IPv4Addressation("192.168.2.77", "255.255.0.0")));
            // A module without a mask is judged by the PC's mask alone.
            Assert.True(pc.IsConnectableTo(new IPv4Addressation("192.168.1.5")));
        }

        [Fact]
        public void Networking_ClassifiesAddresses()
        {
            // Private covers 10.x, 172.16 to 172.31 and 192.168; the neighbours 172.32 and 192.169
            // fall outside.
            Assert.True(Networking.IsPrivateIP("10.200.1.1"));
            Assert.True(Networking.IsPrivateIP("172.16.0.1"));
            Assert.True(Networking.IsPrivateIP("172.31.255.1"));
            Assert.False(Networking.IsPrivateIP("172.32.0.1"));
            Assert.True(Networking.IsPrivateIP("192.168.0.1"));
            Assert.False(Networking.IsPrivateIP("192.169.0.1"));
            Assert.False(Networking.IsPrivateIP(" "));

            // An address starting with 0 is not allowed.
            Assert.False(Networking.IsAllowedIP("0.1.2.3"));
            Assert.True(Networking.IsAllowedIP("1.2.3.4"));

            Assert.True(Networking.IsIpV4("1.2.3.4"));
            Assert.False(Networking.IsIpV4("::1"));
            Assert.False(Networking.IsIpV4("abc"));
        }

        [Fact]
        public void Networking_GetAvailablePort_SkipsPortsOfActiveConnections()
        {
            // A listener with an accepted client makes 30150 the port of an active connection.
            var listener = new TcpListener(IPAddress.Loopback, 30150);
            listener.Start();
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, 30150);
            using var server = listener.AcceptTcpClient();
            try
            {
                // The search skips 30150 and returns the next port, 30151.
                Assert.Equal(30151, Networking.GetAvailablePort(30150));
                Assert.Equal(0, Networking.GetAvailablePort(30150, 30151));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Networking_Ping_RefusesTheZeroAddressAndReachesLoopback()
        {
            // The zero address and a name that cannot resolve both come back as BadDestination.
            Assert.Equal(IPStatus.BadDestination, Networking.Ping("0.0.0.0"));
            Assert.Equal(IPStatus.BadDestination, Networking.Ping("no-such-module.invalid"));
            Assert.Equal(IPStatus.Success, Networking.Ping("127.0.0.1", 1000));
        }

        [Fact]
        public void ModuleInfo_LooksUpTypesNamesAndRegisters()
        {
            // 0x96 gives main type AI with subtype TINY, and 0xB0 gives DEFAULT. The ushort
            // overload maps 0x1296 to AI as well.
            Assert.Equal(DEVICE_MAINTYPE.AI, ModuleInfo.GetDeviceType((byte)0x96));
            Assert.Equal(DEVICE_SUBTYPE.TINY, ModuleInfo.GetDeviceSubtype((byte)0x96));
            Assert.Equal(DEVICE_MAINTYPE.DEFAULT, ModuleInfo.GetDeviceType((byte)0xB0));
            Assert.Equal(DEVICE_MAINTYPE.AI, ModuleInfo.GetDeviceType((ushort)0x1296));
            // Types 0 and 1 share a name, and an unknown type shows as "Unknown ( 0xE5 )".
            Assert.Equal(ModuleInfo.GetDeviceName(0, 0, null), ModuleInfo.GetDeviceName(1, 0, null));
            Assert.Equal("Unknown ( 0xE5 )", ModuleInfo.GetDeviceName(0xE5, 0, null));
            Assert.True(ModuleInfo.IsGatewayPowerCable(81));
            // SerialNumberFrom(2, 1) is 1 * 65536 + 2 = 65538, with the second argument in the
            // high word.
            Assert.Equal(65538u, ModuleInfo.SerialNumberFrom(2, 1));
            Assert.Equal(116, ModuleInfo.GetSrcConnReg(DEVICE_MAINTYPE.AI, TYPE_CONNECTION.UPSTREAM));
            Assert.Equal(474, ModuleInfo.GetDstConnReg(DEVICE_MAINTYPE.AI_POWERCABLE, TYPE_CONNECTION.DNSTREAM));
        }

        [Fact]
        public void FirmwareVersion_ComparesOnTheTransformedMajor()
        {
            var ai = new DevTypeFirmwareVersion(DEVICE_MAINTYPE.AI, 103, 5);
            // AI firmware 103 compares as major 3, so 103.05 equals 3.05 and is below 3.06.
            Assert.Equal(3, ai.MajorRevTransformed);
            Assert.True(ai.IsBiggerOrEqualTo(3, 5));
            Assert.True(ai.IsLessThan(3, 6));
            Assert.False(ai.IsBiggerThan(3, 5));
            Assert.Equal(0, ai.CompareTo(new DevTypeFirmwareVersion(DEVICE_MAINTYPE.AI, 3, 5)));
            Assert.Equal("103.05", ai.ToStringFull());
            Assert.Equal("3.05", ai.ToString());
            // Other main types transform too: 103 becomes 3 and 207 becomes 7.
            Assert.Equal(3, new DevTypeFirmwareVersion(DEVICE_MAINTYPE.DEMATIC, 103, 0).MajorRevTransformed);
            Assert.Equal(7, new DevTypeFirmwareVersion(DEVICE_MAINTYPE.ERSC_ASIA, 207, 1).MajorRevTransformed);

            // The bug fix counts only when both sides have one.
            var withFix = new FirmwareVersion(4, 2, 3);
            // 4.2.3 equals 4.2 when no fix is given, but it is above 4.2.1.
            Assert.Equal(0, withFix.CompareTo(4, 2));
            Assert.Equal(1, withFix.CompareTo(4, 2, 1));
            Assert.Equal("4.02.03", withFix.ToStringFull());
            // DwordRev packs the major, minor and fix one byte each, as 0x04, 0x02, 0x03.
            Assert.Equal(0x040203u, withFix.DwordRev);
        }

        [Fact]
        public void NodeLocal_ParsesTheDiscoveryAnswer()
        {
            // The flags 0x80 land in PacketFlags, and firmware 106.12 parses into FWVersion.
            var node = new NodeLocal(null, PingResponse(250001, "10.88.0.21", "255.255.255.0", 0x96, 106, 12, 0x80));
            Assert.Equal(250001u, node.NodeSerialNumber);
            Assert.Equal("10.88.0.21", node.StrIPAddr);
            Assert.Equal("255.255.255.0", node.SubnetMask);
            Assert.Equal(DEVICE_MAINTYPE.AI, node.NodeEnumType);
            Assert.Equal("106.12", node.FWVersion.ToStringFull());
            Assert.Equal(0x80, node.PacketFlags);
            // The MAC is derived from the serial through GetMACAddrOf.
            Assert.Equal(ISNode.GetMACAddrOf(250001), node.MACAddr);
            Assert.Equal("14:B1:26:00:C2:8F", node.SourceMAC);
            // Factory default is a firmware function of 106 but not of 105.1, which matches
            // OLD_AI's FW_UPGR_NEEDED.
            Assert.True(node.HasFWFunction(UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT));
            Assert.False(new NodeLocal(null, PingResponse(250002, "10.88.0.22", "255.255.255.0", 0x96, 105, 1)).HasFWFunction(UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT));
        }

        [Fact]
        public void OperResults_NameTheNodeAndTheFailure()
        {
            var node = new NodeLocal(null, PingResponse(250001, "10.88.0.21", "255.255.255.0", 0x96, 106, 12));
            // ISNodeOperResult texts quote the address and add the serial. NodeDataOperResult
            // texts give the bare address and word each state in their own way.
            Assert.Equal("\"10.88.0.21\"(SN250001) - No answer received", new ISNodeOperResult(node, OPER_STATE.NOT_RECEIVED).StrResult);
            Assert.Equal("\"10.88.0.21\"(SN250001) - Adapter not found", new ISNodeOperResult(node, OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE).StrResult);
            Assert.Equal("\"10.88.0.21\"(SN250001) - SKIP", new ISNodeOperResult(node, OPER_STATE.SKIP).StrResult);
            // IsOKOrSkip is true for SKIP and false for PCAP_NEEDED.
            Assert.True(new ISNodeOperResult(node, OPER_STATE.SKIP).IsOKOrSkip);
            Assert.False(new ISNodeOperResult(node, OPER_STATE.PCAP_NEEDED).IsOKOrSkip);

            Assert.Equal("10.88.0.21 - Communicator not found", new NodeDataOperResult(node, OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE).StrResult);
            Assert.Equal("10.88.0.21 - Duplicated IPAddress in network", new NodeDataOperResult(node, OPER_STATE.DUPLICATED_IP_ADDR).StrResult);
            // SKIP_ERR_MSG and OK build ready-made results for a node.
            Assert.True(NodeDataOperResult.SKIP_ERR_MSG(node).IsOKOrSkip);
            Assert.Equal(OPER_STATE.OK, NodeDataOperResult.OK(node).Result);
        }
    }
}
