/*
 * Represents a node found by local discovery, built from its discovery buffer and a MAC address.
 * It also tracks its neighbouring nodes and the network adapters through which the PC can reach
 * it. Adapter lookups run on every access against ISMaster.Current.AvailableDevices. They match
 * either by this instance or by serial number, and the two styles differ between members.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

using Torvitor;

using AlviZo.Nodes;

#endregion

namespace AlviZo.Online {

    public class NodeLocal : ISNode, INodeData, INetworkEndPoint {

        public int DiscoverID { get; internal set; }

        public bool IsLinkedToPC { get; internal set; }

        /// <summary>
        /// BuddyNodes and BuddyIDs return this same list, viewed through interfaces.
        /// </summary>
        public SafeList<NodeLocal> ListBuddies { get; private set; } = new SafeList<NodeLocal>();

        public INodeData LBuddy { get; internal set; }

        public INodeData RBuddy { get; internal set; }

        public IEnumerable<INodeData> BuddyNodes => ListBuddies;

        public IModuleID LBuddyID => LBuddy;
        public IModuleID RBuddyID => RBuddy;

        public IEnumerable<IModuleID> BuddyIDs => BuddyNodes;

        public override bool IsLocallyDiscovered => true;

        public override bool IsDiscoveredByUnicast { get; internal set; }

        internal NodeLocal(PhysicalAddress macAddr, byte[] buffer) : base(buffer) {

            // The MAC derived from the serial number is used when no MAC is given. A given MAC
            // always wins, even when it differs, and then only a warning is logged.
            PhysicalAddress deducedMACAddr = GetMACAddrOf(NodeSerialNumber);

            if (macAddr != null) {
                MACAddr = macAddr;

                if (!MACAddr.Equals(deducedMACAddr))
                    Torvitor.Logger.MainLogger.Warn($"Diff MAC addr received from Node Serial {NodeSerialNumber} - Over pcap = {MACAddr}, Deduced By SN = {deducedMACAddr}");

            } else MACAddr = deducedMACAddr;

            DiscoverBuffer = buffer;
        }

        public override string ToString() => $"Node {NodeSerialNumber} - \"{StrIPAddr}\"";

        public override string FullDescription => $"LocalNode {NodeSerialNumber},0x{NodeSubtype:x2},{FWVersion.ToStringFull()}->\"{StrIPAddr}\",\"{SubnetMask}\",\"{GatewayAddr}\"";

        /// <summary>
        /// True when any adapter holding a node with this serial number reports it can connect;
        /// false when there is no such adapter.
        /// </summary>
        public bool IsConnectable => Adapters.Any(adap => adap.IsConnectableTo(this));

        internal override ISCommunicator GetBestPCEndpoint() => GetBestAdapterEndpoint();

        internal NetworkDevice GetBestAdapterEndpoint() {
            // Returns null once the master is disposed.
            if (ISMaster.Current.IsDisposed) return null;

            // Tries instance matching first, then falls back to serial-number matching, which also
            // finds an adapter that holds another object with the same serial.
            NetworkDevice targetAdapter = ISMaster.Current.AvailableDevices.FirstOrDefault(item => item.Nodes.Contains(this));
            if (targetAdapter == null)
                targetAdapter = ISMaster.Current.AvailableDevices.FirstOrDefault(item => item.Nodes.Exists(b => b.NodeSerialNumber == NodeSerialNumber));

            // When no adapter is found, the lookup is logged, an attached debugger breaks, and
            // null is returned.
            if (targetAdapter == null) {
                Torvitor.Logger.MainLogger.Info("Adapter of " + FullDescription + " not found!");
                if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
            }
            return targetAdapter;
        }

        internal override IEnumerable<ISCommunicator> GetPCEndpoints() => Adapters;

        internal override ISCommunicator PCEndpoint => Adapter;

        /// <summary>
        /// Matches by instance only, unlike GetBestAdapterEndpoint and Adapters. It is therefore
        /// null when the adapter lists a different object with this serial.
        /// </summary>
        internal NetworkDevice Adapter => ISMaster.Current.AvailableDevices.FirstOrDefault(item => item.Nodes.Contains(this));

        internal IEnumerable<NetworkDevice> Adapters => ISMaster.Current.AvailableDevices.Where(item => item.Nodes.Exists(node => node.NodeSerialNumber == NodeSerialNumber));

    }

}
