/*
 * Works out the order of modules along a power cable behind one gateway by timing links between
 * nodes and turning impulse counts into meters. PowerGatewayTopology first finds the modules and
 * calibrates the gateway delay. It then measures from the gateway to each unplaced module under a
 * series of RX/TX/CD settings, recovering the gateway when it stops answering. A progressive phase
 * then places the remaining modules from two already placed references. Results are published per
 * gateway in the static GWTopologyProperties, which the per-node single operations also write to,
 * and one static cancellation source, guarded by a lock, lets another caller stop the running
 * extraction.
 */
using static Torvitor.Logger;
using AlviZo.Nodes;
using AlviZo.Online;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlviZo.Topology
{
    /// <summary>
    /// All members are static, so the stopwatch, the per-gateway results and the cancellation
    /// source are shared by every caller in the process.
    /// </summary>
    public class PowerCableTopology
    {
        /// <summary>
        /// Result for one gateway: the placed modules sorted by distance and the delay taken from
        /// gateway calibration. ConvertImpulsesToMetersByReference reads Delay back when the
        /// gateway is a Microchip one.
        /// </summary>
        public class GatewayTopologyProperties
        {
            /// <summary>
            /// The setter is private, so callers change only the contents. PowerGatewayTopology
            /// clears and refills this same list, so an instance published early ends up holding
            /// the final order.
            /// </summary>
            public List<ISNode> Topology { get; private set; } = new List<ISNode>();
            public int Delay; // in nanoseconds
        }

        /// <summary>
        /// Default RX, TX and CD thresholds in millivolts, in the units BuildParamValue accepts.
        /// For example, TX 1000 maps to TX bits 0 and RX 200 maps to RX bits 1.
        /// </summary>
        public const int PWGW_RX_DEFAULT = 200;
        public const int PWGW_TX_DEFAULT = 1000;
        public const int PWGW_CD_DEFAULT = 700;

        /// <summary>
        /// Constants for the Microchip conversion. A node counts as a Microchip gateway when its
        /// NodeSubtype equals the subtype value here.
        /// </summary>
        private const byte MICROCHIP_GATEWAY_SUBTYPE = 81;
        private const int MICROCHIP_REFERENCE_DELAY_NS = 80;
        private const byte MICROCHIP_TIMEOUT_DURATION_MS = 1;
        private const double MICROCHIP_GATEWAY_FIXED_DELAY_NS = 173d;
        private const double MICROCHIP_METERS_DIVISOR = 10.7;

        /// <summary>
        /// Stuck-gateway detection: a gateway is treated as stuck after this many consecutive
        /// MeasureLink failures whose LastMeasureLinkError equals this code. One topology run
        /// allows at most PWGW_MAX_GW_RECOVERIES recoveries.
        /// </summary>
        private const byte PWGW_GW_ERR_TIMEOUT = 0x12;
        private const int PWGW_GW_STUCK_CONSECUTIVE = 3;
        private const int PWGW_MAX_GW_RECOVERIES = 3;
        /// <summary>
        /// A gateway reading is confirmed once two of at most three readings (the first one
        /// included) agree within this many meters.
        /// </summary>
        private const double PWGW_CONFIRM_TOLERANCE_M = 1d;
        private const int PWGW_CONFIRM_MAX_READINGS = 3;
        /// <summary>
        /// EstimateInsertIndexAccurate drops candidate positions more than 3 m behind the gateway.
        /// It raises candidates below 0.1 m to 0.1 m and rejects a best fit whose error exceeds 5
        /// m.
        /// </summary>
        private const double PWGW_ESTIMATE_NEGATIVE_TOLERANCE_M = 3d;
        private const double PWGW_ESTIMATE_MIN_POS_M = 0.1;
        private const double PWGW_ESTIMATE_MAX_ERROR_M = 5d;
        /// <summary>
        /// Parameter ID used for SetParam, Calibrate and CalibrateSingle calls.
        /// </summary>
        private const ushort PWGW_PARAM_ID = 0x1001;
        /// <summary>
        /// Always ORed into the low bits of every value from BuildParamValue, so bit 5 is set in
        /// each parameter word.
        /// </summary>
        private const ushort TWEAK2_FIXED_LOW_BITS = 32;

        /// <summary>
        /// Pulse count used only by MeasureSingleOperations; the topology run uses its own count of
        /// 3000.
        /// </summary>
        public static ushort PWGW_PULSES_COUNT = 4000;

        // Stopwatch used for obtaining total topology time
        public static Stopwatch MeasureSW = new Stopwatch();

        // Gateway -> measured topology properties (ordered modules and gateway delay)
        public static readonly ConcurrentDictionary<ISNode, GatewayTopologyProperties> GWTopologyProperties = new ConcurrentDictionary<ISNode, GatewayTopologyProperties>();

        // --- Global cancellation support ---
        private static CancellationTokenSource _topoCts;
        /// <summary>
        /// Guards each read, replacement and disposal of _topoCts, so a cancel request can't touch
        /// a source while a run is swapping it.
        /// </summary>
        private static readonly object _topoLock = new object();

        /// <summary>
        /// Calibration word for RX 200, TX 1000, CD 600. That gives TX bits 0, CD bits 9 and RX
        /// bits 1, so 0x2400 | 0x40 | 0x20 = 0x2460.
        /// </summary>
        private static ushort PWGW_CALIBRATE_PARAMS => BuildParamValue(PWGW_RX_DEFAULT, PWGW_TX_DEFAULT, 600);

        /// <summary>
        /// Settings for the direct gateway phase, tried in this order. All use CD 600. After a
        /// gateway recovery the same entry is tried again.
        /// </summary>
        private static IEnumerable<(int rx, int tx, int cd)> PWGW_GW_REFERENCE_RX_TX_VALS => new (int rx, int tx, int cd)[]
        {
            (500, PWGW_TX_DEFAULT, 600),
            (550, PWGW_TX_DEFAULT, 600),
            (600, PWGW_TX_DEFAULT, 600),
            (650, PWGW_TX_DEFAULT, 600),
            (700, PWGW_TX_DEFAULT, 600),
            (500, 1100, 600),
            (550, 1100, 600),
            (600, 1100, 600),
            (650, 1100, 600),
            (700, 1100, 600),
            (600, 900, 600),
            (650, 900, 600),
            (700, 900, 600),
            (600, 800, 600)
        };

        /// <summary>
        /// Settings for the progressive phase. Readings cached under one entry still count toward
        /// the two-reference rule under the next.
        /// </summary>
        private static IEnumerable<(int rx, int tx, int cd)> PWGW_SL_REFERENCE_RX_TX_VALS => new (int rx, int tx, int cd)[]
        {
            (500, PWGW_TX_DEFAULT, 600),
            (500, 800, 600),
            (600, PWGW_TX_DEFAULT, 600)
        };

        /// <summary>
        /// Packs TX into bits 15-14, CD into bits 13-10 and RX into bits 9-6, plus the fixed low
        /// bits. Example: (500, 1100, 600) gives TX 1, CD 9 and RX 7, so 0x4000 | 0x2400 | 0x1C0 |
        /// 0x20 = 0x65E0. An unknown TX value or a bad threshold throws before any device call is
        /// made.
        /// </summary>
        private static ushort BuildParamValue(int rxThreshold, int txGainIndex, int cdThreshold = 600)
        {
            ushort txBits;
            switch (txGainIndex)
            {
                case 1000: txBits = 0; break;
                case 1100: txBits = 1; break;
                case 900: txBits = 2; break;
                case 800: txBits = 3; break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(txGainIndex), txGainIndex, "TX gain must be 800, 900, 1000 or 1100 mVpp.");
            }
            ushort rxBits = ThresholdToBits(rxThreshold, nameof(rxThreshold));
            ushort cdBits = ThresholdToBits(cdThreshold, nameof(cdThreshold));
            return (ushort)(txBits << 14 | cdBits << 10 | rxBits << 6 | TWEAK2_FIXED_LOW_BITS);
        }

        /// <summary>
        /// Maps 150..900 mV in 50 mV steps to 0..15, which fits the 4-bit fields. For example, 650
        /// gives (650-150)/50 = 10, while 675 or 950 throws.
        /// </summary>
        private static ushort ThresholdToBits(int millivolts, string name)
        {
            if (millivolts < 150 || millivolts > 900 || (millivolts - 150) % 50 != 0)
                throw new ArgumentOutOfRangeException(name, millivolts, "Threshold must be 150..900 mV in steps of 50.");
            return (ushort)((millivolts - 150) / 50);
        }

        /// <summary>
        /// Requests cancellation of the in-progress PowerGatewayTopology extraction.
        /// The running operation will abort at its next cancellation checkpoint.
        /// Safe to call when nothing is running (no-op).
        /// </summary>
        public static void CancelTopologyExtraction()
        {
            // Only the source held at the moment of the call is cancelled; a run that starts
            // afterwards gets a fresh, uncancelled source.
            lock (_topoLock)
            {
                try { _topoCts?.Cancel(); } catch { /* already disposed */ }
            }
        }

        /// <summary>
        /// Returns OK only when every module other than the gateway has been placed. It returns
        /// FAILED when no device or module is found, when the direct phase places nothing on a
        /// gateway with two or more nodes, or when any module is left unplaced. It returns CANCELED
        /// when the token was cancelled by the time the result is chosen.
        /// </summary>
        public static async Task<NetworkDevice.TopologyErrCode> PowerGatewayTopology(
            ISNode gateway,
            Action<int, int, string, bool> reportProgress = null,
            TopologyStatusReporter status = null)
        {
            // Begin is matched by End both on the early return below and in the finally block, so
            // every path closes the status session.
            TopologyStatus.Begin(status, gateway);
            CancellationToken ct;
            lock (_topoLock)
            {
                // A new call replaces any earlier source, so CancelTopologyExtraction always
                // targets the most recently started run.
                _topoCts?.Dispose();
                _topoCts = new CancellationTokenSource();
                ct = _topoCts.Token;
            }

            // Picks the first adapter that lists the gateway and every module on it. If there is
            // none, the run ends before any hardware call.
            ISCommunicator device = GetNetworkDeviceFromGateway(gateway);
            if (device == null)
            {
                MainLogger.Info("Device not found.");
                TopologyStatus.Fail("Starting topology", gateway, "the network adapter for this gateway was not found");
                TopologyStatus.End();
                return NetworkDevice.TopologyErrCode.FAILED;
            }

            // The topology run measures with 3000 pulses, independent of PWGW_PULSES_COUNT.
            ushort paramId = PWGW_PARAM_ID, pulses = 3000;
            var calibrationParams = PWGW_CALIBRATE_PARAMS;

            NetworkDevice.TopologyErrCode result;

            try
            {
                // The shared stopwatch spans the whole run and is stopped in finally whatever the
                // outcome.
                MeasureSW.Restart();

                // ---------------------------------------------------------
                // 1) Discover modules for this gateway
                // ---------------------------------------------------------
                await device.GetModulesForGateway(gateway, ct);
                // Discovery runs first; TX is then enabled and PLCA switched off on the gateway
                // before any calibration or measurement.
                await device.EnableTx(gateway);
                await device.EnableDisablePLCA(gateway, false);

                // This count may include the gateway itself, which the unplaced list below filters
                // out. So the progress total can exceed the number of modules that can ever be
                // placed.
                var allModules = ISFunctions.GetNodesOnGateway(gateway)
                                 .ToList();

                if (allModules.Count == 0)
                {
                    TopologyStatus.Fail("Discovering modules", gateway, "no modules were found on this gateway");
                    // An empty properties object rather than null is stored here, so readers see
                    // an empty topology for this gateway.
                    GWTopologyProperties[gateway] = new GatewayTopologyProperties(); // set empty topology
                    result = NetworkDevice.TopologyErrCode.FAILED;
                }
                else
                {
                    int total = allModules.Count;
                    int done = 0;
                    reportProgress?.Invoke(done, total, "Starting…", false);

                    // ---------------------------------------------------------
                    // 2) Initialize measuring state
                    // ---------------------------------------------------------
                    var orderedModules = new List<ISNode>();
                    var measuredFromGateway = new Dictionary<ISNode, double>();
                    // Shared mutable list: both phases remove a module from it when they place it,
                    // and whatever remains decides the final result.
                    var unplaced = allModules.Where(m => m != gateway).ToList();// global list of unplaced modules

                    // Meters keyed by (reference, target). The cache lives across all progressive
                    // configurations, so single readings from earlier settings add up.
                    var linkCache = new Dictionary<(ISNode A, ISNode B), double>();

                    var gwProperties = new GatewayTopologyProperties();

                    // Published before measuring; the same instance is filled at the end, unless
                    // the entry is later replaced by null.
                    GWTopologyProperties[gateway] = gwProperties; // set early to update UI with empty list

                    if (ct.IsCancellationRequested) { result = NetworkDevice.TopologyErrCode.CANCELED; }
                    else
                    {
                        // The calibration parameters are written and TX disabled before the
                        // gateway calibration. If Calibrate returns no value, Delay stays 0 and
                        // Microchip conversions fall back to the reference delay.
                        await device.SetParam(gateway, paramId, calibrationParams, ct);
                        await device.DisableTx(gateway, ct);

                        // 3) Measure gateway delay
                        var gwCal = await device.Calibrate(gateway, paramId, calibrationParams, ct, withGW: true);
                        if (gwCal.HasValue)
                            gwProperties.Delay = (int)gwCal.Value;

                        // 4) Direct measurement gateway -> unplaced modules, mixed candidate configurations
                        // until enough placeable modules are found
                        var configCandidates = PWGW_GW_REFERENCE_RX_TX_VALS.ToList();

                        int gwRecoveries = 0;
                        // The loop stops early once nothing is unplaced. Each recovery steps
                        // cfgIdx back one so the same entry repeats, and because recoveries are
                        // capped the loop runs at most 14 + 3 times.
                        for (int cfgIdx = 0; cfgIdx < configCandidates.Count; cfgIdx++)
                        {
                            if (!unplaced.Any()) break;

                            var (rx, tx, cd) = configCandidates[cfgIdx];
                            var paramVal = BuildParamValue(rx, tx, cd);

                            MainLogger.Info($"\n[Config] Trying RX={rx}, TX={tx}, CD={cd} → ParamVal=0x{paramVal:X4}");
                            // The callback runs once per confirmed placement and is the only thing
                            // that advances done.
                            bool gwStuck = await StartInitial(device, gateway, pulses, paramVal, orderedModules, measuredFromGateway, unplaced, ct, () => { done++; reportProgress?.Invoke(done, total, "placed", false); });

                            // <=================== if GW stuck, emergency recovery ==================>
                            if (gwStuck && !ct.IsCancellationRequested && gwRecoveries < PWGW_MAX_GW_RECOVERIES)
                            {
                                gwRecoveries++;
                                await RecoverStuckGateway(device, gateway, paramId, calibrationParams, gwProperties, gwRecoveries, ct);
                                cfgIdx--; // retry the same configuration with the recovered GW
                            }
                        }

                        // If the direct phase placed nothing on a gateway with at least two nodes,
                        // the progressive phase is skipped, because it needs two placed
                        // references. The published entry then stays as the empty object.
                        if (done < 1 && total >= 2)
                        {
                            result = NetworkDevice.TopologyErrCode.FAILED;
                        }
                        else
                        {
                            // try several reference speeds/config sets to find successes
                            foreach (var (rxRef, txRef, cdRef) in PWGW_SL_REFERENCE_RX_TX_VALS)
                            {
                                // ProgressiveMeasurement also returns at once when fewer than two
                                // modules are placed, so a single direct placement leaves the rest
                                // unplaced.
                                if (!unplaced.Any()) break;

                                var paramVal = BuildParamValue(rxRef, txRef, cdRef);

                                MainLogger.Info($"\n[Config] Trying RX={rxRef}, TX={txRef}, CD={cdRef} → ParamVal=0x{paramVal:X4}");
                                await StartProgressive(device, gateway, pulses, paramVal, orderedModules, measuredFromGateway, unplaced, linkCache, ct, () => { done++; reportProgress?.Invoke(done, total, "placed", false); });
                            }
                            linkCache.Clear(); // clear link cache for next gateway/topology

                            // ---------------------------------------------------------
                            // 3) Final output
                            // ---------------------------------------------------------
                            MainLogger.Info($"\n[Final Result]");

                            // Distinct removes any duplicate entries, and sorting by the recorded
                            // distance gives gateway-nearest first. A module with no recorded
                            // distance would sort last.
                            var finalTopology = orderedModules.Distinct()
                                .OrderBy(m => measuredFromGateway.TryGetValue(m, out double d) ? d : 9999d)
                                .ToList();

                            for (int i = 0; i < finalTopology.Count; i++)
                            {
                                var m = finalTopology[i];
                                string dist = measuredFromGateway.TryGetValue(m, out double md) ? $"~{md:F2} m" : "~??? m";
                                MainLogger.Info($"#{i + 1}: {m.NodeSerialNumber} ({m.StrIPAddr}) - {dist}");
                            }

                            // The list is filled in place so the instance published earlier
                            // carries the result.
                            gwProperties.Topology.Clear();
                            gwProperties.Topology.AddRange(finalTopology);

                            // Even one unplaced module makes the run fail (or cancel) and sets the
                            // gateway's entry to null, although the partial order was logged
                            // above.
                            if (unplaced.Any())
                            {
                                MainLogger.Info("[Unplaced]");

                                unplaced.ForEach(m => MainLogger.Info($" - {m.NodeSerialNumber} ({m.StrIPAddr})"));
                                unplaced.ForEach(m => TopologyStatus.Fail("Placing modules", m, "could not be measured, so its position is unknown"));

                                // remove the value from dictionary
                                GWTopologyProperties[gateway] = null;
                                result = ct.IsCancellationRequested ? NetworkDevice.TopologyErrCode.CANCELED : NetworkDevice.TopologyErrCode.FAILED;
                            }
                            else
                            {
                                reportProgress?.Invoke(done, total, "Finished!", false);
                                result = NetworkDevice.TopologyErrCode.OK;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After cancellation, exceptions such as the one from a cancelled Task.Run are not
                // logged as errors; they only turn the result into CANCELED.
                if (!ct.IsCancellationRequested)
                {
                    MainLogger.Error($"PowerGatewayTopology failed for gateway {gateway?.NodeSerialNumber}: {ex}");
                    TopologyStatus.Fail("Topology", gateway, $"unexpected error: {ex.Message}");
                }
                GWTopologyProperties[gateway] = null; // remove the value from dictionary
                result = ct.IsCancellationRequested ? NetworkDevice.TopologyErrCode.CANCELED : NetworkDevice.TopologyErrCode.FAILED;
            }
            finally
            {
                // TX on the gateway is re-enabled on every exit path, since the run disables it
                // for calibration and recovery. A failure here is swallowed so it can't replace
                // the result.
                try { await device.EnableTx(gateway); } catch { /* best effort */ }

                // MarkCancelled must come before End to be part of this run's status.
                if (ct.IsCancellationRequested) TopologyStatus.MarkCancelled();
                TopologyStatus.End();

                MeasureSW.Stop();

                lock (_topoLock)
                {
                    // This run's own source is cleared under the lock so later cancel calls become
                    // no-ops; a source that a later run has put in its place stays.
                    if (_topoCts?.Token == ct)
                    {
                        // This run's source is disposed and cleared here.
                        _topoCts.Dispose();
                        _topoCts = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Per-node outcome of the single operations. InternalDelay is filled by calibration, and
        /// Impulses and Meters by measurement; the other operations leave them null.
        /// </summary>
        public class SingleOperationResult
        {
            public ISNode Node { get; set; }
            public bool Success { get; set; }
            public uint? InternalDelay { get; set; }
            public uint? Impulses { get; set; }
            public double? Meters { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Accepts (0, 150] meters. A zero reading, which the converters return for zero impulses,
        /// and any negative result are rejected.
        /// </summary>
        private static bool IsPlausibleDistance(double meters) => meters > 0 && meters <= 150.0;

        /// <summary>
        /// Nodes are de-duplicated by serial number, keeping the first occurrence, and null input
        /// yields an empty list. Cancellation stops before the next node, so the result can be
        /// shorter than the input. Bad thresholds throw only when there is at least one node.
        /// </summary>
        public static async Task<List<SingleOperationResult>> CalibrateSingleOperations(IEnumerable<ISNode> selectedNodes, int rxThreshold, int txGainIndex, int cdThreshold = 600, CancellationToken ct = default)
        {
            var nodes = selectedNodes?.Where(node => node != null).GroupBy(node => node.NodeSerialNumber).Select(group => group.First()).ToList() ?? new List<ISNode>();
            var results = new List<SingleOperationResult>();
            if (!nodes.Any()) return results;
            ushort paramVal = BuildParamValue(rxThreshold, txGainIndex, cdThreshold);
            foreach (var node in nodes)
            {
                if (ct.IsCancellationRequested) break;
                var device = node.GetBestPCEndpoint();
                if (device == null) { results.Add(new SingleOperationResult { Node = node, Success = false, Message = "Device not found." }); continue; }
                var result = await device.CalibrateSingle(node, PWGW_PARAM_ID, paramVal, ct);
                if (result.success && result.internalDelay.HasValue)
                {
                    // Stores the node's calibrated delay for later Microchip conversions. The
                    // update branch replaces a null entry, which failed topology runs leave
                    // behind, with a new object.
                    GWTopologyProperties.AddOrUpdate(node,
                        _ => new GatewayTopologyProperties { Delay = (int)result.internalDelay.Value },
                        (_, existing) =>
                        {
                            existing = existing ?? new GatewayTopologyProperties();
                            existing.Delay = (int)result.internalDelay.Value;
                            return existing;
                        });
                }
                results.Add(new SingleOperationResult { Node = node, Success = result.success, InternalDelay = result.internalDelay, Message = result.success ? "Calibrated." : "Calibration failed." });
            }
            return results;
        }

        /// <summary>
        /// Same de-duplication and early-exit rules as calibration. Each node is reached through
        /// its own best endpoint.
        /// </summary>
        public static async Task<List<SingleOperationResult>> SetParamSingleOperations(IEnumerable<ISNode> selectedNodes, int rxThreshold, int txGainIndex, int cdThreshold = 600, CancellationToken ct = default)
        {
            var nodes = selectedNodes?.Where(node => node != null).GroupBy(node => node.NodeSerialNumber).Select(group => group.First()).ToList() ?? new List<ISNode>();
            var results = new List<SingleOperationResult>();
            if (!nodes.Any()) return results;
            ushort paramVal = BuildParamValue(rxThreshold, txGainIndex, cdThreshold);
            foreach (var node in nodes)
            {
                if (ct.IsCancellationRequested) break;
                var device = node.GetBestPCEndpoint();
                if (device == null) { results.Add(new SingleOperationResult { Node = node, Success = false, Message = "Device not found." }); continue; }
                // The token only controls whether Task.Run schedules the call; the device call
                // itself receives no token.
                bool success = await Task.Run(() => device.SetParam_SingleOperation(node, PWGW_PARAM_ID, paramVal), ct);
                results.Add(new SingleOperationResult { Node = node, Success = success, Message = success ? "Param set." : "Set param failed." });
            }
            return results;
        }

        /// <summary>
        /// No empty-input shortcut is needed: an empty node list just skips the loop and returns an
        /// empty result.
        /// </summary>
        public static async Task<List<SingleOperationResult>> EnableDisableTxSingleOperations(IEnumerable<ISNode> selectedNodes, bool enable, CancellationToken ct = default)
        {
            var nodes = selectedNodes?.Where(node => node != null).GroupBy(node => node.NodeSerialNumber).Select(group => group.First()).ToList() ?? new List<ISNode>();
            var results = new List<SingleOperationResult>();
            foreach (var node in nodes)
            {
                if (ct.IsCancellationRequested) break;
                var device = node.GetBestPCEndpoint();
                if (device == null) { results.Add(new SingleOperationResult { Node = node, Success = false, Message = "Device not found." }); continue; }
                bool success = await Task.Run(() => device.EnableDisableTx_SingleOperation(node, enable), ct);
                results.Add(new SingleOperationResult { Node = node, Success = success, Message = success ? (enable ? "TX enabled." : "TX disabled.") : (enable ? "Enable TX failed." : "Disable TX failed.") });
            }
            return results;
        }

        /// <summary>
        /// Targets sharing the reference's serial number are dropped. A null reference leaves the
        /// targets unfiltered, and every target then fails with "Device not found."
        /// </summary>
        public static async Task<List<SingleOperationResult>> MeasureSingleOperations(ISNode reference, IEnumerable<ISNode> selectedTargets, int rxThreshold, int txGainIndex, int cdThreshold = 600, CancellationToken ct = default)
        {
            var targets = selectedTargets?.Where(node => node != null).Where(node => reference == null || node.NodeSerialNumber != reference.NodeSerialNumber).GroupBy(node => node.NodeSerialNumber).Select(group => group.First()).ToList() ?? new List<ISNode>();
            var results = new List<SingleOperationResult>();
            if (!targets.Any()) return results;
            var device = reference?.GetBestPCEndpoint();
            if (device == null)
                return targets.Select(node => new SingleOperationResult { Node = node, Success = false, Message = "Device not found." }).ToList();
            ushort paramVal = BuildParamValue(rxThreshold, txGainIndex, cdThreshold);
            ushort pulses = PWGW_PULSES_COUNT;
            foreach (var target in targets)
            {
                if (ct.IsCancellationRequested) break;
                var impulses = await Task.Run(() => device.MeasureLink(reference, target, pulses, paramVal, logPressure: 5, ct: ct), ct);
                var measuredReference = reference;
                string successMessage = impulses.HasValue ? "Measured." : "Measurement failed.";
                // reply may come from the opposite endpoint: retry in reverse direction
                if (!impulses.HasValue && !ct.IsCancellationRequested)
                {
                    var reverseDevice = target.GetBestPCEndpoint();
                    if (reverseDevice != null)
                    {
                        impulses = await Task.Run(() => reverseDevice.MeasureLink(target, reference, pulses, paramVal, logPressure: 5, ct: ct), ct);
                        if (impulses.HasValue)
                        {
                            measuredReference = target;
                            successMessage = $"Measured reverse ({target.StrIPAddr} -> {reference.StrIPAddr}).";
                        }
                    }
                }
                // Unlike the topology phases, this result is not range-checked, so an implausible
                // or negative distance is returned as it stands.
                double? meters = impulses.HasValue ? ConvertImpulsesToMetersByReference(impulses.Value, pulses, measuredReference) : (double?)null;
                results.Add(new SingleOperationResult { Node = target, Success = impulses.HasValue, Impulses = impulses, Meters = meters, Message = successMessage });
            }
            return results;
        }

        /// <summary>
        /// More impulses mean a shorter distance. Example with 3000 pulses and 500 impulses:
        /// 40*3000/500 = 240, minus 160 = 80, /12 = 6.67, *1.1 = 7.33 m. From 750 impulses upward
        /// the result is zero or negative.
        /// </summary>
        private static double ConvertImpulsesToMeters(uint impulses, int pulsesCount)
        {
            if (impulses == 0) return 0;
            return (((40.0 * pulsesCount / impulses) - 160.0) / 12.0) * 1.1;
        }

        private static double ConvertImpulsesToMetersByReference(uint impulses, int pulsesCount, ISNode referenceModule)
        {
            // The reference node decides the formula. For a Microchip gateway it uses the delay
            // stored for that node, falling back to the reference delay when the entry is missing,
            // null or not positive, and pulsesCount is then ignored.
            if (IsMicrochipGateway(referenceModule))
            {
                int internalDelay = GWTopologyProperties.TryGetValue(referenceModule, out var properties) ? properties?.Delay ?? 0 : 0;
                return ConvertImpulsesToMetersMicrochip(impulses, internalDelay > 0 ? (uint?)internalDelay : null);
            }
            return ConvertImpulsesToMeters(impulses, pulsesCount);
        }

        private static bool IsMicrochipGateway(ISNode gateway) =>
            gateway?.NodeSubtype == MICROCHIP_GATEWAY_SUBTYPE;

        private static double ConvertImpulsesToMetersMicrochip(uint impulses, uint? gatewayInternalDelayNs)
        {
            // Both guards avoid dividing by zero; only an explicit zero delay can reach the second
            // one, since the caller passes null instead of non-positive values.
            if (impulses == 0) return 0;
            uint delayNs = gatewayInternalDelayNs ?? MICROCHIP_REFERENCE_DELAY_NS;
            if (delayNs == 0) return 0;
            // The timeout constant is scaled by 1000*1000, so the window is 1,000,000 in these
            // units. Example with delay 80 and 75 impulses: 13333.3 - (12500 + 173) = 660.3, /10.7
            // = 61.7 m. Fewer impulses give a longer distance.
            long totalNanoseconds = (long)MICROCHIP_TIMEOUT_DURATION_MS * 1000 * 1000;
            double timeToIRQ = ((double)totalNanoseconds) / impulses;
            double internalDelay = ((double)totalNanoseconds) / delayNs;
            return (timeToIRQ - (internalDelay + MICROCHIP_GATEWAY_FIXED_DELAY_NS)) / MICROCHIP_METERS_DIVISOR;
        }

        private static ISCommunicator GetNetworkDeviceFromGateway(ISNode gateway)
        {
            // Matches nodes by serial number, not by reference. The chosen device must also hold
            // every module on that gateway, and All is true when the gateway has none. Returns
            // null when no device qualifies.
            return ISMaster.Current.AvailableDevices
                .FirstOrDefault(dev =>
                {
                    NodeLocal gatewayMaster = dev.Nodes.FirstOrDefault(m => m.NodeSerialNumber == gateway.NodeSerialNumber);
                    if (gatewayMaster == null) return false;

                    var modulesOnThisGw = ISFunctions.GetNodesOnGateway(gatewayMaster);

                    return modulesOnThisGw.All(child => dev.Nodes.Any(pm => pm.NodeSerialNumber == child.NodeSerialNumber));
                });
        }

        // attempt to recover a stuck gateway: drop TX, recalibrate GW
        private static async Task RecoverStuckGateway(ISCommunicator device, ISNode gateway, ushort paramId, ushort calibrationParams, GatewayTopologyProperties gwProperties, int attempt, CancellationToken ct)
        {
            MainLogger.Info($"\n[GW Recovery] #{attempt}: GW returned {PWGW_GW_STUCK_CONSECUTIVE} consecutive 0x{PWGW_GW_ERR_TIMEOUT:X2} timeouts -> DisableTx + recalibrate GW");

            var txOk = await device.DisableTx(gateway, ct);
            var cal = await device.CalibrateSingle(gateway, paramId, calibrationParams, ct);
            if (cal.success && cal.internalDelay.HasValue)
                gwProperties.Delay = (int)cal.internalDelay.Value;

            MainLogger.Info($"[GW Recovery] #{attempt}: DisableTx {(txOk ? "OK" : "FAILED")}, recalibrate GW {(cal.success ? "OK" : "FAILED")}" + (cal.internalDelay.HasValue ? $", internal delay = {cal.internalDelay.Value}" : string.Empty));
        }

        /// <summary>
        /// //THE TUNING OF THESE VALUES ARE OF CRITICAL IMPORTANCE FOR RELIABLE TOPOLOGY EXTRACTION
        //========================= UNPLACED MODULES MEASUREMENT ==================
        //Results if succeess are gathered in orderedModules and measuredFromGateway
        //Unplaced output is returned to caller for tracking
        /// </summary>
        /// <returns>true if GW stuck consecutively PWGW_GW_STUCK_CONSECUTIVE times with timeout</returns>
        private static async Task<bool> StartInitial(
            ISCommunicator device,
            ISNode gateway,
            int pulses,
            ushort paramVal = 0,
            List<ISNode> orderedModules = null,
            Dictionary<ISNode, double> measuredFromGateway = null,
            List<ISNode> unplaced = null,
            CancellationToken ct = default,
            Action updatePlaced = null)
        {
            // The blocking measurement loop runs on the thread pool. If the token is already
            // cancelled, Task.Run never starts it and the await throws, which
            // PowerGatewayTopology's catch turns into CANCELED.
            return await Task.Run(() => InitialMeasurement(device, gateway, pulses, paramVal, orderedModules, measuredFromGateway, unplaced, ct, updatePlaced), ct);
        }

        /// <summary>
        /// Measures each unplaced module once from the gateway with the given setting. A plausible
        /// distance is placed only after ConfirmGatewayReading agrees. Returns true as soon as the
        /// gateway looks stuck, leaving the modules not yet tried for the retry.
        /// </summary>
        private static bool InitialMeasurement(
            ISCommunicator device,
            ISNode gateway,
            int pulses,
            ushort paramVal,
            List<ISNode> orderedModules,
            Dictionary<ISNode, double> measuredFromGateway,
            List<ISNode> unplaced,
            CancellationToken ct,
            Action updatePlaced)
        {
            int gwTimeoutRun = 0;
            // A snapshot is needed because placed modules are removed from unplaced inside the
            // loop.
            foreach (var m in unplaced.ToList())
            {
                var gwRes = device.MeasureLink(gateway, m, pulses, paramVal, logPressure: 2, ct: ct);
                // Returns false on cancellation, so the caller does not start a gateway recovery.
                if (ct.IsCancellationRequested) return false;

                // stuck GW: consecutive timeouts
                if (!gwRes.HasValue && device.LastMeasureLinkError == PWGW_GW_ERR_TIMEOUT) gwTimeoutRun++;
                else gwTimeoutRun = 0;
                if (gwTimeoutRun >= PWGW_GW_STUCK_CONSECUTIVE)
                {
                    MainLogger.Info($"[Initial] GW stuck: {gwTimeoutRun} consecutive 0x{PWGW_GW_ERR_TIMEOUT:X2} timeouts, aborting this step");
                    return true;
                }

                if (gwRes.HasValue && !orderedModules.Contains(m))
                {
                    double distGw = ConvertImpulsesToMetersByReference(gwRes.Value, pulses, gateway);
                    // An out-of-range first reading is not retried; the module may still be placed
                    // by a later configuration or by the progressive phase.
                    if (!IsPlausibleDistance(distGw))
                    {
                        MainLogger.Info($"[Initial] {m.StrIPAddr}: {gwRes.Value} impulses = ~{distGw:F2} m out of range, left unplaced");
                    }
                    else
                    {
                        MainLogger.Info($"[Initial] {m.StrIPAddr}: {gwRes.Value} impulses = ~{distGw:F2} m");

                        // the reading must be confirmed by further gateway readings,
                        // otherwise the module is left unplaced
                        var confirmed = ConfirmGatewayReading(device, gateway, m, pulses, paramVal, distGw, ct);
                        if (confirmed.HasValue)
                        {
                            // The distance recorded is the confirmed average, not the first
                            // reading.
                            measuredFromGateway[m] = confirmed.Value;
                            orderedModules.Add(m);
                            unplaced.Remove(m);
                            updatePlaced();
                        }
                    }
                }
            }
            return false;
        }

        // up to 3 gateway readings per candidate, a pair must agree within ±1m
        private static double? ConfirmGatewayReading(ISCommunicator device, ISNode gateway, ISNode m, int pulses, ushort paramVal, double firstMeters, CancellationToken ct)
        {
            var readings = new List<double> { firstMeters };
            while (readings.Count < PWGW_CONFIRM_MAX_READINGS)
            {
                if (ct.IsCancellationRequested) return null;
                var imp = device.MeasureLink(gateway, m, pulses, paramVal, logPressure: 2, ct: ct);
                if (!imp.HasValue)
                {
                    MainLogger.Info($"[Confirm] {m.StrIPAddr}: {FormatReadings(readings)} / no result → not confirmed, left unplaced");
                    return null;
                }
                readings.Add(ConvertImpulsesToMetersByReference(imp.Value, pulses, gateway));

                var pair = ClosestAgreeingPair(readings);
                if (pair.HasValue)
                {
                    double dist = (pair.Value.first + pair.Value.second) / 2.0;
                    string dropped = readings.Count > 2 ? " (outlier dropped)" : string.Empty;
                    MainLogger.Info($"[Confirm] {m.StrIPAddr}: {FormatReadings(readings)} → {dist:F2} m{dropped}");
                    return dist;
                }
            }
            MainLogger.Info($"[Confirm] {m.StrIPAddr}: {FormatReadings(readings)} → no agreement, left unplaced");
            return null;
        }

        // single source of truth for the agreement tolerance
        private static (double first, double second)? ClosestAgreeingPair(List<double> readings)
        {
            (double first, double second)? best = null;
            double bestDiff = double.MaxValue;
            for (int i = 0; i < readings.Count; i++)
                for (int j = i + 1; j < readings.Count; j++)
                {
                    double diff = Math.Abs(readings[i] - readings[j]);
                    if (diff <= PWGW_CONFIRM_TOLERANCE_M && diff < bestDiff)
                    {
                        bestDiff = diff;
                        best = (readings[i], readings[j]);
                    }
                }
            return best;
        }

        private static string FormatReadings(IEnumerable<double> readings)
        {
            return string.Join(" / ", readings.Select(r => $"{r:F2}")) + " m";
        }

        // extra recovery for a flaky link: recalibrate both endpoints,
        // then retry once; returns null if still unmeasurable
        private static uint? RecalibrateAndRetry(ISCommunicator device, ISNode known, ISNode toPlace, int pulses, ushort paramVal, CancellationToken ct)
        {
            // The async calibrations are waited on synchronously because this runs inside the
            // thread-pool task. Both endpoints are calibrated with the calibration word rather
            // than paramVal, and their outcome is only logged before the retry.
            var calKnown = device.CalibrateSingle(known, PWGW_PARAM_ID, PWGW_CALIBRATE_PARAMS, ct).GetAwaiter().GetResult();
            var calNew = device.CalibrateSingle(toPlace, PWGW_PARAM_ID, PWGW_CALIBRATE_PARAMS, ct).GetAwaiter().GetResult();
            if (ct.IsCancellationRequested) return null;

            var res = device.MeasureLink(known, toPlace, pulses, paramVal, logPressure: 1, ct: ct);
            // Read straight after MeasureLink, so the error code belongs to this retry.
            byte? err = device.LastMeasureLinkError;
            string errBit = res.HasValue ? string.Empty : (err.HasValue ? $" err=0x{err.Value:X2}" : " no reply");
            MainLogger.Info($"[RecalRetry] {known.StrIPAddr}→{toPlace.StrIPAddr} tweak=0x{paramVal:X4} " +
                $"cal={(calKnown.success ? "OK" : "FAIL")}/{(calNew.success ? "OK" : "FAIL")} → {(res.HasValue ? $"FIXED ({res.Value} impulses)" : $"not fixed{errBit}")}");
            return res;
        }

        //========================= PROGRESSIVE REFERENCE MODULES MEASUREMENT ==================
        // Placing attempts of unplaced modules to existing chain  with different Rx/Tx/CD settings
        // Results if succeess are gathered in orderedModules and measuredFromGateway
        // Unplaced module remain unplaced after attempts

        /// <summary>
        /// THE TUNING OF THESE VALUES ARE OF CRITICAL IMPORTANCE FOR RELIABLE TOPOLOGY EXTRACTION
        /// </summary>
        private static async Task StartProgressive(
            ISCommunicator device,
            ISNode gateway,
            int pulses,
            ushort paramVal = 0,
            List<ISNode> orderedModules = null,
            Dictionary<ISNode, double> measuredFromGateway = null,
            List<ISNode> unplaced = null,
            Dictionary<(ISNode, ISNode), double> linkCache = null,
            CancellationToken ct = default,
            Action updatePlaced = null)
        {
            // This Task.Run gets no token; cancellation is checked only inside
            // ProgressiveMeasurement.
            await Task.Run(() => ProgressiveMeasurement(device, gateway, pulses, paramVal, orderedModules, measuredFromGateway, unplaced, linkCache, ct, updatePlaced));
        }

        private static void ProgressiveMeasurement(ISCommunicator device, ISNode gateway, int pulses, ushort paramVal, List<ISNode> orderedModules, Dictionary<ISNode, double> measuredFromGateway, List<ISNode> unplaced, Dictionary<(ISNode, ISNode), double> linkCache, CancellationToken ct, Action updatePlaced)
        {
            // Two placed references are required, because each placement needs two distances to
            // fix a position.
            if (orderedModules.Count < 2 || !unplaced.Any()) return;

            MainLogger.Info($"\n[Progressive Phase]");
            // The snapshot can still contain modules that the chain step below places; the
            // Contains check further down stops them being inserted again.
            foreach (var toPlace in unplaced.ToList())
            {
                if (ct.IsCancellationRequested) return;
                // Starts from cached distances to modules already placed. The filter drops reverse
                // chain entries whose first node is still unplaced.
                var bucket = linkCache
                    .Where(entry => entry.Key.Item2 == toPlace && orderedModules.Contains(entry.Key.Item1))
                    .Select(entry => (C: entry.Key.Item1, D: entry.Value))
                    .ToList();
                // References are measured in list order until two usable distances exist.
                // orderedModules is not changed during this loop.
                foreach (var known in orderedModules)
                {
                    if (bucket.Count >= 2) break;
                    if (!bucket.Any(r => r.C == known))
                    {
                        var res = device.MeasureLink(known, toPlace, pulses, paramVal, logPressure: 3, ct: ct);
                        // A failed reading gets one retry after both endpoints are recalibrated,
                        // unless cancellation was requested.
                        if (!res.HasValue && !ct.IsCancellationRequested)
                            res = RecalibrateAndRetry(device, known, toPlace, pulses, paramVal, ct);
                        if (ct.IsCancellationRequested) return;

                        if (res.HasValue)
                        {
                            double dist = ConvertImpulsesToMetersByReference(res.Value, pulses, known);
                            // Out-of-range readings are neither used nor cached, so a later
                            // configuration measures that pair again.
                            if (!IsPlausibleDistance(dist))
                            {
                                MainLogger.Info($"[Measure] {known.StrIPAddr}→{toPlace.StrIPAddr}: {res.Value} = ~{dist:F2} m out of range, ignored");
                            }
                            else
                            {
                                bucket.Add((known, dist));

                                linkCache[(known, toPlace)] = dist;

                                MainLogger.Info($"[Measure] {known.StrIPAddr}→{toPlace.StrIPAddr}: {res.Value} = ~{dist:F2} m");
                            }
                        }
                    }
                }
                // With fewer than two distances the module stays unplaced for this configuration,
                // but any single cached reading carries over to the next.
                if (bucket.Count >= 2)
                {
                    // A rejected estimate returns double.MaxValue as the distance, which fails
                    // IsPlausibleDistance, so no placement happens.
                    var acc = EstimateInsertIndexAccurate(toPlace, measuredFromGateway, bucket, orderedModules);
                    int idx = acc.insertAt;
                    double estDist = acc.distFromGw;

                    if (ct.IsCancellationRequested) return;
                    if (IsPlausibleDistance(estDist) && !orderedModules.Contains(toPlace))
                    {
                        orderedModules.Insert(idx, toPlace);
                        measuredFromGateway[toPlace] = estDist;
                        unplaced.Remove(toPlace);
                        updatePlaced?.Invoke();
                        MainLogger.Info($"[Placement] {toPlace.StrIPAddr} at #{idx + 1}");

                        // The new module at once becomes a reference for every module still
                        // unplaced. Chain readings get no recalibrate-and-retry, and a module
                        // whose cache now holds two placed references is placed right away.
                        foreach (var futureToPlace in unplaced.ToList())
                        {
                            if (futureToPlace == toPlace) continue;
                            if (ct.IsCancellationRequested) return;
                            var resChain = device.MeasureLink(toPlace, futureToPlace, pulses, paramVal, logPressure: 5, ct: ct);
                            if (ct.IsCancellationRequested) return;
                            if (resChain.HasValue)
                            {
                                double distChain = ConvertImpulsesToMetersByReference(resChain.Value, pulses, toPlace);
                                if (!IsPlausibleDistance(distChain))
                                {
                                    MainLogger.Info($"[ChainMeasure] {toPlace.StrIPAddr}→{futureToPlace.StrIPAddr}: {resChain.Value} = ~{distChain:F2} m out of range, ignored");
                                }
                                else
                                {
                                    // Stored in both directions; lookups only use entries whose
                                    // first node is already placed.
                                    linkCache[(toPlace, futureToPlace)] = distChain;
                                    linkCache[(futureToPlace, toPlace)] = distChain;

                                    MainLogger.Info($"[ChainMeasure] {toPlace.StrIPAddr}→{futureToPlace.StrIPAddr}: {resChain.Value} = ~{distChain:F2} m");

                                    var bucketChain = linkCache
                                        .Where(e => e.Key.Item2 == futureToPlace && orderedModules.Contains(e.Key.Item1))
                                        .Select(e => (C: e.Key.Item1, D: e.Value))
                                        .ToList();
                                    if (bucketChain.Count >= 2)
                                    {
                                        var acc2 = EstimateInsertIndexAccurate(futureToPlace, measuredFromGateway, bucketChain, orderedModules);
                                        int idx2 = acc2.insertAt;
                                        double dist2 = acc2.distFromGw;
                                        if (ct.IsCancellationRequested) return;
                                        if (IsPlausibleDistance(dist2) && !orderedModules.Contains(futureToPlace))
                                        {
                                            orderedModules.Insert(idx2, futureToPlace);
                                            measuredFromGateway[futureToPlace] = dist2;
                                            unplaced.Remove(futureToPlace);
                                            updatePlaced?.Invoke();
                                            MainLogger.Info($"[ChainPlacement] {futureToPlace.StrIPAddr} at #{idx2 + 1}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Determine accurate position using direct measurement and triangulation from two closest references
        private static (int insertAt, double distFromGw) EstimateInsertIndexAccurate(ISNode moduleToPlace,
            Dictionary<ISNode, double> measuredFromGateway,
            List<(ISNode closest, double R)> closestTwo,
            List<ISNode> orderedModules)
        {
            var (r0, d0) = closestTwo[0];
            var (r1, d1) = closestTwo[1];
            // Both references come from buckets filtered to placed modules, and every placement
            // records a distance, so these lookups find an entry.
            double R0 = measuredFromGateway[r0];
            double R1 = measuredFromGateway[r1];

            // The "out" and "in" copies hold the same values, so both candidate loops score
            // against the same two distances.
            double r0out = d0;
            double r0in = d0;
            double r1out = d1;
            double r1in = d1;

            double[] signs = { +1, -1 };
            var candidates = new List<(double X, double error)>();

            foreach (double s0 in signs)
            {
                double xFrom0 = R0 + s0 * r0out;
                double d0p = Math.Abs(xFrom0 - R0);
                double d1p = Math.Abs(xFrom0 - R1);
                double err = Math.Abs(d0p - r0out) + Math.Abs(d1p - r1out);
                candidates.Add((xFrom0, err));
            }
            foreach (double s1 in signs)
            {
                double xFrom1 = R1 + s1 * r1in;
                double d0p = Math.Abs(xFrom1 - R0);
                double d1p = Math.Abs(xFrom1 - R1);
                double err = Math.Abs(d0p - r0in) + Math.Abs(d1p - r1in);
                candidates.Add((xFrom1, err));
            }

            // drop candidates far behind the gateway, clamp those close to it (<0,1m)
            candidates.RemoveAll(c => c.X < -PWGW_ESTIMATE_NEGATIVE_TOLERANCE_M);

            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].X < PWGW_ESTIMATE_MIN_POS_M)
                    candidates[i] = (PWGW_ESTIMATE_MIN_POS_M, candidates[i].error);
            }

            if (candidates.Count == 0)
            {
                MainLogger.Info($"[Estimate] No valid position for {moduleToPlace.StrIPAddr} - skipping placement.");
                // An empty candidate list yields the same rejection signal as an oversized error:
                // an index past the end and double.MaxValue.
                return (orderedModules.Count, double.MaxValue);
            }
            // OrderBy is stable, so among equal errors the first candidate added wins, with
            // reference 0 and the plus sign coming first.
            var best = candidates.OrderBy(c => c.error).First();

            MainLogger.Info($"Most probable position for {moduleToPlace.StrIPAddr} is at {best.X:F4} with error +- {best.error:F4}");

            // Refuse a placement with unreliable distance
            if (best.error > PWGW_ESTIMATE_MAX_ERROR_M)
            {
                MainLogger.Info($"[Estimate] {moduleToPlace.StrIPAddr}: error {best.error:F2} m > {PWGW_ESTIMATE_MAX_ERROR_M} m - skipping placement.");
                return (orderedModules.Count, double.MaxValue);
            }

            // Inserts before the first module whose recorded distance exceeds the estimate, or
            // appends when no module is farther. For example, with recorded distances 5, 12 and 20
            // and an estimate of 14, the index is 2.
            int insertAt = orderedModules.FindIndex(m => measuredFromGateway[m] > best.X);
            if (insertAt == -1) insertAt = orderedModules.Count;

            MainLogger.Info($"[Estimate] {moduleToPlace.StrIPAddr} estimated at ~{best.X:F2} meters from gateway");

            return (insertAt, best.X);
        }
    }
}
