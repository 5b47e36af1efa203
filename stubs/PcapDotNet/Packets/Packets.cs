// Stand-in for the PcapDotNet capture library (not served here): the members of its Packets
// assembly that MelneTra calls. Frames are built by PacketDotNet.
using System;
using System.Collections.Generic;

namespace PcapDotNet.Packets
{
    public enum DataLinkKind
    {
        Ethernet
    }

    /// <summary>A whole frame as it goes on or comes off the wire.</summary>
    public class Packet
    {
        public Packet(byte[] data, DateTime timestamp, DataLinkKind dataLink)
        {
            // Only the data is kept: the timestamp and data link are dropped, whereas PcapDotNet's
            // Packet keeps them as Timestamp and DataLink.
            Buffer = data;
        }

        public byte[] Buffer { get; }
    }

    public sealed class Datagram
    {
        public Datagram(byte[] data)
        {
            Bytes = data;
        }

        internal byte[] Bytes { get; }
    }

    /// <summary>One header of a frame; the builder joins the layers in the order given.</summary>
    public abstract class Layer
    {
        internal abstract PacketDotNet.Packet ToPacket(Layer next);

        /// <summary>Fills the checksums once the layers below are in place.</summary>
        internal virtual void Complete(PacketDotNet.Packet packet) { }
    }

    public sealed class PayloadLayer : Layer
    {
        public Datagram Data { get; set; }

        internal override PacketDotNet.Packet ToPacket(Layer next) => null;
    }

    public sealed class PacketBuilder
    {
        private readonly Layer[] _layers;

        public PacketBuilder(params Layer[] layers)
        {
            _layers = layers;
        }

        public Packet Build(DateTime timestamp)
        {
            var built = new List<(Layer layer, PacketDotNet.Packet packet)>();
            for (int i = 0; i < _layers.Length; i++)
            {
                PacketDotNet.Packet parent = built.Count > 0 ? built[built.Count - 1].packet : null;
                if (_layers[i] is PayloadLayer payload)
                {
                    parent.PayloadData = payload.Data.Bytes;
                    continue;
                }

                PacketDotNet.Packet packet = _layers[i].ToPacket(i + 1 < _layers.Length ? _layers[i + 1] : null);
                if (parent != null) parent.PayloadPacket = packet;
                built.Add((_layers[i], packet));
            }

            // Lengths from the inside out, then the checksums that cover them.
            for (int i = built.Count - 1; i >= 0; i--) built[i].packet.UpdateCalculatedValues();
            for (int i = built.Count - 1; i >= 0; i--) built[i].layer.Complete(built[i].packet);

            return new Packet(built[0].packet.Bytes, timestamp, DataLinkKind.Ethernet);
        }
    }
}

namespace PcapDotNet.Packets.Ethernet
{
    using System.Net.NetworkInformation;
    using PcapDotNet.Packets.IpV4;

    /// <summary>None: taken from the next layer; any other value is the EtherType number itself.</summary>
    public enum EthernetType : ushort
    {
        None = 0
    }

    public readonly struct MacAddress
    {
        public MacAddress(string address)
        {
            Address = PhysicalAddress.Parse(address);
        }

        internal PhysicalAddress Address { get; }
    }

    public sealed class EthernetLayer : Layer
    {
        public MacAddress Source { get; set; }
        public MacAddress Destination { get; set; }
        public EthernetType EtherType { get; set; }

        internal override PacketDotNet.Packet ToPacket(Layer next)
        {
            var type = EtherType != EthernetType.None ? (PacketDotNet.EthernetType)EtherType
                : next is IpV4Layer ? PacketDotNet.EthernetType.IPv4
                : throw new ArgumentException("EtherType None needs an IPv4 layer after the Ethernet layer.");
            return new PacketDotNet.EthernetPacket(Source.Address, Destination.Address, type);
        }
    }
}

namespace PcapDotNet.Packets.IpV4
{
    using System.Net;
    using PcapDotNet.Packets.Transport;

    /// <summary>An IPv4 address held with its first octet in the high byte.</summary>
    public readonly struct IpV4Address
    {
        private readonly uint _value;

        public IpV4Address(uint value)
        {
            _value = value;
        }

        public IpV4Address(string value)
        {
            byte[] bytes = IPAddress.Parse(value).GetAddressBytes();
            _value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        internal IPAddress ToIPAddress() => new IPAddress(new[] { (byte)(_value >> 24), (byte)(_value >> 16), (byte)(_value >> 8), (byte)_value });
    }

    public sealed class IpV4Fragmentation
    {
        public static IpV4Fragmentation None { get; } = new IpV4Fragmentation();
    }

    public sealed class IpV4Options
    {
        public static IpV4Options None { get; } = new IpV4Options();
    }

    public enum IpV4Protocol : byte
    {
        Udp = 17
    }

    public sealed class IpV4Layer : Layer
    {
        public IpV4Address Source { get; set; }
        public IpV4Address CurrentDestination { get; set; }
        public IpV4Fragmentation Fragmentation { get; set; }
        public ushort? HeaderChecksum { get; set; }
        public ushort Identification { get; set; }
        public IpV4Options Options { get; set; }
        /// <summary>Null: taken from the next layer.</summary>
        public IpV4Protocol? Protocol { get; set; }
        public byte Ttl { get; set; }
        public byte TypeOfService { get; set; }

        internal override PacketDotNet.Packet ToPacket(Layer next)
        {
            var protocol = Protocol ?? (next is UdpLayer ? IpV4Protocol.Udp
                : throw new ArgumentException("Protocol null needs a UDP layer after the IPv4 layer."));
            return new PacketDotNet.IPv4Packet(Source.ToIPAddress(), CurrentDestination.ToIPAddress())
            {
                Id = Identification,
                TimeToLive = Ttl,
                TypeOfService = TypeOfService,
                Protocol = (PacketDotNet.ProtocolType)protocol,
            };
        }

        internal override void Complete(PacketDotNet.Packet packet)
        {
            var ip = (PacketDotNet.IPv4Packet)packet;
            if (HeaderChecksum.HasValue) ip.Checksum = HeaderChecksum.Value;
            else ip.UpdateIPChecksum();
        }
    }
}

namespace PcapDotNet.Packets.Transport
{
    public sealed class UdpLayer : Layer
    {
        public ushort SourcePort { get; set; }
        public ushort DestinationPort { get; set; }
        /// <summary>Null: computed when CalculateChecksumValue, else left 0.</summary>
        public ushort? Checksum { get; set; }
        public bool CalculateChecksumValue { get; set; }

        internal override PacketDotNet.Packet ToPacket(Layer next) => new PacketDotNet.UdpPacket(SourcePort, DestinationPort);

        internal override void Complete(PacketDotNet.Packet packet)
        {
            var udp = (PacketDotNet.UdpPacket)packet;
            if (Checksum.HasValue) udp.Checksum = Checksum.Value;
            else if (CalculateChecksumValue) udp.UpdateUdpChecksum();
            else udp.Checksum = 0;
        }
    }
}
