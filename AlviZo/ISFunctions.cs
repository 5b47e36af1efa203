/*
 * Extension methods that send operations on nodes to the communicator or network adapter each node
 * is best reached through. The collection forms first drop nodes whose serial number was already
 * seen, then group the rest by best endpoint and call the operation once per endpoint with that
 * endpoint's nodes. Nodes with no endpoint get a NO_ENDPOINT_FOUND_FOR_NODE result without any
 * call. The single-node forms either wrap the node in a one-element array and take the first
 * result, or call its endpoint directly and return a fixed default when no endpoint exists.
 */
using Torvitor;
using static Torvitor.Logger;
using AlviZo.Nodes;
using AlviZo.Online;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AlviZo {
    public static class ISFunctions {
        /// <summary>
        /// Filtreaza adresele din lista, pastrand pentru fiecare adresa IP doar masca maxima
        /// </summary>
        public static IEnumerable<IPv4Addressation> GroupByIPAndFilterWithMaxMask(this IEnumerable<IPv4Addressation> addresses) {

            // Entries are grouped by SubnetDword, so one value is yielded per distinct subnet. The
            // method is an iterator, so nothing runs until the caller enumerates the result.
            var groups = addresses.GroupBy(addr => addr.SubnetDword);

            // Within each group the entry with the largest MaskDword wins, and ties go to the
            // earliest entry in the input. For example, two entries with the same subnet and masks
            // 0xFFFF0000 and 0xFFFFFF00 produce only the 0xFFFFFF00 one.
            foreach (var group in groups) {
                //find max mask value
                var maxMask = group.Max(addr => addr.MaskDword);

                //return only addressation with max mask
                yield return group.First(addr => addr.MaskDword == maxMask);
            }
        }

        #region DISCOVER
        /// <summary>
        /// The node is wrapped in a one-element array so that it takes the same grouping path as
        /// the collection form. When the node has no endpoint, the first result is the
        /// NO_ENDPOINT_FOUND_FOR_NODE one built by ApplyOper.
        /// </summary>
        public static ISNodeOperResult DiscoverByUnicast(this ISNode node) {
            return DiscoverByUnicast(new ISNode[] { node }).First();
        }

        public static IEnumerable<ISNodeOperResult> DiscoverByUnicast(this IEnumerable<ISNode> nodes) {
            return nodes.ApplyOper((ep, nodesOnEP) => {
                // Each message returned by the endpoint's unicast discovery is turned into a
                // result through GetResult, with null as the second argument.
                return ep.DiscoverByUnicast(nodesOnEP).Select(msg => ep.GetResult(msg, null));
            });
        }
        #endregion

        #region SET IPs
        public static ISNodeOperResult SetIP(this ISNode node, string strIP, string strMask = "", string strGw = "") {
            // The selector ignores the node and always builds the addressation from the given
            // strings. The mask and gateway default to empty strings when omitted.
            return SetIPs(new ISNode[] { node }, n => new IPv4Addressation(strIP, strMask, strGw)).First();
        }
        public static ISNodeOperResult SetIP(this ISNode node, IPv4Addressation ip) {
            return SetIPs(new ISNode[] { node }, n => ip).First();
        }
        #endregion

        #region LOCK BITS
        public static ISNodeOperResult ReadLockBits(this ISNode node) {
            return ReadLockBits(new ISNode[] { node }).First();
        }

        public static ISNodeOperResult SetLockPLCMode(this ISNode node, bool value) {
            // A constant selector lets the single-node call reuse the per-node-value collection
            // overload.
            return SetLockPLCMode(new ISNode[] { node }, n => value).First();
        }
        #endregion

        #region SET DHCP
        public static ISNodeOperResult SetDHCP(this ISNode node, bool value) {
            return SetDHCP(new ISNode[] { node }, n => value).First();
        }
        #endregion

        public static ISNodeOperResult SetFirstLast(this ISNode node, byte value) {
            return SetFirstLast(new ISNode[] { node }, n => value).First();
        }

        /// <summary>
        /// This shouldn't be called directly, but rather use the below function that goes thru all the communicator/network devices "FactoryDefault" method.
        /// Discovered remote nodes that are no longer present in the topology are set here with NO_ENDPOINT_FOUND_FOR_NODE treatment!
        /// </summary>
        public static ISNodeOperResult FactoryDefault(this NodeLocal node) {
            // The node's best adapter is used directly instead of going through the grouped
            // collection path, and only the first result from that adapter is returned.
            return node.ApplyOper(adapter => adapter.FactoryDefault(new NodeLocal[] { node }).First());
        }
        public static ISNodeOperResult AutoConfigFromNodeTo(this NodeLocal nodeFrom, NodeLocal nodeTo, bool moduleFromIsFromLeftPort, bool moduleToIsFromLeftPort) {
            // When nodeFrom has no adapter, AutoConfig is not called and the result is
            // NO_ENDPOINT_FOUND_FOR_NODE for nodeFrom.
            return nodeFrom.ApplyOper(adapter => adapter.AutoConfig(nodeFrom, nodeTo, moduleFromIsFromLeftPort, moduleToIsFromLeftPort));
        }
        public static ISNodeOperResult Replace(this NodeLocal node) {
            return node.ApplyOper(adapter => adapter.Replace(node));
        }
        public static ISNodeOperResult GetLeftAndRightBuddies(this NodeLocal node, List<uint> leftBuddies, List<uint> rightBuddies) {
            // The buddy lists are passed through to the adapter. When no adapter is found they are
            // left untouched.
            return node.ApplyOper(adapter => adapter.GetLeftAndRightBuddies(node, leftBuddies, rightBuddies));
        }

        public static byte[] ReadProcessData(this ISNode node, short inptsOffset, short outpsOffset) {
            // Returns null instead of process data when the node has no PC endpoint.
            return node.ApplyOper(ep => ep.ReadProcessData(node, inptsOffset, outpsOffset), null);
        }
        public static bool ReadProfinetName(this ISNode node) {
            // When no endpoint is found, ProfinetName is set to "N/A" and false is returned
            // without contacting anything.
            return node.ApplyOper(ep => ep.ReadProfinetName(node), false, () => node.ProfinetName = "N/A");
        }
        public static IEnumerable<CustomFunctionInfo> ReadCustomFunctions(this ISNode node) {
            return node.ApplyOper(ep => ep.GetCustomFunctions(node), null, null);
        }
        public static int StartTraceTask(this ISNode node, byte[] requestData) {
            // Callers receive -3 when the node has no PC endpoint.
            return node.ApplyOper(ep => ep.StartTraceTask(node, requestData), -3);
        }
        public static byte[] GetMACAddrOfEPWhereNodeIsCommunicating(this ISNode node) {
            return node.ApplyOper(ep => ep.GetMACAddrOfEPWhereNodeIsCommunicating(node), null);
        }
        public static bool ReadConfigurationTagsData(this ISNode node, ushort cfgAddress, ushort cfgSize, byte[] cfgMap) {
            // Returns false without touching cfgMap when the node has no endpoint.
            return node.ApplyOper(ep => ep.ReadConfigurationTagsData(node, cfgAddress, cfgSize, cfgMap), false);
        }
        public static bool WriteConfigurationTag(this ISNode node,
            UDP_OPERATION operation,
            ushort address, ushort bitNo, ushort length,
            int value) {
            return node.ApplyOper(ep => ep.WriteConfigurationTag(node, operation,
                address, bitNo, length, value), false);
        }
        #region RESET
        /// <summary>
        /// Unlike the other single-node wrappers, this one returns the whole result sequence rather
        /// than its first element.
        /// </summary>
        public static IEnumerable<ISNodeOperResult> SendResetMessage(this ISNode node) {
            return SendResetMessage(new ISNode[] { node });
        }

        public static IEnumerable<ISNodeOperResult> SendUpgradeMessage(this IEnumerable<ISNode> nodes) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.SendUpgradeMessage(nodesOnEP));
        }

        public static IEnumerable<ISNodeOperResult> SendResetMessage(this IEnumerable<ISNode> nodes) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.SendResetMessage(nodesOnEP));
        }
        #endregion
        public static IEnumerable<ISNodeOperResult> LockNetwork(this IEnumerable<ISNode> nodes, bool new_lock_state) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.LockNetwork(nodesOnEP, new_lock_state));
        }
        public static IEnumerable<ISNodeOperResult> ReadLockBits(this IEnumerable<ISNode> nodes) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.ReadLockBits(nodesOnEP));
        }
        public static IEnumerable<ISNodeOperResult> SetLockPLCMode(this IEnumerable<ISNode> nodes, Func<ISNode, bool> get_value_for) {
            // Each node in the endpoint's group is paired with the value the selector gives for
            // it. The selector is only invoked for nodes that have an endpoint.
            return nodes.ApplyOper((ep, nodesOnEP) => ep.SetLockPLCMode(nodesOnEP.Select(node => (node, get_value_for(node)))));
        }

        public static IEnumerable<ISNodeOperResult> SetDHCP(this IEnumerable<ISNode> nodes, Func<ISNode, bool> get_value_for) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.SetDHCP(nodesOnEP.Select(node => (node, get_value_for(node)))));
        }

        public static IEnumerable<ISNodeOperResult> SetFirstLast(this IEnumerable<ISNode> nodes, Func<ISNode, byte> get_value_for) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.SetFirstLast(nodesOnEP.Select(node => (node, get_value_for(node)))));
        }

        public static IEnumerable<ISNodeOperResult> SetIPs(this IEnumerable<ISNode> nodes, Func<ISNode, IPv4Addressation> get_value_for) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.SetIPs(nodesOnEP.Select(node => (node, get_value_for(node)))));
        }
        public static IEnumerable<ISNodeOperResult> SetIPs(this IEnumerable<ISNode> nodes, Func<ISNode, string> get_strIP_for, Func<ISNode, string> get_strMask_for = null, Func<ISNode, string> get_strGw_for = null) {
            // get_strIP_for is always invoked. A null mask or gateway selector, or a null value
            // returned by one, becomes an empty string before the addressation is built.
            return nodes.SetIPs(node => new IPv4Addressation(get_strIP_for(node), get_strMask_for?.Invoke(node) ?? "", get_strGw_for?.Invoke(node) ?? ""));
        }
        public static IEnumerable<ISNodeOperResult> ReorderIPs(this IEnumerable<ISNode> nodes) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.ReorderIPs(nodesOnEP));
        }

        public static IEnumerable<ISNodeOperResult> FactoryDefault(this IEnumerable<NodeLocal> nodes) {
            return nodes.ApplyOper((ep, nodesOnEP) => ep.FactoryDefault(nodesOnEP));
        }

        public static void EnableDisablePLCA_SingleOperation(this ISNode node, bool enable) {
            // A missing endpoint is ignored, so the caller cannot tell whether the operation was
            // attempted.
            node.ApplyOper(communicator => communicator.EnableDisablePLCA_SingleOperation(node, enable), false, () => { /*do nothing if fail*/ });
        }

        public static bool SetPLCA_SingleOperation(this ISNode node, bool enable, byte totmr, byte interFrameGap, ushort burstValue, byte topoPos, byte topoTotal) {
            // Returns false both when the endpoint reports failure and when no endpoint exists.
            return node.ApplyOper(communicator => communicator.SetPLCA_SingleOperation(node, enable, totmr, interFrameGap, burstValue, topoPos, topoTotal), false, () => { /*do nothing if fail*/ });
        }

        public static void SetTOTMR_SingleOperation(this ISNode node, byte totmrValue) {
            node.ApplyOper(communicator => communicator.SetTOTMR_SingleOperation(node, totmrValue), false, () => { /*do nothing if fail*/ });
        }
        public static void SetBurstMode_SingleOperation(this ISNode node, byte interFrameGap, byte burstCount) {
            node.ApplyOper(communicator => communicator.SetBurstMode_SingleOperation(node, interFrameGap, burstCount), false, () => { /*do nothing if fail*/ });
        }
        public static void SendTopologyInfo(this ISNode node, int position, int totalCount) {
            node.ApplyOper(communicator => communicator.SendTopologyInfo(node, position, totalCount), false, () => { /*do nothing if fail*/ });
        }

        public static bool AutoConfig4Zone(this ISNode node, ushort upstreamIp, ushort downstreamIp, byte flowDirection) {
            return node.ApplyOper(communicator => communicator.AutoConfig4Zone(node, upstreamIp, downstreamIp, flowDirection), false, () => { /*do nothing if fail*/ });
        }

        /// <summary>
        /// Keeps the first node seen for each NodeSerialNumber and drops later ones, lazily and in
        /// input order. For example, serials 5, 7, 5 yield the first 5 and the 7.
        /// </summary>
        public static IEnumerable<T> DistinctBySN<T>(this IEnumerable<T> controllers) where T : ISNode {
            var seen = new HashSet<uint>();
            foreach (var c in controllers) {
                if (seen.Add(c.NodeSerialNumber)) {
                    yield return c;
                }
            }
        }

        #region Private
        /// <summary>
        /// Duplicates are removed before grouping, so each serial number reaches at most one
        /// operation call. GroupBy accepts a null key, and that group collects nodes without an
        /// endpoint. ToList runs every endpoint's operation immediately, even if the caller never
        /// enumerates the results.
        /// </summary>
        static IEnumerable<ISNodeOperResult> ApplyOper(this IEnumerable<ISNode> nodes, Func<ISCommunicator, IEnumerable<ISNode>, IEnumerable<ISNodeOperResult>> oper) {
            return
                GetBestNetworkEndpoints(nodes.DistinctBySN())
                .SelectMany(group => 
                    group.Key != null
                    ? oper(group.Key, group)
                    : group.Select(m => new ISNodeOperResult(m, OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE))
                )
                .ToList();
        }

        /// <summary>
        /// Same flow as the communicator version, but grouping is by best NetworkDevice adapter,
        /// and nodes without one get NO_ENDPOINT_FOUND_FOR_NODE.
        /// </summary>
        static IEnumerable<ISNodeOperResult> ApplyOper(this IEnumerable<NodeLocal> nodes, Func<NetworkDevice, IEnumerable<NodeLocal>, IEnumerable<ISNodeOperResult>> oper) {
            return nodes
                .DistinctBySN()
                .GetFirstChoiceAdaptersOf()
                .SelectMany(group =>
                    group.Key != null
                    ? oper(group.Key, group)
                    : group.Select(m => new ISNodeOperResult(m, OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE))
                )
                .ToList();
        }

        /// <summary>
        /// The endpoint is resolved once. onEndpointMissing runs only in the missing case, before
        /// defaultVal is returned, and oper is never called then.
        /// </summary>
        static T ApplyOper<T>(this ISNode node, Func<ISCommunicator, T> oper, T defaultVal, Action onEndpointMissing = null) {
            var endpoint = node.GetBestPCEndpoint();
            if (endpoint == null) {
                onEndpointMissing?.Invoke();
                return defaultVal;
            }
            return oper(endpoint);
        }

        /// <summary>
        /// Only one adapter lookup is made. The missing case yields a result object rather than
        /// throwing or returning null.
        /// </summary>
        static ISNodeOperResult ApplyOper(this NodeLocal node, Func<NetworkDevice, ISNodeOperResult> oper) {
            var adapter = node.GetBestAdapterEndpoint();
            if (adapter == null) {
                return new ISNodeOperResult(node, OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE);
            }
            return oper(adapter);
        }

        /// <summary>
        /// Returns an empty sequence in three cases: the gateway's Adapter is not a NetworkDevice,
        /// the gateway has no entry in PowerCableModulesMap, or its entry is null. The last two
        /// cases also log an Info message. Otherwise the sequence stored in the map is returned.
        /// </summary>
        public static IEnumerable<NodeLocal> GetNodesOnPwrGateway(this NodeLocal gateway) {
            if (gateway.Adapter is not NetworkDevice adapter) // If there's no adapter, return an empty enumerable
                return Enumerable.Empty<NodeLocal>();

            // If the gateway is not in the map, return an empty enumerable
            if (!adapter.PowerCableModulesMap.TryGetValue(gateway, out var nodesOnGateway)) {
                MainLogger.Info($"Pwr cable [{gateway.FullDescription}] is missing from map!");
                return Enumerable.Empty<NodeLocal>();
            }

            // If the gateway's nodes list is null, return an empty enumerable
            if (nodesOnGateway == null) {
                MainLogger.Info($"Pwr cable [{gateway.FullDescription}] list = null!");
                return Enumerable.Empty<NodeLocal>();
            }

            // Return the nodes on the gateway
            return nodesOnGateway;
        }

        /// <summary>
        /// Mirrors the previous method, using the gateway's PCEndpoint as an ISCommunicator and its
        /// PowerCableISNodesMap, with the same empty results and logging.
        /// </summary>
        public static IEnumerable<ISNode> GetNodesOnGateway(this ISNode gateway) {
            if (gateway.PCEndpoint is not ISCommunicator endpoint) // If there's no endpoint, return an empty enumerable
                return Enumerable.Empty<ISNode>();

            // If the gateway is not in the map, return an empty enumerable
            if (!endpoint.PowerCableISNodesMap.TryGetValue(gateway, out var nodesOnGateway)) {
                MainLogger.Info($"Pwr cable [{gateway.FullDescription}] is missing from map!");
                return Enumerable.Empty<ISNode>();
            }

            // If the gateway's nodes list is null, return an empty enumerable
            if (nodesOnGateway == null) {
                MainLogger.Info($"Pwr cable [{gateway.FullDescription}] list = null!");
                return Enumerable.Empty<ISNode>();
            }

            // Return the nodes on the gateway
            return nodesOnGateway;
        }


        static IEnumerable<IGrouping<NetworkDevice, NodeLocal>> GetFirstChoiceAdaptersOf(this IEnumerable<NodeLocal> nodes) {
            // GetBestAdapterEndpoint is evaluated once per node for each enumeration, and a null
            // return places the node in the null-key group.
            return nodes.GroupBy(node => node.GetBestAdapterEndpoint());
        }

        static IEnumerable<IGrouping<ISCommunicator, ISNode>> GetBestNetworkEndpoints(this IEnumerable<ISNode> nodes) {
            // Grouping by GetBestPCEndpoint means each communicator receives all of its nodes in
            // one call, and nodes with no endpoint land in the null-key group.
            return nodes.GroupBy(node => node.GetBestPCEndpoint());
        }
        #endregion
    }
}
