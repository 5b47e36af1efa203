/*
 * ISCommunicatorVPN is an ISCommunicator that talks through a UDP socket bound to one local IP, or
 * IPAddress.Any when none is given, and exposes its NodeVPN list as the nodes on its endpoint. It
 * uses fixed operation timeouts, has no power-cable map and never supplies a route index.
 */
namespace AlviZo.VPN
{
    using Services;
    using System.Collections.Generic;
    using System.Net;
    using Torvitor;

    internal class ISCommunicatorVPN : ISCommunicator
    {
        private IPAddress _IPAddr;
        private SocketUDPCommunicator communicator;
        internal override IPAddress LocalIPAddrToDiscoverOn => _IPAddr;
        public override bool IsVPN => true;
        protected override IUDPCommunicator Communicator => communicator;
        public override IEnumerable<Nodes.ISNode> NodesOnEP => Nodes;

        /// <summary>
        /// A new empty dictionary is built on every read.
        /// </summary>
        internal override Dictionary<Nodes.ISNode, IEnumerable<Nodes.ISNode>> PowerCableISNodesMap => new Dictionary<Nodes.ISNode, IEnumerable<Nodes.ISNode>>();
        public override string StrID => $"VPN UDP Socket on {_IPAddr}";
        
        protected override int OPER_TIMEOUT => 2000;
        protected override int OPER_TIMEOUT_BIGGER_DATA => 2000;
        protected override int OPER_TIMEOUT_TAGS => 1000;
        protected override int OPER_TIMEOUT_PWRCABLE_MEASUREMENT => 1400;

        public override string FullDescription => $"VPN Communicator on EP {_IPAddr}";
        internal SafeList<NodeVPN> Nodes { get; private set; } = new SafeList<NodeVPN>();

        internal ISCommunicatorVPN(IPAddress _ipAddr)
        {
            _IPAddr = _ipAddr ?? IPAddress.Any;
            // The socket communicator gets this instance as its owner.
            communicator = new SocketUDPCommunicator(this, new IPv4Addressation(_IPAddr), 0);
        }

        /// <summary>
        /// Always reports that there is no route: idx is null and the result is false.
        /// </summary>
        public override bool GetRouteIdx(IPv4Addressation my_ip, IPv4Addressation other_ip, out uint? idx)
        {
            idx = null;
            return false;
        }
    }
}
