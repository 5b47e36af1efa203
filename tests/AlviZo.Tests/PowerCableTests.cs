/*
 * Checks the PowerCableTopology jobs. Each test starts its own plant, made of one gateway and the
 * modules on its cable, and kills it at the end through using. A topology run orders the modules
 * on the gateway's cable by measured distance. It records the outcome in
 * PowerCableTopology.GWTopologyProperties and in the adapter's PowerCableModulesMap. The tests
 * follow progress, failures and cancellation through the callback and TopologyStatusReporter, and
 * rerun discovery after each start so the adapter knows the new modules.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviZo.Nodes;
using AlviZo.Topology;
using Xunit;

namespace AlviZo.Tests
{
    /// <summary>The power-cable jobs against the plant's gateways and cable distances.</summary>
    public class PowerCableTests
    {
        /// <summary>
        /// The subtype that ModuleInfo.IsGatewayPowerCable accepts.
        /// </summary>
        private const byte MICROCHIP_GATEWAY = 81;

        /// <summary>
        /// A gateway's Cable is its own serial. OnCable puts a module on the cable named by the
        /// gateway's serial, at the given distance in meters.
        /// </summary>
        private static ModuleSpec Gateway(uint serial, int host, ushort internalDelay = 80) =>
            new ModuleSpec { Serial = serial, Ip = Plant.Ip(host), Subtype = MICROCHIP_GATEWAY, Fw = new[] { 1, 3 }, Cable = serial, InternalDelay = internalDelay };

        private static ModuleSpec OnCable(uint gateway, uint serial, int host, double meters) =>
            new ModuleSpec { Serial = serial, Ip = Plant.Ip(host), Subtype = 0x61, Fw = new[] { 2, 1 }, Cable = gateway, Distance = meters };

        [Fact]
        public async Task PowerGatewayTopology_OrdersTheModulesByCableDistance()
        {
            // A gateway delay other than the 80 ns reference, and distances that its impulse steps (about 13 m) tell apart.
            using var plant = Plant.Start(Gateway(280001, 81, 90),
                OnCable(280001, 280011, 82, 62), OnCable(280001, 280012, 83, 14), OnCable(280001, 280013, 84, 45), OnCable(280001, 280014, 85, 29));
            // Discovery runs only after the plant is ready, so Plant.Node can find these serials.
            var gateway = Plant.Discovered(280001);
            var progress = new List<string>();
            var status = new TopologyStatusReporter();

            // The callback gets done, total and text. The last call of a full run reads "4/4
            // Finished!".
            var result = await PowerCableTopology.PowerGatewayTopology(gateway, (done, total, text, _) => progress.Add($"{done}/{total} {text}"), status);

            Assert.Equal(NetworkDevice.TopologyErrCode.OK, result);
            // Distances of 14, 29, 45 and 62 m give the order 280012, 280014, 280013, 280011,
            // whatever the order of the specs.
            Assert.Equal(new uint[] { 280012, 280014, 280013, 280011 }, PowerCableTopology.GWTopologyProperties[gateway].Topology.Select(n => n.NodeSerialNumber));
            // The stored delay is the gateway's own 90 ns, not the 80 ns default.
            Assert.Equal(90, PowerCableTopology.GWTopologyProperties[gateway].Delay);
            Assert.Equal("4/4 Finished!", progress.Last());
            Assert.Empty(status.Failures);
            Assert.False(status.WasCancelled);
            Assert.Equal(4, Plant.Adapter.PowerCableModulesMap[gateway].Count());
            // The run ends with the gateway's ENABLE_TX as the plant's last line.
            Assert.True(plant.WaitFor(_ => plant.Lines.Last() == "280001 ENABLE_TX"));
        }

        [Fact]
        public async Task PowerGatewayTopology_FailsOnAModuleThatNeverAnswers_AndReportsIt()
        {
            var mute = OnCable(280101, 280112, 92, 29);
            mute.Mute = true;
            using var plant = Plant.Start(Gateway(280101, 91), OnCable(280101, 280111, 93, 14), mute);
            var gateway = Plant.Discovered(280101);
            var status = new TopologyStatusReporter();

            var result = await PowerCableTopology.PowerGatewayTopology(gateway, null, status);

            // The run fails and leaves no properties for the gateway. It records the silent module
            // at two steps, "Placing modules" and "Calibrating", by its address and serial.
            Assert.Equal(NetworkDevice.TopologyErrCode.FAILED, result);
            Assert.Null(PowerCableTopology.GWTopologyProperties[gateway]);
            var failure = status.Failures.Single(f => f.Step == "Placing modules");
            Assert.Equal($"{mute.Ip} (SN280112)", failure.Module);
            Assert.Equal(280101u, failure.GatewaySerial);
            Assert.Contains(status.Failures, f => f.Step == "Calibrating" && f.Module == failure.Module);
        }

        [Fact]
        public async Task CancelTopologyExtraction_DuringARun_GivesCanceled()
        {
            using var plant = Plant.Start(Gateway(280201, 101), OnCable(280201, 280211, 102, 14), OnCable(280201, 280212, 103, 29));
            var gateway = Plant.Discovered(280201);
            var status = new TopologyStatusReporter();

            var result = await PowerCableTopology.PowerGatewayTopology(gateway,
                (done, total, text, _) => { if (done == 0) PowerCableTopology.CancelTopologyExtraction(); }, status);

            Assert.Equal(NetworkDevice.TopologyErrCode.CANCELED, result);
            Assert.True(status.WasCancelled);
            Assert.DoesNotContain(plant.Lines, line => line.Contains("NEW_MEASURMENT"));
        }

        [Fact]
        public async Task SingleOperations_CalibrateSetParamDisableTxAndMeasure()
        {
            using var plant = Plant.Start(Gateway(280301, 111, internalDelay: 1000), OnCable(280301, 280311, 112, 12.5), OnCable(280301, 280312, 113, 37));
            var gateway = Plant.Discovered(280301);
            var modules = new[] { Plant.Node(280311), Plant.Node(280312) };

            // Calibration returns the gateway's InternalDelay of 1000 and also stores it as the
            // gateway's Delay.
            var calibrated = await PowerCableTopology.CalibrateSingleOperations(new[] { gateway, modules[0] }, 500, 1000);
            Assert.All(calibrated, r => Assert.True(r.Success));
            Assert.Equal(1000u, calibrated[0].InternalDelay);
            Assert.Equal(1000, PowerCableTopology.GWTopologyProperties[gateway].Delay);

            var set = await PowerCableTopology.SetParamSingleOperations(modules, 500, 1000);
            Assert.All(set, r => Assert.True(r.Success));
            // SetParam writes to each module and is checked through the plant's line for 280312.
            Assert.True(plant.WaitFor(line => line == "280312 SET_PARAM 0x1001=0x25E0"));

            var tx = await PowerCableTopology.EnableDisableTxSingleOperations(modules, false);
            // Disabling gives the message "TX disabled." for each module and a DISABLE_TX line at
            // the plant.
            Assert.All(tx, r => Assert.Equal("TX disabled.", r.Message));
            Assert.True(plant.WaitFor(line => line == "280311 DISABLE_TX"));

            var measured = await PowerCableTopology.MeasureSingleOperations(gateway, modules, 500, 1000);
            Assert.All(measured, r => Assert.True(r.Success));
            // The measured meters land within about 1 m of the spec distances, 12.5 and 37.
            Assert.InRange(measured[0].Meters.Value, 11.5, 13.5);
            Assert.InRange(measured[1].Meters.Value, 36, 38);
        }

        [Fact]
        public void SingleOperations_OnAModule_AndTxOverThePowerCable()
        {
            using var plant = Plant.Start(Gateway(280401, 121), OnCable(280401, 280411, 122, 10));
            ISMaster.Current.Discover();
            var module = Plant.Node(280411);

            module.EnableDisablePLCA_SingleOperation(true);
            // Each single operation sends one packet to the module and is checked by the exact
            // line the plant logs.
            Assert.True(plant.WaitFor(line => line == "280411 PLCA_ENABLE_DISABLE 0x8000"));
            Assert.True(module.SetPLCA_SingleOperation(true, 3, 4, 300, 2, 5));
            Assert.True(plant.WaitFor(line => line == "280411 PLCA 1 totmr 3 gap 4 total 5 position 2 burst 44"));
            module.SetTOTMR_SingleOperation(7);
            Assert.True(plant.WaitFor(line => line == "280411 PLCA_CONFIGURE_TOTMR 7"));
            module.SetBurstMode_SingleOperation(6, 2);
            Assert.True(plant.WaitFor(line => line == "280411 PLCA_CONFIGURE_BURST gap 6 count 2"));
            module.SendTopologyInfo(2, 5);
            Assert.True(plant.WaitFor(line => line == "280411 PLCA_TOPOLOGY_INFO 2/5"));
            // 0x1234 and 0x5678 appear in the log in decimal, as 4660 and 22136.
            Assert.True(module.AutoConfig4Zone(0x1234, 0x5678, 1));
            Assert.True(plant.WaitFor(line => line == "280411 AUTO_CONFIG_4ZONE 4660 22136 1"));

            // The broadcast enable reaches the gateway, which logs ENABLE_TX.
            Assert.True(Plant.Adapter.SendEnableBroadcastOverPowerCable());
            Assert.True(plant.WaitFor(line => line == "280401 ENABLE_TX"));
            Assert.True(Plant.Adapter.SendEnableTxOnNodeOverPowerCable(module));
            // After the per-node enable the module has logged ENABLE_TX twice, while the gateway's
            // line stays single.
            Assert.True(plant.WaitFor(line => plant.Lines.Count(l => l == "280411 ENABLE_TX") == 2));
            Assert.Single(plant.Lines, line => line == "280401 ENABLE_TX");
        }
    }
}
