/*
 * Represents one network adapter of the PC as an endpoint that finds the modules reachable through
 * it and runs operations on them. Discover broadcasts a ping-all request several times and reads
 * answers until the line goes quiet. It then merges the answers into Nodes by serial number and
 * drops nodes that neither answered nor, optionally, replied to a unicast retry. Factory default,
 * replace, auto-config and buddy lookup build their UDP requests through BuildNodeMessage and hand
 * them to the base DoOperation and GetResult. For firmware without the UDP form, factory default
 * falls back to a raw Ethernet frame; its answer comes back through ProcessRcvRAWBuffer via the
 * shared RawRequests list.
 */
using AlviZo.Nodes;
using AlviZo.Online;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Torvitor;
using static Torvitor.Logger;

namespace AlviZo
{
	/// <summary>
	/// One network adapter of the PC and the modules discovered on its wire.
	/// </summary>
	public class NetworkDevice : ISCommunicator
	{
		public enum TopologyErrCode
		{
			OK,
			FAILED,
			CANCELED,
			BIND_TO_55555_FAILED
		}

		internal static readonly object _startLock = new object();

		/// <summary>
		/// Broadcasts of one discovery run; answers are read until none came for DISCOVER_QUIET_MS.
		/// </summary>
		private const int DISCOVER_BROADCASTS = 3;
		private const int DISCOVER_QUIET_MS = 300;

		public NetworkInterface NetwInterface { get; set; }
		public IPv4Addressation MainIPAddr { get; set; }

		public string Name => NetwInterface.Name;
		public string StrIPAddress => MainIPAddr.StrIP;
		public PhysicalAddress MACAddr => NetwInterface.GetPhysicalAddress();
		/// <summary>
		/// Each address byte becomes two upper-case hex digits joined by colons, so bytes 0A 1B 2C
		/// 3D 4E 5F give "0A:1B:2C:3D:4E:5F"; an address with no bytes gives an empty string.
		/// </summary>
		public string SourceMAC => string.Join(":", MACAddr.GetAddressBytes().Select(b => $"{b:X2}"));

		public SafeList<NodeLocal> Nodes { get; private set; } = new SafeList<NodeLocal>();
		public override IEnumerable<ISNode> NodesOnEP => Nodes;
		public override bool IsVPN => false;
		internal override IPAddress LocalIPAddrToDiscoverOn => MainIPAddr.IPAddr;

		public override string StrID => $"Adapter {Name} on {StrIPAddress}";
		public override string FullDescription => $"Adapter {Name}, MAC {SourceMAC}, IP {StrIPAddress}";

		protected override int OPER_TIMEOUT => 1000;
		protected override int OPER_TIMEOUT_BIGGER_DATA => 2000;
		protected override int OPER_TIMEOUT_TAGS => 500;
		protected override int OPER_TIMEOUT_PWRCABLE_MEASUREMENT => 500;

		private IUDPCommunicator _communicator;
		protected override IUDPCommunicator Communicator => _communicator ??= ISMaster.Current.GetMainCommunicator(this);

		/// <summary>
		/// The communicator is dropped with the stop, so the next start makes a new one for the
		/// current address (and for capture when it has become available since).
		/// </summary>
		public override void Stop()
		{
			base.Stop();
			_communicator = null;
		}

		#region IP addresses

		public SafeList<IPv4Addressation> IPAddressesList { get; private set; } = new SafeList<IPv4Addressation>();
		public SafeList<IPv4Addressation> AddedIPAddresses { get; private set; } = new SafeList<IPv4Addressation>();
		public IEnumerable<IPv4Addressation> IPAddresses => IPAddressesList;
		public bool IsDHCP_AnytimeDuringRun { get; set; }
		public bool IsDNS_DHCP_AnytimeDuringRun { get; set; }

		public void RefreshIPAddresses()
		{
			// With an OS shell present, the shell fills IPAddressesList and this method adds
			// nothing itself. Without one, MainIPAddr is put first only if no entry already has
			// the same numeric address, so repeated calls add it once.
			if (OSShell.Instance != null)
			{
				OSShell.Instance.RefreshIPAddresses(this);
				return;
			}

			if (!IPAddressesList.Exists(addr => addr.IPAddrDword == MainIPAddr.IPAddrDword))
				IPAddressesList.Insert(0, MainIPAddr);
		}

		/// <summary>
		/// Any of the adapter's addresses may qualify, not only MainIPAddr, so a node still counts
		/// when only a secondary address is connectable to it.
		/// </summary>
		internal bool IsConnectableTo(NodeLocal node) => IPAddresses.Any(addr => addr.IsConnectableTo(node.IPv4Address));

		/// <summary>
		/// Returns false with a null index when the two addresses are directly connectable; only
		/// otherwise does it return true with this adapter's IPv4 interface index.
		/// </summary>
		public override bool GetRouteIdx(IPv4Addressation my_ip, IPv4Addressation other_ip, out uint? idx)
		{
			idx = null;
			if (my_ip.IsConnectableTo(other_ip)) return false;

			idx = (uint)NetwInterface.GetIPProperties().GetIPv4Properties().Index;
			return true;
		}

		#endregion

		#region Enable / disable

		public bool IsEnabledInApp { get; private set; } = true;
		public bool IsDisabledInApp => !IsEnabledInApp;

		public bool Enable()
		{
			// Comparing the null-conditional call with true makes both a missing shell and a
			// failed call return false and leave IsEnabledInApp unchanged, so the flag only
			// follows a successful switch.
			if (OSShell.Instance?.EnableInterface(Name) != true) return false;
			IsEnabledInApp = true;
			return true;
		}

		public bool Disable()
		{
			if (OSShell.Instance?.DisableInterface(Name) != true) return false;
			IsEnabledInApp = false;
			return true;
		}

		#endregion

		#region Power cable

		public Dictionary<NodeLocal, IEnumerable<NodeLocal>> PowerCableModulesMap { get; private set; } = new Dictionary<NodeLocal, IEnumerable<NodeLocal>>();

		/// <summary>
		/// A new dictionary is built on every read, so changes to it do not reach
		/// PowerCableModulesMap; the value sequences are the same objects, not copies.
		/// </summary>
		internal override Dictionary<ISNode, IEnumerable<ISNode>> PowerCableISNodesMap =>
			PowerCableModulesMap.ToDictionary(kvp => (ISNode)kvp.Key, kvp => (IEnumerable<ISNode>)kvp.Value);

		internal override void SetGatewayModules(ISNode gateway, IReadOnlyList<ISNode> modules)
		{
			// Only local nodes are stored: a gateway of another type is ignored, other module
			// types are filtered out, and a second call for the same gateway replaces its list.
			if (gateway is NodeLocal gw)
				PowerCableModulesMap[gw] = modules.OfType<NodeLocal>().ToList();
		}

		#endregion

		#region Discovery

		/// <summary>
		/// Runs one blocking discovery on this adapter and keeps Nodes in step with the modules
		/// that answer. paddingBroadcastsMS is the pause between broadcasts. The request is also
		/// added to requestGroup and is not removed from it here.
		/// </summary>
		internal void Discover(int paddingBroadcastsMS, UdpRequestGroup requestGroup)
		{
			UdpRequest request = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_PING_ALL_REQUEST);
			if (request == null) return;
			request.WaitForMultipleAnswers = true;

			// The shared counter gives every run, on any adapter and thread, its own ID; each node
			// confirmed in this run is stamped with it.
			int discoverID = Interlocked.Increment(ref ISMaster.Current.DevDiscoverID);
			var seen = new HashSet<NodeLocal>();

			// The request is registered before Start and the first send, and finally takes it out
			// again, so it does not stay registered after an exception.
			UdpRequests.Add(request);
			requestGroup.Requests.Add(request);
			try
			{
				Start();

				for (int i = 0; i < DISCOVER_BROADCASTS; i++)
				{
					// The pause falls only between sends: with paddingBroadcastsMS 50, three
					// broadcasts take two pauses, 100 ms in all.
					if (i > 0) Thread.Sleep(paddingBroadcastsMS);
					SendRequest(Networking.BROADCAST, request);
				}

				request.StartTimeoutMeasurement();
				// The queue is polled with 2 ms sleeps while neither quiet check holds. Once one
				// reports silence (OPER_TIMEOUT of 1000 ms, or DISCOVER_QUIET_MS of 300 ms),
				// collection stops and the list is reconciled.
				while (!request.HasNotReceivedAnythingFor(OPER_TIMEOUT) && !request.HasNotReceivedSince(DISCOVER_QUIET_MS))
				{
					if (!request.ReadQueue.TryDequeue(out ReceivedUdpPacketThroughNetworkEndpoint rcv))
					{
						Thread.Sleep(2);
						continue;
					}

					byte[] buffer = rcv.UdpPacket.Buffer;
					// Byte 0 is the operation code and 8 bytes the shortest header, so short
					// packets and anything other than a ping response are skipped.
					if (buffer.Length < 8 || buffer[0] != (byte)UDP_OPERATION.PACKET_PING_RESPONSE) continue;

					var node = new NodeLocal(rcv.UdpPacket.MACSource, buffer);
					// Answers are matched by serial number. A module answering all three
					// broadcasts yields three packets: the first adds or refreshes the node, the
					// later ones refresh it again, and the set records it once.
					var existing = Nodes.FirstOrDefault(n => n.NodeSerialNumber == node.NodeSerialNumber);
					if (existing == null)
					{
						MainLogger.Info($"Discovered {node.FullDescription} on {StrID}");
						Nodes.Add(node);
					}
					else
					{
						existing.Refresh(node);
						// The stored node, not the freshly parsed one, is stamped and marked seen,
						// so the set holds the same objects as Nodes.
						node = existing;
					}

					node.DiscoverID = discoverID;
					seen.Add(node);
				}

				// Copied with ToList because both this list and Nodes lose entries in the steps
				// below.
				var notSeen = Nodes.Where(n => !seen.Contains(n)).ToList();
				if (notSeen.Any() && ISMaster.Current.CFG_DISCOVER_SEARCH_FOR_PREVIOUS)
				{
					// With CFG_DISCOVER_SEARCH_FOR_PREVIOUS set, silent nodes get a unicast retry;
					// each one that answers is stamped with this run's ID and kept, and the rest
					// are dropped below.
					foreach (var msg in DiscoverByUnicast(notSeen).Where(msg => msg.IsReceived))
					{
						var node = (NodeLocal)msg.Module;
						node.DiscoverID = discoverID;
						notSeen.Remove(node);
					}
				}

				foreach (var node in notSeen)
				{
					MainLogger.Info($"{node.FullDescription} is gone from {StrID}");
					Nodes.Remove(node);
				}
			}
			catch (Exception ex)
			{
				// An exception is logged and not rethrown; nodes already added or refreshed stay,
				// and any removal not yet done is skipped for this run.
				MainLogger.LogEx(ex);
			}
			finally
			{
				UdpRequests.Remove(request);
			}
		}

		#endregion

		#region Local node operations

		/// <summary>
		/// Nodes whose firmware lacks the UDP factory default are reset one at a time through
		/// FactoryDefaultRaw; the rest go out together in one DoOperation. The results list the UDP
		/// ones first, then the raw ones and build failures in input order: for A (raw), B (UDP)
		/// and C (no request built) the order is B, A, C.
		/// </summary>
		internal IEnumerable<ISNodeOperResult> FactoryDefault(IEnumerable<NodeLocal> nodes)
		{
			var results = new List<ISNodeOperResult>();
			var msgData = new List<ModuleSendUdpMsgData>();

			foreach (NodeLocal node in nodes)
			{
				if (!node.HasFWFunction(UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT))
				{
					results.Add(FactoryDefaultRaw(node));
					continue;
				}

				var msg = BuildNodeMessage(UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT, UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT_RESP, node);
				if (msg == null) results.Add(new(node, OPER_STATE.REQUEST_CREATION_FAILED));
				else msgData.Add(msg);
			}

			if (msgData.Any()) DoOperation(msgData);

			return msgData.Select(msg => GetResult(msg)).Concat(results).ToList();
		}

		/// <summary>
		/// The factory default of firmware without the UDP form, as a raw frame to the node's MAC.
		/// </summary>
		private ISNodeOperResult FactoryDefaultRaw(NodeLocal node)
		{
			IRawCommunicator raw = ISMaster.Current.GetRawCommunicator(this);
			// Without a raw communicator the old firmware cannot be reached here, so the node is
			// reported as needing a firmware upgrade.
			if (raw == null) return new(node, OPER_STATE.FW_UPGR_NEEDED);

			// The template is copied so it stays unchanged. On a little-endian host BitConverter
			// gives the serial low byte first, and Reverse puts it in network order: serial
			// 0x00012345 lands in bytes 10-13 as 00 01 23 45.
			byte[] data = ISMessages.MSG_IS_RAW_PAYLOAD.ToArray();
			Array.Copy(BitConverter.GetBytes(node.NodeSerialNumber), 0, data, 10, 4);
			Array.Reverse(data, 10, 4);

			var request = new RawRequest(node.MACAddr, RawRequest.OLD_IS_RAW_PROTOCOL_CODE,
				(byte)RAW_OPERATION.PACKET_FACTORY_DEFAULT, (byte)RAW_OPERATION.PACKET_FACTORY_DEFAULT_RESP, data);
			var msg = new ModuleSendRawMsgData(request, node, 3, OPER_TIMEOUT);

			// A failed Open returns before the request is registered, so no Close is due; after a
			// successful Open, finally closes the handle on every path.
			if (raw.Open(out UsageHandle handle) != NetworkManagementErrorCode.NONE) return new(node, OPER_STATE.REQUEST_NOT_SENT);

			RawRequests.Add(request);
			try
			{
				if (raw.SendRawRequest(request, msg.SendTimes) != NetworkManagementErrorCode.NONE) return new(node, OPER_STATE.REQUEST_NOT_SENT);

				// The answer is polled every 2 ms until it arrives or msg.Timeout has passed since
				// this point.
				request.StartTimeoutMeasurement();
				while (msg.ReceiveAndDequeue() == null && !request.HasEllapsedSinceStart(msg.Timeout)) Thread.Sleep(2);

				return new(node, msg.IsReceived ? OPER_STATE.OK : OPER_STATE.NOT_RECEIVED);
			}
			finally
			{
				RawRequests.Remove(request);
				raw.Close(handle);
			}
		}

		internal ISNodeOperResult Replace(NodeLocal node)
		{
			var msg = BuildNodeMessage(UDP_OPERATION.PACKET_UDP_REPLACE, UDP_OPERATION.PACKET_UDP_REPLACE_RESP, node);
			if (msg == null) return new(node, OPER_STATE.REQUEST_CREATION_FAILED);

			DoOperation(msg);
			return GetResult(msg);
		}

		internal ISNodeOperResult AutoConfig(NodeLocal from, NodeLocal to, bool fromLeft, bool toLeft)
		{
			var msg = BuildNodeMessage(UDP_OPERATION.PACKET_UDP_AUTO_CONFIG, UDP_OPERATION.PACKET_UDP_AUTO_CONFIG_RESP, from);
			if (msg == null) return new(from, OPER_STATE.REQUEST_CREATION_FAILED);

			// The built request is patched in place: the target's serial goes big-endian into
			// bytes 16-19, and the two side flags go into bytes 20 and 21 as 1 or 0.
			byte[] data = msg.UdpRequest.Data;
			Array.Copy(BitConverter.GetBytes(to.NodeSerialNumber), 0, data, 16, 4);
			Array.Reverse(data, 16, 4);
			data[20] = (byte)(fromLeft ? 1 : 0);
			data[21] = (byte)(toLeft ? 1 : 0);

			DoOperation(msg);
			return GetResult(msg);
		}

		internal ISNodeOperResult GetLeftAndRightBuddies(NodeLocal node, List<uint> left, List<uint> right)
		{
			// Each message carries a callback that refills its list from the answer, and both go
			// out in one DoOperation. A side with no answer keeps the list as the caller passed
			// it, since only the callback clears it.
			var msgLeft = BuildNodeMessage(UDP_OPERATION.PACKET_DISCOVER_ON_LEFT, UDP_OPERATION.PACKET_DISCOVER_ON_LEFT_RESP, node, buffer => ReadBuddySerials(buffer, left));
			var msgRight = BuildNodeMessage(UDP_OPERATION.PACKET_DISCOVER_ON_RIGHT, UDP_OPERATION.PACKET_DISCOVER_ON_RIGHT_RESP, node, buffer => ReadBuddySerials(buffer, right));
			if (msgLeft == null || msgRight == null) return new(node, OPER_STATE.REQUEST_CREATION_FAILED);

			DoOperation(new[] { msgLeft, msgRight });

			// Serials with no matching node in Nodes are dropped, so LBuddy and RBuddy are the
			// first known node on each side, or null. ListBuddies is rebuilt even when an answer
			// failed.
			var leftNodes = left.Select(sn => Nodes.FirstOrDefault(n => n.NodeSerialNumber == sn)).Where(n => n != null).ToList();
			var rightNodes = right.Select(sn => Nodes.FirstOrDefault(n => n.NodeSerialNumber == sn)).Where(n => n != null).ToList();
			node.LBuddy = leftNodes.FirstOrDefault();
			node.RBuddy = rightNodes.FirstOrDefault();
			node.ListBuddies.Clear();
			node.ListBuddies.AddRange(leftNodes.Concat(rightNodes));

			ISNodeOperResult resultLeft = GetResult(msgLeft);
			// A failure on the left side is reported in preference to the right; the right result
			// only shows when the left one was OK.
			return resultLeft.Result != OPER_STATE.OK ? resultLeft : GetResult(msgRight);
		}

		/// <summary>
		/// A DISCOVER_ON_LEFT/RIGHT answer: after the header and the answering serial (8-11), the
		/// serials on that port, big-endian, up to the payload length in byte 3.
		/// </summary>
		private static void ReadBuddySerials(byte[] buffer, List<uint> serials)
		{
			serials.Clear();
			// The payload length counts from byte 8, so byte 3 = 12 gives end 20 and reads two
			// serials, at 12 and 16. The Min stops a length larger than the packet from reading
			// past its end. On a little-endian host, SwapEndianness turns each big-endian serial
			// into its value.
			int end = Math.Min(buffer.Length, 8 + buffer[3]);
			for (int idx = 12; idx + 4 <= end; idx += 4)
				serials.Add(BitConverter.ToUInt32(buffer, idx).SwapEndianness());
		}

		private ModuleSendUdpMsgData BuildNodeMessage(UDP_OPERATION operation, UDP_OPERATION rcvCode, NodeLocal node, Action<byte[]> onReceived = null)
		{
			UdpRequest request = ISMessages.BuildUDPRequest(operation, node);
			if (request == null) return null;

			return new ModuleSendUdpMsgData(rcvCode, node, request, 1, OPER_TIMEOUT, onReceived)
			{
				SendViaPCAP = node.HasDuplicatedIPOnPCEndpoint,
			};
		}

		#endregion

		#region Raw frames

		private SafeList<RawRequest> RawRequests { get; } = new SafeList<RawRequest>();

		/// <summary>
		/// A frame of the old raw protocol (EtherType bytes 12-13) from the MAC of a pending
		/// request with that answer code is handed to it, payload from byte 14.
		/// </summary>
		public void ProcessRcvRAWBuffer(byte[] frame)
		{
			// Only byte 12 of the EtherType is checked against the protocol code, and byte 13
			// carries the answer operation. Frames that match no pending request are dropped, and
			// when several requests match, only the first one found gets the payload.
			if (frame == null || frame.Length < 14 || frame[12] != RawRequest.OLD_IS_RAW_PROTOCOL_CODE) return;

			var source = new PhysicalAddress(frame.AsSpan(6, 6).ToArray());
			RawRequest request = RawRequests.FirstOrDefault(req => req.RcvCode == frame[13] && req.MACAddrDst.Equals(source));

			request?.EnqueueResponse(frame.AsSpan(14).ToArray());
		}

		#endregion
	}
}
