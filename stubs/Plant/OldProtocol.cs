// Stand-in for the field modules (the "plant"): the answers to the old request layout (operation
// in byte 0, payload length in byte 3, session in 4-7, serials big-endian) and to the CFG tags.
using System;
using System.Linq;
using System.Text;
using AlviZo;

namespace Plant
{
	partial class ModulePlant
	{
		void HandleRequest(Module m, Frame f)
		{
			byte[] req = f.Payload;
			var op = (UDP_OPERATION)req[0];
			uint serialAt8 = req.Length >= 12 ? WireFormat.BE(req, 8) : 0;
			uint serialAt12 = req.Length >= 16 ? WireFormat.BE(req, 12) : 0;

			switch (op)
			{
				case UDP_OPERATION.PACKET_PING_ALL_REQUEST:
					Log(m, $"{op} {(f.IsBroadcast ? "broadcast" : "unicast")}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_PING_RESPONSE, req, m.Describe(), m.PacketFlags));
					break;

				case UDP_OPERATION.PACKET_SET_IP_SERIAL when serialAt8 == m.Serial && req.Length >= 25:
					m.Ip = string.Join(".", req[12..16]);
					m.Mask = string.Join(".", req[16..20]);
					m.Gateway = string.Join(".", req[20..24]);
					m.FirstLast = req[24];
					Log(m, $"{op} {m.Ip} {m.Mask} {m.Gateway} first/last {m.FirstLast}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_SET_RESPONSE, req, m.Describe(), m.PacketFlags));
					break;

				case UDP_OPERATION.PACKET_SET_FIRST_LAST when serialAt8 == m.Serial && req.Length >= 25:
					m.FirstLast = req[24];
					Log(m, $"{op} {m.FirstLast}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_SET_FIRST_LAST_RESP, req, m.Describe(), m.PacketFlags));
					break;

				case UDP_OPERATION.PACKET_SET_CLEAR_DHCP when req.Length >= 16:
					m.LockBits = req[15] != 0 ? m.LockBits | 0x20 : m.LockBits & ~0x20u;
					Log(m, $"{op} {req[15]}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_SET_CLEAR_DHCP_RESP, req, req[8..16]));
					break;

				case UDP_OPERATION.PACKET_LOCK_PLC_MODE:
					m.LockBits = req[^1] != 0 ? m.LockBits | 0x10 : m.LockBits & ~0x10u;
					Log(m, $"{op} {req[^1]}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_LOCK_PLC_MODE_RESPONSE, req, req[8..]));
					break;

				case UDP_OPERATION.PACKET_READ_LOCK_BITS when !m.OldFirmware:
				{
					var bits = new byte[8];
					WireFormat.PutBE(bits, 4, m.LockBits);
					Log(m, $"{op} 0x{m.LockBits:X2}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE, req, bits));
					break;
				}

				case UDP_OPERATION.PACKET_READ_LOCK_BITS_OLD:
				{
					var bits = new byte[8];
					bits[7] = (byte)((m.LockBits >> 4) & 1);
					Log(m, $"{op} {bits[7]}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE_OLD, req, bits));
					break;
				}

				case UDP_OPERATION.PACKET_LOCK_ERSC:
					m.Locked = req[^1] == 3;
					Log(m, $"LOCK {(m.Locked ? "on" : "off")}");
					break;

				case UDP_OPERATION.PACKET_GO_RESET:
					Log(m, req[^1] == 0x40 ? "UPGRADE" : "RESET");
					break;

				case UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA when serialAt12 == m.Serial:
					Log(m, $"{op}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA_RESP, req, m.ProcessData.ToArray()));
					break;

				case UDP_OPERATION.PACKET_UDP_GET_PROFINET_NAME when serialAt12 == m.Serial:
				{
					byte[] name = Encoding.UTF8.GetBytes(m.ProfinetName);
					var data = new byte[4 + name.Length];
					data[0] = (byte)name.Length;
					name.CopyTo(data, 4);
					Log(m, $"{op} \"{m.ProfinetName}\"");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_UDP_GET_PROFINET_NAME_RESP, req, data));
					break;
				}

				case UDP_OPERATION.PACKET_GET_FUNCTIONS_REQT when serialAt12 == m.Serial:
				{
					const int RECORD = 34;
					var data = new byte[m.Functions.Count * RECORD];
					for (int i = 0; i < m.Functions.Count; i++)
					{
						byte[] name = Encoding.ASCII.GetBytes(m.Functions[i].Name);
						Array.Copy(name, 0, data, i * RECORD, Math.Min(20, name.Length));
						for (int v = 0; v < 7; v++)
							BitConverter.GetBytes(m.Functions[i].Values[v]).CopyTo(data, i * RECORD + 20 + 2 * v);
					}
					Log(m, $"{op} {m.Functions.Count}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_GET_FUNCTIONS_RESP, req, data));
					break;
				}

				case UDP_OPERATION.PACKET_GRAPH_REQUEST:
				{
					var answer = Answer(UDP_OPERATION.PACKET_GRAPH_RESPONSE, req, Array.Empty<byte>());
					answer[1] = (byte)(m.TraceRunning ? 1 : 0); // 1: a trace is running already
					m.TraceRunning = true;
					Log(m, $"{op} {answer[1]}");
					Reply(m, f, answer);
					break;
				}

				case UDP_OPERATION.PACKET_UDP_GET_SOURCE_MAC when serialAt12 == m.Serial:
					Log(m, $"{op} {WireFormat.Mac(f.SrcMac)}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_UDP_GET_SOURCE_MAC_RESP, req, f.SrcMac.Select(b => (byte)(b ^ 0xDB)).ToArray()));
					break;

				case UDP_OPERATION.PACKET_UDP_AUTO_CONFIG when serialAt12 == m.Serial && req.Length >= 22:
					Log(m, $"{op} to {WireFormat.BE(req, 16)} fromLeft {req[20]} toLeft {req[21]}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_UDP_AUTO_CONFIG_RESP, req, req[8..16]));
					break;

				case UDP_OPERATION.PACKET_UDP_REPLACE when serialAt12 == m.Serial:
					Log(m, $"{op}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_UDP_REPLACE_RESP, req, req[8..16]));
					break;

				case UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT when serialAt12 == m.Serial && !m.OldFirmware:
					m.FactoryDefault();
					Log(m, $"{op}");
					Reply(m, f, Answer(UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT_RESP, req, req[8..16]));
					break;

				case UDP_OPERATION.PACKET_DISCOVER_ON_LEFT when serialAt8 == m.Serial:
				case UDP_OPERATION.PACKET_DISCOVER_ON_RIGHT when serialAt8 == m.Serial:
				{
					var buddies = op == UDP_OPERATION.PACKET_DISCOVER_ON_LEFT ? m.Left : m.Right;
					var data = new byte[4 + 4 * buddies.Count];
					WireFormat.PutBE(data, 0, m.Serial);
					for (int i = 0; i < buddies.Count; i++) WireFormat.PutBE(data, 4 + 4 * i, buddies[i]);
					Log(m, $"{op} {string.Join(",", buddies)}");
					Reply(m, f, Answer(op + 8, req, data));
					break;
				}
			}
		}

		const byte OLD_RAW_PROTOCOL = 128;
		const byte RAW_FACTORY_DEFAULT = 77;

		/// <summary>
		/// Raw frames of the old protocol: EtherType 128, operation; the payload from byte 14 holds
		/// the module's serial at 10-13. The answer is a raw frame with the response operation
		/// (request + 1) and the request's payload.
		/// </summary>
		void HandleRaw(byte[] frame, byte[] srcMac, byte[] dstMac)
		{
			byte[] payload = frame[14..];
			if (payload.Length < 14) return;
			foreach (var m in Modules.Where(m => m.Mac.SequenceEqual(dstMac) || dstMac.All(b => b == 0xFF)).ToList())
			{
				if (WireFormat.BE(payload, 10) != m.Serial || frame[13] != RAW_FACTORY_DEFAULT) continue;
				m.FactoryDefault();
				Log(m, "RAW PACKET_FACTORY_DEFAULT");
				SendRaw(m, srcMac, (ushort)(OLD_RAW_PROTOCOL << 8 | RAW_FACTORY_DEFAULT + 1), payload);
			}
		}

		/// <summary>Header of an old-layout answer: operation, flags, payload length, the request's session.</summary>
		static byte[] Answer(UDP_OPERATION op, byte[] req, byte[] payload, byte flags = 0)
		{
			var answer = new byte[8 + payload.Length];
			answer[0] = (byte)op;
			answer[2] = flags;
			answer[3] = (byte)payload.Length;
			Array.Copy(req, 4, answer, 4, 4);
			payload.CopyTo(answer, 8);
			return answer;
		}

		/// <summary>
		/// CFG tags: session 0-1, operation 2, address 8-9, length or bit number 10-11, value from 12.
		/// The answer echoes the session, has 0x40 | operation in byte 2 (0x80 | operation when the
		/// address is outside the map), the data length in 4-5 and the data from 8.
		/// </summary>
		void HandleTags(Module m, Frame f)
		{
			byte[] req = f.Payload;
			if (req.Length < 12) return;
			var op = (UDP_OPERATION)req[2];
			int address = BitConverter.ToUInt16(req, 8);
			int arg = BitConverter.ToUInt16(req, 10);
			byte[] data = Array.Empty<byte>();
			bool ok = true;

			switch (op)
			{
				case UDP_OPERATION.PACKET_CFG_READ_TAGS:
					ok = address + arg <= m.Cfg.Length;
					if (ok) data = m.Cfg[address..(address + arg)];
					break;
				case UDP_OPERATION.PACKET_CFG_WRITE_TAG:
					ok = address + arg <= m.Cfg.Length && req.Length >= 12 + arg;
					if (ok) Array.Copy(req, 12, m.Cfg, address, arg);
					break;
				case UDP_OPERATION.PACKET_CFG_SET_BIT:
				case UDP_OPERATION.PACKET_CFG_CLEAR_BIT:
					ok = address + arg / 8 < m.Cfg.Length;
					if (ok && op == UDP_OPERATION.PACKET_CFG_SET_BIT) m.Cfg[address + arg / 8] |= (byte)(1 << (arg % 8));
					else if (ok) m.Cfg[address + arg / 8] &= (byte)~(1 << (arg % 8));
					break;
				default:
					return;
			}

			var answer = new byte[8 + data.Length];
			answer[0] = req[0];
			answer[1] = req[1];
			answer[2] = (byte)((ok ? 0x40 : 0x80) | (int)op);
			BitConverter.GetBytes((ushort)data.Length).CopyTo(answer, 4);
			data.CopyTo(answer, 8);
			Log(m, $"{op} {address} {arg} {(ok ? "ok" : "refused")}");
			Reply(m, f, answer);
		}
	}
}
