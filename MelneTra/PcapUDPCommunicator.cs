/*
 * Gives a caller a UDP endpoint tied to one local IPv4 address and port, on top of a shared
 * per-device pcap communicator that does the actual opening, sending and receive control.
 */
using static Torvitor.Logger;
using AlviZo;
using PcapDotNet.Packets;

namespace MelneTra
{
    class PcapUDPCommunicator : IUDPCommunicator
    {
        private PcapCommunicatorNetFramework Communicator;
        private IPv4Addressation IPv4Address;

        /// <summary>
        /// Requires both that the shared communicator is running and that this instance is still
        /// registered with it.
        /// </summary>
        public bool IsRunning { get { return Communicator.IsRunning && Communicator.HasUdpCommunicator(this); } }
        public bool IsOpen { get; private set; }

        internal ushort LocalUDPPort { get; private set; }

        internal bool IsSignalStopReceiving { get; private set; } = true;

        internal PcapUDPCommunicator(PcapCommunicatorNetFramework communicator, IPv4Addressation localIPv4, ushort localUDPPort)
        {
            IPv4Address = localIPv4;
            LocalUDPPort = localUDPPort;
            Communicator = communicator;
        }

        public NetworkManagementErrorCode Open()
        {
            if(LocalUDPPort == 0)
            {
                // When opened, a zero port is replaced by one from Networking.GetAvailablePort,
                // called with 30100.
                LocalUDPPort = Networking.GetAvailablePort(30100);
            }
            // Cleared before registering, so a reopened instance no longer carries the stop signal
            // from an earlier SignalStopReceiving.
            IsSignalStopReceiving = false;
            var result = Communicator.OpenUdpCommunicator(this);
            if(result == NetworkManagementErrorCode.NONE)
            {
                IsOpen = true;
            }
            return result;
        }

        public NetworkManagementErrorCode Close()
        {
            var result = Communicator.CloseUdpCommunicator(this);
            // IsOpen is cleared even when closing reports an error.
            IsOpen = false;
            return result;
        }
       
        public NetworkManagementErrorCode SendUDPRequest(INetworkEndPoint ep, UdpRequest request, int retries = 1)
        {
            // Overwrites the caller's request source port with this communicator's local port.
            request.SrcPort = LocalUDPPort;
            return Communicator.SendUDPRequest(IPv4Address, ep, request, retries);
        }

        public bool IsPCAP => true;
        public void SignalStopReceiving()
        {
            IsSignalStopReceiving = true;
            Communicator.SignalStopReceiving();
        }
    }
}
