// Stand-in for the field modules (the "plant"), a device these machines lack: a console program
// that captures on one interface and answers, for each module of its scenario file, ARP for the
// module's IP and the library's requests, from the module's IP and MAC. It prints one line per
// request it handled: "<serial> <operation> [details]".
// Usage: Plant <interface> <scenario.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.Transport;

namespace Plant
{
	public class Scenario
	{
		public List<Module> Modules { get; set; } = new List<Module>();
	}

	/// <summary>One frame as the plant received it.</summary>
	class Frame
	{
		public byte[] SrcMac, DstMac;
		public byte[] SrcIp, DstIp;
		public ushort SrcPort, DstPort;
		public byte[] Payload;

		public bool IsBroadcast => DstIp.All(b => b == 0xFF);
	}

	partial class ModulePlant
	{
		const ushort IS_PORT = 55555;
		const ushort TAGS_PORT = 55559;

		readonly List<Module> Modules;
		readonly PacketCommunicator Wire;

		ModulePlant(List<Module> modules, PacketCommunicator wire)
		{
			Modules = modules;
			Wire = wire;
		}

		static int Main(string[] args)
		{
			var scenario = JsonSerializer.Deserialize<Scenario>(File.ReadAllText(args[1]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			LivePacketDevice device = LivePacketDevice.AllLocalMachine.FirstOrDefault(dev => dev.Name == args[0]);
			if (device == null)
			{
				Console.Error.WriteLine($"No capture device {args[0]}");
				return 1;
			}

			using PacketCommunicator wire = device.Open(65536, PacketDeviceOpenAttributes.NoCaptureLocal | PacketDeviceOpenAttributes.MaximumResponsiveness, 50);
			var plant = new ModulePlant(scenario.Modules, wire);
			Console.WriteLine($"ready {string.Join(" ", scenario.Modules)}");

			while (true)
			{
				if (wire.ReceivePacket(out Packet packet) == PacketCommunicatorReceiveResult.Ok)
					plant.Handle(packet.Buffer);
			}
		}

		void Handle(byte[] frame)
		{
			if (frame.Length < 14) return;
			var dstMac = frame[0..6];
			var srcMac = frame[6..12];
			int etherType = frame[12] << 8 | frame[13];

			if (etherType == 0x0806 && frame.Length >= 42) HandleArp(frame, srcMac);
			else if (frame[12] == OLD_RAW_PROTOCOL) HandleRaw(frame, srcMac, dstMac);
			else if (etherType == 0x0800 && frame.Length >= 42 && frame[23] == 17)
			{
				int ihl = (frame[14] & 0x0F) * 4;
				int udp = 14 + ihl;
				int udpLen = frame[udp + 4] << 8 | frame[udp + 5];
				var f = new Frame
				{
					SrcMac = srcMac,
					DstMac = dstMac,
					SrcIp = frame[26..30],
					DstIp = frame[30..34],
					SrcPort = (ushort)(frame[udp] << 8 | frame[udp + 1]),
					DstPort = (ushort)(frame[udp + 2] << 8 | frame[udp + 3]),
					Payload = frame[(udp + 8)..Math.Min(frame.Length, udp + udpLen)],
				};
				if (f.Payload.Length == 0) return;
				if (f.DstPort == IS_PORT && f.Payload.Length >= 12 && f.Payload[0] == 18 && f.Payload[1] == 83)
				{
					HandlePowerCable(f, Targets(f));
					return;
				}

				foreach (var module in Targets(f))
				{
					if (f.DstPort == IS_PORT) HandleRequest(module, f);
					else if (f.DstPort == TAGS_PORT) HandleTags(module, f);
				}
			}
		}

		/// <summary>The module whose MAC the frame is sent to, else those of its IP, or all on broadcast.</summary>
		IEnumerable<Module> Targets(Frame f)
		{
			var byMac = Modules.Where(m => m.Mac.SequenceEqual(f.DstMac)).ToList();
			if (byMac.Any()) return byMac;
			if (f.IsBroadcast) return Modules.ToList();
			return Modules.Where(m => m.IpBytes.SequenceEqual(f.DstIp)).ToList();
		}

		void HandleArp(byte[] frame, byte[] srcMac)
		{
			if (frame[21] != 1) return; // requests only
			var targetIp = frame[38..42];
			foreach (var module in Modules.Where(m => m.IpBytes.SequenceEqual(targetIp)))
			{
				var arp = new byte[28];
				arp[1] = 1;          // Ethernet
				arp[2] = 0x08;       // IPv4
				arp[4] = 6;
				arp[5] = 4;
				arp[7] = 2;          // reply
				module.Mac.CopyTo(arp, 8);
				targetIp.CopyTo(arp, 14);
				Array.Copy(frame, 22, arp, 18, 10); // the asker's MAC and IP
				SendRaw(module, srcMac, 0x0806, arp);
			}
		}

		/// <summary>A UDP answer from the module's IP and MAC to the sender's address and port.</summary>
		void Reply(Module module, Frame request, byte[] payload)
		{
			var packet = new PacketBuilder(
				new EthernetLayer { Source = new MacAddress(WireFormat.Mac(module.Mac)), Destination = new MacAddress(WireFormat.Mac(request.SrcMac)), EtherType = EthernetType.None },
				new IpV4Layer { Source = new IpV4Address(WireFormat.BE(module.IpBytes, 0)), CurrentDestination = new IpV4Address(WireFormat.BE(request.SrcIp, 0)), Ttl = 64 },
				new UdpLayer { SourcePort = request.DstPort, DestinationPort = request.SrcPort, CalculateChecksumValue = true },
				new PayloadLayer { Data = new Datagram(payload) }).Build(DateTime.Now);
			Wire.SendPacket(packet);
		}

		void SendRaw(Module module, byte[] dstMac, ushort etherType, byte[] payload)
		{
			var packet = new PacketBuilder(
				new EthernetLayer { Source = new MacAddress(WireFormat.Mac(module.Mac)), Destination = new MacAddress(WireFormat.Mac(dstMac)), EtherType = (EthernetType)etherType },
				new PayloadLayer { Data = new Datagram(payload) }).Build(DateTime.Now);
			Wire.SendPacket(packet);
		}

		static void Log(Module module, string text) => Console.WriteLine($"{module.Serial} {text}");
	}
}
