// Stand-in for the PcapDotNet capture library (not served here): the members of its Core
// assembly that MelneTra calls, capturing through SharpPcap over libpcap.
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using PcapDotNet.Packets;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PcapDotNet.Core
{
    /// <summary>
    /// PcapDotNet numbers these flags 8 for NoCaptureLocal and 16 for MaximumResponsiveness and
    /// also has None and Promiscuous. Here they are 1 and 2 and there is no promiscuous flag, so a
    /// device is never opened in promiscuous mode.
    /// </summary>
    [Flags]
    public enum PacketDeviceOpenAttributes
    {
        /// <summary>Frames this machine sends are not captured (libpcap: direction "in").</summary>
        NoCaptureLocal = 1,
        /// <summary>Frames are handed over as they come (libpcap: immediate mode).</summary>
        MaximumResponsiveness = 2
    }

    public enum PacketCommunicatorReceiveResult
    {
        Ok,
        Timeout,
        Eof,
        BreakLoop,
        None
    }

    /// <summary>A capture device of this machine; one instance per device name.</summary>
    public sealed class LivePacketDevice
    {
        private static readonly ConcurrentDictionary<string, LivePacketDevice> Devices = new ConcurrentDictionary<string, LivePacketDevice>();

        private LivePacketDevice(string name)
        {
            Name = name;
        }

        public static ReadOnlyCollection<LivePacketDevice> AllLocalMachine =>
            LibPcapLiveDeviceList.New().Select(dev => Devices.GetOrAdd(dev.Name, name => new LivePacketDevice(name))).ToList().AsReadOnly();

        public string Name { get; }

        public PacketCommunicator Open(int snapshotLength, PacketDeviceOpenAttributes attributes, int readTimeout)
        {
            LibPcapLiveDevice device = LibPcapLiveDeviceList.New().FirstOrDefault(dev => dev.Name == Name)
                ?? throw new InvalidOperationException($"Capture device {Name} is gone.");

            device.Open(new DeviceConfiguration
            {
                Snaplen = snapshotLength,
                ReadTimeout = readTimeout,
                Mode = attributes.HasFlag(PacketDeviceOpenAttributes.MaximumResponsiveness) ? DeviceModes.MaxResponsiveness : DeviceModes.None,
            });

            if (attributes.HasFlag(PacketDeviceOpenAttributes.NoCaptureLocal) && pcap_setdirection(device.Handle, PCAP_D_IN) != 0)
            {
                device.Close();
                throw new InvalidOperationException($"Capture device {Name} cannot leave out its own frames.");
            }

            return new PacketCommunicator(device);
        }

        private const int PCAP_D_IN = 1;

        [DllImport("libpcap.so.0.8")]
        private static extern int pcap_setdirection(SafeHandle handle, int direction);
    }

    /// <summary>An open capture session on one device.</summary>
    public sealed class PacketCommunicator : IDisposable
    {
        private readonly LibPcapLiveDevice _device;

        internal PacketCommunicator(LibPcapLiveDevice device)
        {
            _device = device;
        }

        public PacketCommunicatorReceiveResult ReceivePacket(out Packet packet)
        {
            packet = null;
            switch (_device.GetNextPacket(out PacketCapture capture))
            {
                case GetPacketStatus.PacketRead:
                    packet = new Packet(capture.Data.ToArray(), capture.Header.Timeval.Date, DataLinkKind.Ethernet);
                    return PacketCommunicatorReceiveResult.Ok;
                case GetPacketStatus.ReadTimeout:
                    return PacketCommunicatorReceiveResult.Timeout;
                case GetPacketStatus.NoRemainingPackets:
                    return PacketCommunicatorReceiveResult.Eof;
                default:
                    throw new InvalidOperationException(_device.LastError);
            }
        }

        public void SendPacket(Packet packet) => _device.SendPacket(packet.Buffer);

        /// <summary>A BPF filter in libpcap's text form.</summary>
        public void SetFilter(string filter) => _device.Filter = filter;

        public void Dispose() => _device.Close();
    }
}
