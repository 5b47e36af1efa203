// Stand-in for the field modules (the "plant"): one simulated module and its state, as the
// scenario file gives it. Nothing here is the modules' real firmware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AlviZo.Nodes;

namespace Plant
{
	public class Function
	{
		public string Name { get; set; }
		/// <summary>Type, bit length, register, bit offset, min, max, customer.</summary>
		public ushort[] Values { get; set; } = new ushort[7];
	}

	public class Module
	{
		public uint Serial { get; set; }
		public string Ip { get; set; }
		public string Mask { get; set; } = "255.255.255.0";
		public string Gateway { get; set; } = "0.0.0.0";
		public byte Subtype { get; set; }
		public List<byte> Fw { get; set; } = new List<byte> { 0, 0 };
		public byte FirstLast { get; set; }
		public uint LockBits { get; set; }
		public bool Locked { get; set; }
		public string ProfinetName { get; set; } = "";
		public List<Function> Functions { get; set; } = new List<Function>();
		public List<byte> ProcessData { get; set; } = new List<byte>();
		public List<uint> Left { get; set; } = new List<uint>();
		public List<uint> Right { get; set; } = new List<uint>();
		/// <summary>Firmware without the UDP factory default and the new lock-bits read.</summary>
		public bool OldFirmware { get; set; }

		/// <summary>Power cable: the serial of the gateway whose cable the module sits on (the gateway's
		/// own serial for the gateway), 0 for none; the distance along it from the gateway, in metres.</summary>
		public uint Cable { get; set; }
		public double Distance { get; set; }
		/// <summary>What a self-calibration reports, and what the gateway's measurements rest on.</summary>
		public ushort InternalDelay { get; set; } = 80;
		/// <summary>Never answers on the power-cable protocol.</summary>
		public bool Mute { get; set; }

		public byte[] Cfg { get; } = new byte[256];
		public bool TraceRunning { get; set; }

		public byte[] Mac => ISNode.GetMACAddrOf(Serial).GetAddressBytes();
		public byte[] IpBytes => IPAddress.Parse(Ip).GetAddressBytes();

		/// <summary>Bit 7: network locked; bit 3: PLC lock (lock bit 4).</summary>
		public byte PacketFlags => (byte)((Locked ? 0x80 : 0) | ((LockBits & 0x10) != 0 ? 0x08 : 0));

		/// <summary>The 20 bytes of a discovery answer: serial, IP, mask, gateway, first/last, subtype, firmware.</summary>
		public byte[] Describe()
		{
			var data = new byte[20];
			WireFormat.PutBE(data, 0, Serial);
			IpBytes.CopyTo(data, 4);
			IPAddress.Parse(Mask).GetAddressBytes().CopyTo(data, 8);
			IPAddress.Parse(Gateway).GetAddressBytes().CopyTo(data, 12);
			data[16] = FirstLast;
			data[17] = Subtype;
			data[18] = Fw[0];
			data[19] = Fw[1];
			return data;
		}

		/// <summary>Back to the factory configuration; the address stays.</summary>
		public void FactoryDefault()
		{
			FirstLast = 0;
			LockBits = 0;
			Locked = false;
			ProfinetName = "";
			Array.Clear(Cfg);
		}

		public override string ToString() => $"{Serial}";
	}

	static class WireFormat
	{
		public static uint BE(byte[] data, int idx) => (uint)(data[idx] << 24 | data[idx + 1] << 16 | data[idx + 2] << 8 | data[idx + 3]);

		public static void PutBE(byte[] data, int idx, uint value)
		{
			data[idx] = (byte)(value >> 24);
			data[idx + 1] = (byte)(value >> 16);
			data[idx + 2] = (byte)(value >> 8);
			data[idx + 3] = (byte)value;
		}

		public static string Mac(byte[] mac) => string.Join(":", mac.Select(b => $"{b:X2}"));
	}
}
