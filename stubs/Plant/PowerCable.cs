// Stand-in for the field modules (the "plant"): the answers to the power-cable protocol. A request
// is 18, 83, the session (2-3), the target's serial (4-7, little-endian, 0xFFFFFFFF: any), the
// command id and variant (8-9), version << 11 | length (10-11) and the payload from 12. An answer
// is 18, 84, the session, the answering serial, the command, version/length and its payload.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant
{
	partial class ModulePlant
	{
		const uint ANY = 0xFFFFFFFF;
		const byte NOT_ON_ONE_CABLE = 0x01;

		void HandlePowerCable(Frame f, IEnumerable<Module> receivers)
		{
			byte[] req = f.Payload;
			uint target = BitConverter.ToUInt32(req, 4);
			byte command = req[8], variant = req[9];
			int length = (req[10] | req[11] << 8) & 0x7FF;

			if (command == 4) // new measurement: the measured module answers
			{
				Measure(f, receivers, BitConverter.ToUInt32(req, 12), BitConverter.ToUInt32(req, 16), BitConverter.ToUInt16(req, 20));
				return;
			}

			foreach (var m in receivers.Where(m => (target == ANY || m.Serial == target) && !m.Mute))
			{
				switch (command, variant)
				{
					case (1, 1):
					{
						var serials = Modules.Where(other => other.Cable == m.Serial && other != m).Select(other => other.Serial).ToList();
						Log(m, $"GET_MODULES_FOR_GATEWAY {string.Join(",", serials)}");
						PowerCableAnswer(m, f, serials.SelectMany(BitConverter.GetBytes).ToArray());
						continue;
					}
					case (3, 0):
					{
						var answer = new byte[4];
						answer[0] = 1;
						BitConverter.GetBytes(m.InternalDelay).CopyTo(answer, 2);
						Log(m, $"SELF_CALIBRATE 0x{BitConverter.ToUInt16(req, 12):X4} -> {m.InternalDelay}");
						PowerCableAnswer(m, f, answer);
						continue;
					}
					case (1, 0): Log(m, "DISABLE_TX"); break;
					case (2, 0): Log(m, "ENABLE_TX"); break;
					case (5, 0): Log(m, $"SET_PARAM 0x{BitConverter.ToUInt16(req, 12):X4}=0x{BitConverter.ToUInt16(req, 14):X4}"); break;
					case (41, 0): Log(m, $"PLCA_ENABLE_DISABLE 0x{BitConverter.ToUInt16(req, 12):X4}"); break;
					case (42, 0) when length == 2: Log(m, $"PLCA_TOPOLOGY_INFO {req[12]}/{req[13]}"); break;
					case (42, 0) when length == 6: Log(m, $"PLCA {req[12]} totmr {req[13]} gap {req[14]} total {req[15]} position {req[16]} burst {req[17]}"); break;
					case (43, 0): Log(m, $"PLCA_CONFIGURE_TOTMR {req[12]}"); break;
					case (44, 0): Log(m, $"PLCA_CONFIGURE_BURST gap {req[12]} count {req[13]}"); break;
					case (9, 0): Log(m, $"AUTO_CONFIG_4ZONE {BitConverter.ToUInt16(req, 12)} {BitConverter.ToUInt16(req, 14)} {req[16]}"); break;
					default: continue;
				}
				PowerCableAnswer(m, f, new byte[] { 1 });
			}
		}

		/// <summary>
		/// The impulses between two modules on one gateway's cable: the inverse of the library's
		/// conversion for that reference (a gateway of subtype 81 by its internal delay, any other
		/// module by the pulse count).
		/// </summary>
		void Measure(Frame f, IEnumerable<Module> receivers, uint referenceSerial, uint measuredSerial, ushort pulses)
		{
			var measured = receivers.FirstOrDefault(m => m.Serial == measuredSerial);
			var reference = Modules.FirstOrDefault(m => m.Serial == referenceSerial);
			if (measured == null || measured.Mute) return;

			if (reference == null || reference.Cable == 0 || reference.Cable != measured.Cable)
			{
				Log(measured, $"NEW_MEASURMENT from {referenceSerial} refused");
				PowerCableAnswer(measured, f, new byte[] { 0, NOT_ON_ONE_CABLE });
				return;
			}

			double meters = Math.Abs(measured.Distance - reference.Distance);
			double impulses = reference.Subtype == 81
				? 1e6 / (meters * 10.7 + 1e6 / reference.InternalDelay + 173)
				: 40.0 * pulses / (meters * 12 / 1.1 + 160);
			var count = (ushort)Math.Round(impulses);

			var answer = new byte[4];
			answer[0] = 1;
			BitConverter.GetBytes(count).CopyTo(answer, 2);
			Log(measured, $"NEW_MEASURMENT from {referenceSerial} {meters} m -> {count}");
			PowerCableAnswer(measured, f, answer);
		}

		void PowerCableAnswer(Module m, Frame request, byte[] payload)
		{
			var answer = new byte[12 + payload.Length];
			answer[0] = 18;
			answer[1] = 84;
			answer[2] = request.Payload[2];
			answer[3] = request.Payload[3];
			BitConverter.GetBytes(m.Serial).CopyTo(answer, 4);
			answer[8] = request.Payload[8];
			answer[9] = request.Payload[9];
			BitConverter.GetBytes((ushort)(1 << 11 | payload.Length)).CopyTo(answer, 10);
			payload.CopyTo(answer, 12);
			Reply(m, request, answer);
		}
	}
}
