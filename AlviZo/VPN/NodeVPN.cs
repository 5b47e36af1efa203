/*
 * NodeVPN represents a module reached over VPN, so IsLocallyDiscovered is always false and its
 * buddy links are null. Expected identity can be preset with SetExpectedInfo, and Refresh then
 * accepts discovery data only if the serial number matches or none was set yet. Changes to LocalIP
 * are reported to the current ISMaster, and each set of IsDiscoveredByUnicast runs the callback
 * passed to the constructor. Endpoint lookup goes through ISMaster.Current and prefers an
 * available device that lists this serial number over the VPN communicator.
 */
using AlviZo.Nodes;
using AlviZo.Online;
using Torvitor;
using static Torvitor.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace AlviZo.VPN
{
    public class NodeVPN : ISNode, INodeData, IISNode, IModuleID
    {

        private System.Net.IPAddress _LocalIP;
        public bool IsLinkedToPC { get; set; }

        private Action IsDiscoveredChanged;

        public INodeData LBuddy => null;//static than not use. meant for voltage only
        public INodeData RBuddy => null;//same
        public IEnumerable<INodeData> BuddyNodes => null;//same

        public IModuleID LBuddyID => LBuddy;
        public IModuleID RBuddyID => RBuddy;
        public IEnumerable<IModuleID> BuddyIDs => BuddyNodes;

        public IPAddress LocalIP 
        {
            get { return _LocalIP; }
            // The master is notified on every set, even when the value is unchanged, and gets both
            // the new and the old address.
            set 
            {
                var oldValue = _LocalIP;
                _LocalIP = value;
                    ISMaster.CurrentISMaster.OnChangePCEPOf(this, value, oldValue);
            }
        }

        public override string FullDescription => $"VPNNode {NodeSerialNumber},0x{NodeSubtype:x2},{FWVersion.ToStringFull()}->\"{StrIPAddr}\",\"{SubnetMask}\",\"{GatewayAddr}\"";

        public override string ToString()
        {
            return $"Node {NodeSerialNumber} - \"{StrIPAddr}\"";
        }

        public override bool IsLocallyDiscovered => false;
        private bool _IsDiscoveredByUnicast;
        public override bool IsDiscoveredByUnicast
        {
            get { return _IsDiscoveredByUnicast; }
            // The callback runs on every assignment, including one that repeats the current value,
            // and is skipped when none was given.
            internal set 
            { 
                _IsDiscoveredByUnicast = value;
                IsDiscoveredChanged?.Invoke();
            }
        }

        public NodeVPN(string ipAddr, System.Action onIsDiscoveredChanged = null) : base(ipAddr)
        {
            FWVersion = new ISNodeFWVersion(this);
            IsDiscoveredChanged = onIsDiscoveredChanged;
        }

        public void SetExpectedInfo(uint serialNumber, byte devType, byte major, byte minor, PhysicalAddress macAddr = null)
        {
            NodeSerialNumber = serialNumber;
            NodeSubtype = devType;
            FWVersion.SetRev(major, minor);
            // Without an explicit MAC, the address is derived from the serial number through
            // GetMACAddrOf.
            MACAddr = macAddr??GetMACAddrOf(serialNumber);
        }

        internal override void Refresh(ISNode newModule)
        {
            // A serial number of 0 means none is known yet, so the discovered one is adopted. With
            // a preset serial of 1234 and a discovered 5678, the mismatch is only logged and
            // nothing is copied.
            if(NodeSerialNumber == 0)
            {
                MainLogger.Info($"Discovered a new device with SN {newModule.NodeSerialNumber} over VPN!");
                NodeSerialNumber = newModule.NodeSerialNumber;
            }
            else if(newModule.NodeSerialNumber != NodeSerialNumber)
            {
                MainLogger.Info($"Discovered SN {newModule.NodeSerialNumber} over VPN, but expected {NodeSerialNumber} on IP \"{IPAddr}\" => {newModule.FullDescription}");
                return;
            }

            // Reached only after the serial check passes, so address, flags and firmware revision
            // come only from the expected module.
            this.IPv4Address.CopyFrom(newModule.IPv4Address);
            FirstLastFlag = newModule.FirstLastFlag;
            FWVersion.SetRev(newModule.FWVersion.Major, newModule.FWVersion.Minor);
            PacketFlags= newModule.PacketFlags;
        }

        internal override ISCommunicator PCEndpoint => ISMaster.Current.GetVPNCommunicatorFor(this);
        
        internal override IEnumerable<ISCommunicator> GetPCEndpoints()
        {
            // Returns every communicator whose node list holds a node with this serial number.
            return ISMaster.Current.AllCommunicators.Where(item => item.NodesOnEP.Any(b => b.NodeSerialNumber == this.NodeSerialNumber));
        }

        internal override ISCommunicator GetBestPCEndpoint()
        {
            // Once the master is disposed, no endpoint is returned.
            if (ISMaster.Current.IsDisposed)
                return null;

            var iDevice = ISMaster.Current.AvailableDevices.FirstOrDefault(item => item.Nodes.Exists(b => (b.NodeSerialNumber == this.NodeSerialNumber)));
            if (iDevice != null)
                return iDevice;

            return ISMaster.Current.GetVPNCommunicatorFor(this);
        }
    }
}
