/*
 * Runs the library's node jobs against one shared plant process and checks each job in two ways:
 * by the OPER_STATE or value the call returns, and by the line the plant logs for the packet it
 * received. PlantFixture starts six modules and runs discovery once. xUnit hands that same fixture
 * to every test of ModuleJobTests, so an address, lock bit or flag that one test changes stays
 * changed for the others. Tests find nodes by serial through Plant.Node and wait for log lines
 * through Logged. The two tests that change adapter state directly undo it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AlviZo.Nodes;
using AlviZo.Online;
using Xunit;

namespace AlviZo.Tests
{
    /// <summary>One plant of six modules, discovered once, for the module jobs.</summary>
    public sealed class PlantFixture : IDisposable
    {
        /// <summary>
        /// Each serial names one scenario module. AI serves the buddies, functions, process data
        /// and tag tests, and OLD_AI the old-firmware paths. ERSC, MOVER and LOCKER serve the IP,
        /// lock and reset jobs, and FRESH the factory default.
        /// </summary>
        public const uint AI = 270001, OLD_AI = 270002, ERSC = 270003, MOVER = 270004, LOCKER = 270005, FRESH = 270006;
        public readonly Plant Plant;

        public PlantFixture()
        {
            // AI's right neighbour 999999 is not a plant module, which lets the buddies test tell
            // a serial that is only listed from a node that is linked. Each function's Values run
            // in the order Type, BitLen, RegNumber, BitOffset, MinVal, MaxVal, CustomerID, as
            // ReadCustomFunctions_ParsesEveryRecord reads them back.
            Plant = Plant.Start(
                new ModuleSpec
                {
                    Serial = AI, Ip = Plant.Ip(41), Subtype = 0x90, Fw = new[] { 107, 2 }, ProfinetName = "conveyor-7",
                    ProcessData = new[] { 1, 2, 3, 4, 5, 6 }, Left = new[] { OLD_AI }, Right = new[] { ERSC, 999999u },
                    Functions = new object[]
                    {
                        new { Name = "Speed", Values = new ushort[] { 1, 16, 40, 0, 0, 3000, 7 } },
                        new { Name = "Accel", Values = new ushort[] { 2, 8, 41, 8, 1, 255, 7 } },
                    },
                },
                new ModuleSpec { Serial = OLD_AI, Ip = Plant.Ip(42), Subtype = 0x90, Fw = new[] { 105, 1 }, OldFirmware = true, LockBits = 0x10 },
                new ModuleSpec
                {
                    Serial = ERSC, Ip = Plant.Ip(43), Subtype = 0x01, Fw = new[] { 5, 8 },
                    Functions = new object[] { new { Name = "Lift", Values = new ushort[] { 3, 1, 42, 0, 0, 1, 7 } } },
                },
                new ModuleSpec { Serial = MOVER, Ip = Plant.Ip(44), Subtype = 0x01, Fw = new[] { 5, 8 } },
                new ModuleSpec { Serial = LOCKER, Ip = Plant.Ip(45), Subtype = 0x01, Fw = new[] { 5, 8 } },
                new ModuleSpec { Serial = FRESH, Ip = Plant.Ip(46), Subtype = 0x01, Fw = new[] { 5, 8 }, FirstLast = 1, LockBits = 0x20 });
            // Discovery fills Adapter.Nodes, which Plant.Node searches. It runs after Plant.Start
            // has already seen the plant's "ready" line, so the modules can answer.
            ISMaster.Current.Discover();
        }

        /// <summary>
        /// Kills the plant once, after the last test of the class.
        /// </summary>
        public void Dispose() => Plant.Dispose();
    }

    /// <summary>The jobs on discovered modules, as a caller runs them through ISFunctions.</summary>
    public class ModuleJobTests : IClassFixture<PlantFixture>
    {
        private readonly PlantFixture _f;
        private Plant Plant => _f.Plant;

        public ModuleJobTests(PlantFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Matches lines that begin with the serial, a space and the text. The plant's log keeps
        /// every line since start, so a line logged earlier by another test also counts. A missing
        /// line costs the full default wait of 3000 ms before false.
        /// </summary>
        private bool Logged(uint serial, string text) => Plant.WaitFor(line => line.StartsWith($"{serial} {text}"));

        [Fact]
        public void DiscoverByUnicast_RefreshesTheNodeAndTheNodes()
        {
            var node = Plant.Node(PlantFixture.ERSC);
            // The single-node call returns one result and marks the node as found by unicast; the
            // plant logs the ping as a unicast PACKET_PING_ALL_REQUEST.
            Assert.Equal(OPER_STATE.OK, node.DiscoverByUnicast().Result);
            Assert.True(node.IsDiscoveredByUnicast);
            Assert.True(Logged(PlantFixture.ERSC, "PACKET_PING_ALL_REQUEST unicast"));

            // The collection form yields one result per node given, here two.
            var results = new ISNode[] { node, Plant.Node(PlantFixture.AI) }.DiscoverByUnicast().ToList();
            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.Equal(OPER_STATE.OK, r.Result));
        }

        [Fact]
        public void SetIP_ThenReorderIPs_GivesSequentialAddresses()
        {
            var mover = Plant.Node(PlantFixture.MOVER);
            var result = mover.SetIP(Plant.Ip(144));
            Assert.Equal(OPER_STATE.OK, result.Result);
            Assert.Equal(Plant.Ip(144), mover.StrIPAddr);
            Assert.Equal("255.255.255.0", mover.SubnetMask);
            Assert.True(Logged(PlantFixture.MOVER, $"PACKET_SET_IP_SERIAL {Plant.Ip(144)} 255.255.255.0"));

            // ReorderIPs hands out addresses in the order of the array, so MOVER, being first,
            // gets host 20 and LOCKER host 21. The unicast discovery afterwards shows that MOVER
            // answers at its new address.
            var results = new ISNode[] { mover, Plant.Node(PlantFixture.LOCKER) }.ReorderIPs().ToList();
            Assert.All(results, r => Assert.Equal(OPER_STATE.OK, r.Result));
            Assert.Equal(Plant.Ip(20), mover.StrIPAddr);
            Assert.Equal(Plant.Ip(21), Plant.Node(PlantFixture.LOCKER).StrIPAddr);
            Assert.Equal(OPER_STATE.OK, mover.DiscoverByUnicast().Result);
        }

        [Fact]
        public void LockNetwork_LocksNodesAndUnlocksTheWholeWire()
        {
            var locker = Plant.Node(PlantFixture.LOCKER);
            // Locking sets bit 0x80 of the node's PacketFlags, and unlocking below clears it
            // again.
            var locked = new ISNode[] { locker }.LockNetwork(true).Single();
            Assert.Equal(OPER_STATE.OK, locked.Result);
            Assert.Equal(0x80, locker.PacketFlags & 0x80);

            // With a null node list the adapter unlocks all its nodes and gives one result per
            // entry of Adapter.Nodes. AI, never locked here, still logs "LOCK off".
            var unlocked = Plant.Adapter.LockNetwork(null, false).ToList();
            Assert.Equal(Plant.Adapter.Nodes.Count, unlocked.Count);
            Assert.All(unlocked, r => Assert.Equal(OPER_STATE.OK, r.Result));
            Assert.Equal(0, locker.PacketFlags & 0x80);
            Assert.True(Logged(PlantFixture.AI, "LOCK off"));
        }

        [Fact]
        public void LockBits_ReadAndSet_ForANodeAndForNodes()
        {
            var ersc = Plant.Node(PlantFixture.ERSC);
            // Each setter returns a result and updates the matching property on the node.
            // ReadLockBits then reads the bits back, and the plant logs the value it holds after
            // the two setters.
            Assert.Equal(OPER_STATE.OK, ersc.SetLockPLCMode(true).Result);
            Assert.True(ersc.LockPLCMode);
            Assert.Equal(OPER_STATE.OK, ersc.SetDHCP(true).Result);
            Assert.True(ersc.DHCPDisabled);
            Assert.Equal(OPER_STATE.OK, ersc.ReadLockBits().Result);
            Assert.True(ersc.AreLockBitsRead);
            Assert.True(Logged(PlantFixture.ERSC, "PACKET_READ_LOCK_BITS 0x30"));

            // The old firmware answers only the old read, which the second try sends.
            var oldAI = Plant.Node(PlantFixture.OLD_AI);
            var results = new ISNode[] { ersc, oldAI }.ReadLockBits().ToList();
            Assert.All(results, r => Assert.Equal(OPER_STATE.OK, r.Result));
            Assert.True(oldAI.LockPLCMode);

            // The collection forms take a function from node to the value to write, here false for
            // every node, which clears what the setters above turned on.
            var cleared = new ISNode[] { ersc }.SetDHCP(n => false).Single();
            Assert.Equal(OPER_STATE.OK, cleared.Result);
            Assert.False(ersc.DHCPDisabled);
            Assert.All(new ISNode[] { ersc }.SetLockPLCMode(n => false), r => Assert.Equal(OPER_STATE.OK, r.Result));
            Assert.False(ersc.LockPLCMode);
        }

        [Fact]
        public void SetFirstLast_IsKeptByALaterSetIP()
        {
            var ersc = Plant.Node(PlantFixture.ERSC);
            // The flag is stored on the node once the module has answered.
            Assert.Equal(OPER_STATE.OK, ersc.SetFirstLast(1).Result);
            Assert.Equal(1, ersc.FirstLastFlag);
            Assert.True(Logged(PlantFixture.ERSC, "PACKET_SET_FIRST_LAST 1"));

            // Setting the same address again sends the first/last value along in the IP packet
            // (the logged line ends with "first/last 1"), so SetIP keeps the flag set above.
            Assert.Equal(OPER_STATE.OK, ersc.SetIP(ersc.StrIPAddr).Result);
            Assert.True(Logged(PlantFixture.ERSC, $"PACKET_SET_IP_SERIAL {ersc.StrIPAddr} 255.255.255.0 0.0.0.0 first/last 1"));
            Assert.Equal(1, ersc.FirstLastFlag);
        }

        [Fact]
        public void ReadProcessData_ReturnsTheModulesData()
        {
            // The reply comes back raw. Byte 0 is the response operation, and the module's data
            // starts at offset 8, after the operation, flags, length and four session bytes.
            // Skip(8) therefore leaves exactly the six ProcessData values of the spec.
            byte[] data = Plant.Node(PlantFixture.AI).ReadProcessData(0, 0);
            Assert.Equal((byte)UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA_RESP, data[0]);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, data.Skip(8).ToArray());
        }

        [Fact]
        public void ReadProfinetName_ReadsTheName()
        {
            var ai = Plant.Node(PlantFixture.AI);
            // Returns true on an answer and stores the name on the node.
            Assert.True(ai.ReadProfinetName());
            Assert.Equal("conveyor-7", ai.ProfinetName);
        }

        [Fact]
        public void ReadCustomFunctions_ParsesEveryRecord()
        {
            // Record names come back padded with NUL characters, hence TrimEnd('\0') before
            // comparing.
            var functions = Plant.Node(PlantFixture.AI).ReadCustomFunctions().ToList();
            Assert.Equal(2, functions.Count);
            Assert.Equal("Speed", functions[0].Name.TrimEnd('\0'));
            Assert.Equal(new ushort[] { 1, 16, 40, 0, 0, 3000, 7 },
                new[] { functions[0].Type, functions[0].BitLen, functions[0].RegNumber, functions[0].BitOffset, functions[0].MinVal, functions[0].MaxVal, functions[0].CustomerID });
            Assert.Equal("Accel", functions[1].Name.TrimEnd('\0'));
            // MaxVal 255 is the sixth value of the Accel record in the spec.
            Assert.Equal(255, functions[1].MaxVal);
            Assert.Equal("Lift", Plant.Node(PlantFixture.ERSC).ReadCustomFunctions().Single().Name.TrimEnd('\0'));
        }

        [Fact]
        public void ALateAnswerOfTheModuleReadBefore_IsNotTakenByTheWaitingRequest()
        {
            var ai = Plant.Node(PlantFixture.AI);
            var ersc = Plant.Node(PlantFixture.ERSC);
            // Both requests are built for the same operation, and each carries its own session in
            // Data[4..8], the bytes an answer echoes.
            var done = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_GET_FUNCTIONS_REQT, ai);
            // The next request of the same operation, sent from a local port as capture sends it.
            var waiting = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_GET_FUNCTIONS_REQT, ersc);
            waiting.IsSent = true;
            waiting.SrcPort = 30100;
            // An answer with no functions: operation, flags, length, the session of its request.
            byte[] AnswerTo(UdpRequest request) => new byte[] { (byte)UDP_OPERATION.PACKET_GET_FUNCTIONS_RESP, 0, 0, 0 }.Concat(request.Data[4..8]).ToArray();
            // Requests in UdpRequests are the ones an incoming answer is matched against. The
            // finally block takes this one out again so that no later receive can match it.
            Plant.Adapter.UdpRequests.Add(waiting);
            try
            {
                // This answer comes from AI and carries the other request's session, on the
                // waiting request's port. It must not complete the waiting request even though the
                // operation and port agree.
                Plant.Adapter.ProcessRcvUDPBuffer(AnswerTo(done), ai.IPAddr, ISMessages.IS_MSG_PORT, waiting.SrcPort);
                Assert.False(waiting.IsReceived);
                // ERSC's answer, which echoes the waiting request's session, does complete it.
                Plant.Adapter.ProcessRcvUDPBuffer(AnswerTo(waiting), ersc.IPAddr, ISMessages.IS_MSG_PORT, waiting.SrcPort);
                Assert.True(waiting.IsReceived);
            }
            finally
            {
                Plant.Adapter.UdpRequests.Remove(waiting);
            }
        }

        [Fact]
        public void StartTraceTask_ReturnsTheModulesCode()
        {
            var ai = Plant.Node(PlantFixture.AI);
            // The return value is the module's own code: 0 for the first start, 1 for the same
            // buffer again, and -2 for a 48-byte buffer.
            int first = ai.StartTraceTask(new byte[] { 1, 0, 2, 0 });
            Assert.Equal(0, first);
            Assert.Equal(1, ai.StartTraceTask(new byte[] { 1, 0, 2, 0 }));
            Assert.Equal(-2, ai.StartTraceTask(new byte[48]));
        }

        [Fact]
        public void GetMACAddrOfEPWhereNodeIsCommunicating_IsTheAdaptersMAC()
        {
            // The node reports the MAC of the adapter it is reached through, here the only
            // adapter.
            byte[] mac = Plant.Node(PlantFixture.AI).GetMACAddrOfEPWhereNodeIsCommunicating();
            Assert.Equal(Plant.Adapter.MACAddr.GetAddressBytes(), mac);
        }

        [Fact]
        public void ConfigurationTags_WrittenThenReadBack()
        {
            var ai = Plant.Node(PlantFixture.AI);
            // The arguments are operation, tag address, bit, length and value. A WRITE_TAG of
            // 0x1234 at address 10 is stored little-endian, as 0x34 then 0x12.
            Assert.True(ai.WriteConfigurationTag(UDP_OPERATION.PACKET_CFG_WRITE_TAG, 10, 0, 2, 0x1234));
            // Setting bit 11 at address 20, then setting and clearing bit 3, leaves the word
            // 0x0800 at address 20, which reads back as the bytes 0x00, 0x08.
            Assert.True(ai.WriteConfigurationTag(UDP_OPERATION.PACKET_CFG_SET_BIT, 20, 11, 0, 0));
            Assert.True(ai.WriteConfigurationTag(UDP_OPERATION.PACKET_CFG_SET_BIT, 20, 3, 0, 0));
            Assert.True(ai.WriteConfigurationTag(UDP_OPERATION.PACKET_CFG_CLEAR_BIT, 20, 3, 0, 0));
            // The module refuses address 300, so the call returns false.
            Assert.False(ai.WriteConfigurationTag(UDP_OPERATION.PACKET_CFG_WRITE_TAG, 300, 0, 2, 1));

            var map = new byte[32];
            // Data lands in map at the tags' own addresses (tag 10 at map[10]), and the range ends
            // at 8 + 16 = 24. A 16-byte buffer, which ends before that, gives false, as does null.
            Assert.True(ai.ReadConfigurationTagsData(8, 16, map));
            Assert.Equal(new byte[] { 0x34, 0x12 }, map[10..12]);
            Assert.Equal(new byte[] { 0, 0x08 }, map[20..22]);
            Assert.False(ai.ReadConfigurationTagsData(8, 16, new byte[16]));
            Assert.False(ai.ReadConfigurationTagsData(8, 16, null));
        }

        [Fact]
        public void ResetAndUpgradeMessages_ReachTheModules()
        {
            // A node's own SendResetMessage returns one result for that node.
            Assert.Equal(OPER_STATE.OK, Plant.Node(PlantFixture.ERSC).SendResetMessage().Single().Result);
            Assert.True(Logged(PlantFixture.ERSC, "RESET"));

            var mover = Plant.Node(PlantFixture.MOVER);
            // The adapter form takes module IDs; ModuleID.From builds one that TheSameAs matches
            // to the node.
            Assert.Equal(OPER_STATE.OK, Plant.Adapter.SendResetMessage(new IModuleID[] { mover }).Single().Result);
            Assert.True(Logged(PlantFixture.MOVER, "RESET"));
            Assert.True(ModuleID.From(mover).TheSameAs(mover));

            // A null node list yields no results, yet FRESH still logs RESET, so null sends the
            // reset to the modules without collecting per-node answers.
            Assert.Empty(Plant.Adapter.SendResetMessage((IEnumerable<ISNode>)null));
            Assert.True(Logged(PlantFixture.FRESH, "RESET"));

            // Upgrade uses the same collection form and is logged as "UPGRADE" at AI.
            var upgrade = new ISNode[] { Plant.Node(PlantFixture.AI) }.SendUpgradeMessage().Single();
            Assert.Equal(OPER_STATE.OK, upgrade.Result);
            Assert.True(Logged(PlantFixture.AI, "UPGRADE"));
        }

        [Fact]
        public void FactoryDefault_OverUdp_AndOldFirmwareNeedsAnUpgradeWithoutCapture()
        {
            var fresh = Plant.Node(PlantFixture.FRESH);
            // FRESH starts with first/last 1. After the factory default and a new unicast
            // discovery, the flag reads 0 while the address stays at host 46.
            Assert.Equal(OPER_STATE.OK, fresh.FactoryDefault().Result);
            Assert.True(Logged(PlantFixture.FRESH, "PACKET_UDP_FACTORY_DEFAULT"));
            Assert.Equal(OPER_STATE.OK, fresh.DiscoverByUnicast().Result);
            Assert.Equal(0, fresh.FirstLastFlag);
            Assert.Equal(Plant.Ip(46), fresh.StrIPAddr);

            var oldAI = Plant.Node(PlantFixture.OLD_AI);
            // OLD_AI's firmware 105.1 lacks the factory-default function (see
            // NodeLocal_ParsesTheDiscoveryAnswer), so the job answers FW_UPGR_NEEDED.
            Assert.Equal(OPER_STATE.FW_UPGR_NEEDED, oldAI.FactoryDefault().Result);

            // The collection form keeps one result per node, so each outcome can be looked up by
            // serial.
            var results = new[] { fresh, oldAI }.FactoryDefault().ToDictionary(r => r.Node.NodeSerialNumber, r => r.Result);
            Assert.Equal(OPER_STATE.OK, results[PlantFixture.FRESH]);
            Assert.Equal(OPER_STATE.FW_UPGR_NEEDED, results[PlantFixture.OLD_AI]);
        }

        [Fact]
        public void ReplaceAndAutoConfig_AreAnswered()
        {
            var ai = Plant.Node(PlantFixture.AI);
            Assert.Equal(OPER_STATE.OK, ai.Replace().Result);
            Assert.True(Logged(PlantFixture.AI, "PACKET_UDP_REPLACE"));

            // The two bools appear in the log as fromLeft 1 and toLeft 0, next to ERSC's serial as
            // the target.
            Assert.Equal(OPER_STATE.OK, ai.AutoConfigFromNodeTo(Plant.Node(PlantFixture.ERSC), true, false).Result);
            Assert.True(Logged(PlantFixture.AI, $"PACKET_UDP_AUTO_CONFIG to {PlantFixture.ERSC} fromLeft 1 toLeft 0"));
        }

        [Fact]
        public void GetLeftAndRightBuddies_ListsThePortsAndLinksTheKnownNodes()
        {
            var ai = Plant.Node(PlantFixture.AI);
            var left = new List<uint>();
            var right = new List<uint>();
            // The lists get the serials the module reports on each side, including 999999, which
            // has no node. Only known serials are linked as LBuddy, RBuddy and in ListBuddies.
            Assert.Equal(OPER_STATE.OK, ai.GetLeftAndRightBuddies(left, right).Result);
            Assert.Equal(new[] { PlantFixture.OLD_AI }, left);
            Assert.Equal(new[] { PlantFixture.ERSC, 999999u }, right);
            Assert.Same(Plant.Node(PlantFixture.OLD_AI), ai.LBuddy);
            Assert.Same(Plant.Node(PlantFixture.ERSC), ai.RBuddy);
            Assert.Equal(new[] { PlantFixture.OLD_AI, PlantFixture.ERSC }, ai.ListBuddies.Select(n => n.NodeSerialNumber));
        }

        [Fact]
        public void UdpDebug_DatagramsOnPort55550ReachProcessUDPDebug()
        {
            var adapter = Plant.Adapter;
            // An address that the adapter does not hold gives no communicator.
            Assert.Null(ISMaster.Current.GetUDPDebugCommunicator(adapter, new IPv4Addressation(Plant.Ip(250))));

            var debug = ISMaster.Current.GetUDPDebugCommunicator(adapter, adapter.MainIPAddr);
            byte[] received = null;
            int srcPort = 0;
            // The callback only records the buffer and the source port; the loop below polls for
            // them.
            adapter.ProcessUDPDebug = (buffer, ip, src, dst, mac) => { received = buffer; srcPort = src; };
            try
            {
                Assert.Equal(NetworkManagementErrorCode.NONE, debug.Open());
                // The sender binds the debug port itself on loopback, so the datagram arrives with
                // UDP_DEBUG_PORT as its source port.
                using var module = new UdpClient(new IPEndPoint(IPAddress.Loopback, ISMessages.UDP_DEBUG_PORT));
                module.Send(new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 }, 8, new IPEndPoint(adapter.MainIPAddr.IPAddr, ISMessages.UDP_DEBUG_PORT));
                // Polls at most 200 times for 10 ms each, two seconds in all, and stops as soon as
                // the callback has run.
                for (int i = 0; i < 200 && received == null; i++) Thread.Sleep(10);
            }
            finally
            {
                // Clearing the callback and closing the communicator frees the debug port and
                // stops later datagrams from reaching this test's variables.
                adapter.ProcessUDPDebug = null;
                debug.Close();
            }
            // These asserts come after the finally block, so the cleanup runs even when nothing
            // arrived.
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 }, received);
            Assert.Equal(ISMessages.UDP_DEBUG_PORT, srcPort);
        }
    }
}
