using Torvitor;
using AlviZo.Nodes;
using AlviZo.Topology;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlviZo
{
	/// <summary>
	/// Responsible for the interface with nodes. Performs the underlying UDP operations and defines the higher-level functions.
	///
	/// Enpoint dependent operations (the latter) should not depend on the selected IUDPCommunicator (i.e. whether the communication is over PCAP or standard WINSOCK).
	/// They should use the Network Management Protocol (NMP) to communicate with the nodes.
	/// </summary>
	public abstract class ISCommunicator
	{
		#region Abstract members


		internal abstract IPAddress LocalIPAddrToDiscoverOn { get; }

		protected abstract IUDPCommunicator Communicator { get; }


		public abstract string StrID { get; }

		public abstract string FullDescription { get; }

		


		/// <summary>
		/// The relative time to wait on the response of an operation.
		/// </summary>
		protected abstract int OPER_TIMEOUT { get; }

		/// <summary>
		/// The relative time to wait on the response of an operation that involves bigger data, usually upgrading the firmware.
		/// </summary>
		protected abstract int OPER_TIMEOUT_BIGGER_DATA { get; }

		/// <summary>
		/// The relative time to wait on the response of an operation over CFG protocol.
		/// </summary>
		protected abstract int OPER_TIMEOUT_TAGS { get; }


		/// <summary>
		/// The relative time to wait on the response of an operation for measuring the power cable impulses.
		/// </summary>
		protected abstract int OPER_TIMEOUT_PWRCABLE_MEASUREMENT { get; }


		/// <summary>
		/// An enumerable list of the nodes on the endpoint.
		/// </summary>
		public abstract IEnumerable<ISNode> NodesOnEP { get; }

		/// <summary>
		/// A dictionary containing a list of powercable nodes mapped to specific slave node that belongs to a PC on the same network as the master is on.
		/// TorvitorSuite has the notion that each gateway knows of its connected slave nodes. 
		/// If the TorvitorMaster is connected directly to the qualified slave nodes, then there is no reason doing the slave discovery via any other PCs.
		/// </summary>
		internal abstract Dictionary<ISNode, IEnumerable<ISNode>> PowerCableISNodesMap { get; }


		#endregion Abstract members



		/// <inheritdoc cref="IUDPCommunicator.IsVPN"/>
		public abstract bool IsVPN { get; }

		/// <inheritdoc cref="IUDPCommunicator.GetRouteIdx(IPv4Addressation, IPv4Addressation)"/>
		public abstract bool GetRouteIdx(IPv4Addressation my_ip, IPv4Addressation other_ip, out uint? idx);




		/// <summary>
		/// Indicates whether pcap is present.
		/// </summary>
		public bool IsPCAP => Communicator?.IsPCAP ?? false;

		/// <summary>
		/// Indicates whether the communicator is started/running.
		/// </summary>
		public bool IsRunning => Communicator?.IsRunning ?? false;

		/// <summary>
		/// Things to do after processing the UDP buffer (if current received data is from port 55550)
		/// </summary>
		public Action<byte[], IPAddress, int, int, PhysicalAddress>? ProcessUDPDebug { get; set; }




		#region I/O operations

		/// <summary>
		/// Retritrieves the result of an operation.
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		internal ISNodeOperResult GetResult(ModuleSendUdpMsgData message, Func<ModuleSendUdpMsgData, bool>? IsApplied = null)
		{

			if (message.UdpRequest == null) return new(message.Module, OPER_STATE.REQUEST_CREATION_FAILED);

			if (message.SendViaPCAP)
			{
				if (Communicator?.IsPCAP == false)
				{
					if (message.Module?.HasDuplicatedIPOnPCEndpoint == true) return new(message.Module, OPER_STATE.DUPLICATED_IP_ADDR);
					return new(message.Module, OPER_STATE.PCAP_NEEDED);
				}
			}

			if (!message.UdpRequest.IsSent) return new(message.Module, OPER_STATE.REQUEST_NOT_SENT);
			if (!message.IsReceived) return new(message.Module, OPER_STATE.NOT_RECEIVED);

			if (IsApplied != null)
			{
				if (!IsApplied.Invoke(message)) return new(message.Module, OPER_STATE.NOT_APPLIED);
			}

			return new(message.Module, OPER_STATE.OK);

		}

		internal ISNodeOperResult GetResult(MultipleModulesSendUdpMsgData message, ISNode node)
		{
			if (message.UdpRequest == null) return new(node, OPER_STATE.REQUEST_CREATION_FAILED);

			if (message.ModulesPCAPNeeded.Contains(node))
			{
				if (Communicator?.IsPCAP == false)
				{
					if (node.HasDuplicatedIPOnPCEndpoint) return new(node, OPER_STATE.DUPLICATED_IP_ADDR);
					return new(node, OPER_STATE.PCAP_NEEDED);
				}
			}

			if (!message.ModulesRcvMap[node]) return new(node, OPER_STATE.NOT_RECEIVED);

			return new(node, OPER_STATE.OK);
		}


		/// <inheritdoc cref="NetworkEndPoint.DiscoverNetworkByUnicast(IPAddress)"/>
		internal IEnumerable<IISNode> DiscoverByUnicast(string ip)
		{
			UdpRequest? request = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_PING_ALL_REQUEST);
			if (request == null) return Enumerable.Empty<ISNode>();


			IPv4Addressation dst_ip = new(ip);
			NetworkEndPoint ep = new(null, dst_ip.IPAddr);

			SafeList<ISNode> nodes = new();
			Action<byte[]> cb = (buffer) =>
			{
				ISDummyNode node = new(buffer);
				ISNode? existing_module = nodes.FirstOrDefault(n => n.NodeSerialNumber == node.NodeSerialNumber);
				if (existing_module == null)
				{
					Logger.MainLogger.Info("Discovered unicast " + node.FullDescription + "!"); //info because building a map of slaves requires an efficient way of discovering the network
					nodes.Add(node);
				}
				else
				{
					existing_module.Refresh(node);
				}
			};


			ModuleSendUdpMsgData msgData = new(UDP_OPERATION.PACKET_PING_RESPONSE, ep, request, retries: 1, timeout: OPER_TIMEOUT, onReceived: cb);
			DoOperation(msgData);

			return nodes;
		}

		internal IEnumerable<ModuleSendUdpMsgData> DiscoverByUnicast(IEnumerable<ISNode> nodes)
		{
			List<ModuleSendUdpMsgData> msgData = new();
			foreach (ISNode node in nodes)
			{
				node.AreLockBitsRead = false;

				UdpRequest? request = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_PING_ALL_REQUEST);
				if (request != null)
				{
					Action<byte[]> cb = (buffer) =>
					{
						node.Refresh(new ISDummyNode(buffer));
						Logger.MainLogger.Info("Discovered unicast " + node.FullDescription + "!"); //info because building a map of slaves requires an efficient way of discovering the network
					};

					ModuleSendUdpMsgData node_msgData = new(UDP_OPERATION.PACKET_PING_RESPONSE, node, request, retries: 1, timeout: OPER_TIMEOUT, onReceived: cb);
					msgData.Add(node_msgData);
				}
			}

			DoOperation(msgData);

			foreach (var msg in msgData)
			{
				if (msg.Module != null)
				{
					msg.Module.IsDiscoveredByUnicast = msg.IsReceived;
				}
			}

			return msgData;
		}

		/// <summary>
		/// Sets the IP Address of slave nodes (named as modules). The sequency of the operation:
		/// 1. starts a measurement timer for each message, with <see cref="ISMessages.BuildUDPRequest(UDP_OPERATION, ISNode?)"/> producing the message itself
		/// 2. starts a receive timer, with awaits the response to this message from the expected node and sends the message to the node
		/// 3. when a check in 2 (in his subroutine, actually) passes, the message is considered received
		/// 4. a message is repeated, until the max repeats is reached, or until the message receives. The measurement timer is stopped when the messages is received
		/// 5. if the messages is with a timeout, the process is incomplete, or otherwise, the process is considered complete
		/// </summary>
		/// <param name="map"></param>
		/// <returns></returns>
		internal IEnumerable<ISNodeOperResult> SetIPs(IEnumerable<(ISNode module, IPv4Addressation ip)> map)
		{
			List<ModuleSendUdpMsgData> msgData = new();
			Dictionary<ISNode, IPv4Addressation> dict = new();
			int retries = map.Count() == 1 ? 3 : 2;
			int timeout = map.Count() == 1 ? 1800 : 5000;


			if (!IsVPN) OSShell.Instance?.ClearArpCache(null, null);

			List<ISNodeOperResult> errors = new();
			foreach ((ISNode module, IPv4Addressation ip) in map)
			{
				module.AreLockBitsRead = false;

				UdpRequest? request = ISMessages.BuildSetIPUdpRequest(module, ip);

				if (request == null)
				{
					errors.Add(new(module, OPER_STATE.REQUEST_CREATION_FAILED));
				}
				else
				{
					Action<byte[]> cb = (buffer) =>
					{
						ISDummyNode node = new(buffer);
						if (node.NodeSerialNumber != module.NodeSerialNumber)
						{
							Logger.MainLogger.Info($"Strange Set IP response for unknown module with serial {node.NodeSerialNumber} (expected for {module}) -> buffer: {string.Join(" ", buffer)}");
							return;
						}
						module.Refresh(node);
					};

					ModuleSendUdpMsgData msg = new(UDP_OPERATION.PACKET_SET_RESPONSE, module, request, retries, timeout, cb);
					if (!IsVPN) msg.CustomSendEndPoint = Networking.BROADCAST;
					msgData.Add(msg);
					dict[module] = ip;
				}
			}

			DoOperation(msgData);
			if (!IsVPN) OSShell.Instance?.ClearArpCache(null, null);

			// Verify that the node got the expected IP.
			return msgData
				.Select(msg => GetResult(msg, msg_check => msg_check.Module!.IPAddrDword == dict[msg_check.Module!].IPAddrDword))
				.Union(errors);
		}

		/// <summary>
		/// Sets sequential IP addresses to <i>nodes</i>. The method groups the provided nodes by their current ipaddress subnet.
		/// For each subnet, the method generates new ips for the nodes of that subnet (ordered by their mac address) and re-sets their
		/// ip dword to a corresponding value.
		/// </summary>
		/// <param name="nodes"></param>
		/// <returns></returns>
		internal IEnumerable<ISNodeOperResult> ReorderIPs(IEnumerable<ISNode> nodes)
		{
			List<(ISNode node, IPv4Addressation new_ip)> tuples = new();
			List<ISNode> overflow = new();
			foreach (var group in nodes.GroupBy(n => n.IPv4Address.SubnetDword))//make subnet address ignoring last byte of dword
			{
				uint base_ip = group.Key;
				int set_ip_counter = 20; // take addresses from x.x.x.20 to assign to nodes of the current subnet
				foreach (ISNode node in group)
				{

					if (set_ip_counter > 250)
						overflow.Add(node); // base subnet cannot accommodate that many nodes
					else
					{
						tuples.Add(new(node, IPv4Addressation.FromBigEndian((uint)(base_ip + set_ip_counter), node.IPv4Address.MaskDword, node.IPv4Address.GatewayDword)));
						set_ip_counter++; //continue to the next IP address base
					}
				}
			}


			while (overflow.Any())
			{
				int set_ip_counter = 20;
				uint subnetDword = !NodesOnEP.Any() ? 3232235520 /*192.168.0.X*/ : NodesOnEP.Min(n => n.IPv4Address.SubnetDword) & 0xffff_0000;
				while (NodesOnEP.Any(n => n.IPv4Address.SubnetDword == subnetDword))
				{
					subnetDword += 256;
				}

				if ((subnetDword & 0xff00) == 0xff00) break; // all possible subnets overflown


				for (int n = 0; n < overflow.Count; n++)
				{
					if (set_ip_counter > 250) break; //skip gateway ip
					ISNode node = overflow[n];

					tuples.Add(new(node, IPv4Addressation.FromBigEndian((uint)(subnetDword + set_ip_counter), node.IPv4Address.MaskDword, node.IPv4Address.GatewayDword)));

					overflow.RemoveAt(n);
					n--;

					set_ip_counter++;
				}
			}


			return SetIPs(tuples);
		}

		/// <summary>
		/// Locks, or unlocks, the configuration of a network.
		/// </summary>
		/// <param name="modules">The network's nodes</param>
		/// <param name="new_lock_state">the lock state; lock when true</param>
		/// <returns></returns>
		public IEnumerable<ISNodeOperResult> LockNetwork(IEnumerable<ISNode>? modules, bool new_lock_state)
		{
			byte[] lock_unlock_msg = new_lock_state ? ISMessages.MSG_LockERSC : ISMessages.MSG_UnlockERSC;

			var targets = modules ?? NodesOnEP;

			if (modules == null && !IsVPN)
				SendRequest(Networking.BROADCAST, UdpRequest.FireAndForgetRequest(lock_unlock_msg), 1);
			else
			{
				if (!targets.Any()) return Enumerable.Empty<ISNodeOperResult>();

				foreach (ISNode module in targets) SendRequest(module, UdpRequest.FireAndForgetRequest(lock_unlock_msg), 1); //1 fire and forget packet
			}

			Thread.Sleep(3000);

			return DiscoverByUnicast(targets).Select(msg => GetResult(msg, msg_check => (msg_check.Module!.PacketFlags & 0x80) == (new_lock_state ? 0x80 : 0)) /*PacketFlags bit 7 contains the info about the lock state*/);
		}

		internal IEnumerable<ISNodeOperResult> ReadLockBits(IEnumerable<ISNode> nodes)
		{
			foreach (var node in nodes)
			{
				node.AreLockBitsRead = false;
			}

			var firstResults = ReadLockBits(nodes, true);

			var lockBitsReadResults = firstResults.Where(result => result.Result == OPER_STATE.OK).ToList();

			foreach (var node in lockBitsReadResults.Select(m => m.Node))
			{
				node.AreLockBitsRead = true;
			}

			var lockBitsNotReadResults = firstResults.Where(result => result.Result != OPER_STATE.OK).ToList();

			if (!lockBitsNotReadResults.Any()) return lockBitsReadResults;

			var secondResults = ReadLockBits(lockBitsNotReadResults.Select(res => res.Node), false);

			foreach (var node in secondResults.Where(m => m.Result == OPER_STATE.OK).Select(m => m.Node))
			{
				node.AreLockBitsRead = true;
			}

			return secondResults.Union(lockBitsReadResults).OrderBy(result => result.Node.IPAddrDword);
		}

		private IEnumerable<ISNodeOperResult> ReadLockBits(IEnumerable<ISNode> modules, bool firstTry = true)
		{
			var lockbits_oper = firstTry ? UDP_OPERATION.PACKET_READ_LOCK_BITS : UDP_OPERATION.PACKET_READ_LOCK_BITS_OLD;
			var expectedRcvCode = firstTry ? UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE : UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE_OLD;
			int moduleCount = modules.Count();
			int timeout = moduleCount > 1 ? 1200 : OPER_TIMEOUT;
			int maxSendCount = moduleCount > 1 ? 1 : 3;

			UdpRequest? data = ISMessages.BuildUDPRequest(lockbits_oper);
			if (data == null) return modules.Select(m => new ISNodeOperResult(m, OPER_STATE.REQUEST_CREATION_FAILED));
			data.WaitForMultipleAnswers = true;

			Action<ISNode, byte[]> onRcvd = (module, buffer) =>
			{
				if (buffer.Length < 16)
				{
					Logger.MainLogger.Info($"Strange Read PLC Lock flag response is {buffer.Length} bytes, but expected 16?");
					return;
				}

				if (buffer[0] == (byte)UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE)
				{
					module.LockBits = buffer[12] | buffer[13] | buffer[14] | buffer[15];
				}
				else if (buffer[0] == (byte)UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE_OLD)
				{
					if ((buffer[15] & 0x01) == 0x01)
						module.LockBits |= (0x10);
					else
						module.LockBits &= ~(0x10); //0x10 - value to indicate the bit 4 0
				}
				else { /* unexpected response */ }
			};

			MultipleModulesSendUdpMsgData msgData = new(expectedRcvCode, modules, data, maxSendCount, timeout, onRcvd)
			{
				ModulesPCAPNeeded = modules.Where(item => item.HasDuplicatedIPOnPCEndpoint).ToList(),
			};

			DoOperation(msgData);

			return msgData.Modules.Select(node => GetResult(msgData, node));
		}


		internal IEnumerable<ISNodeOperResult> SetDHCP(IEnumerable<(ISNode module, bool state)> map)
		{
			List<ModuleSendUdpMsgData> msgData = new();
			int moduleCount = map.Count();
			int timeout = moduleCount > 1 ? 1200 : OPER_TIMEOUT;
			int maxSendCount = moduleCount > 1 ? 1 : 3;


			//i.e. module, desired state of DHCP
			Dictionary<ISNode, bool> dict = new();


			const long DHCP_LOCK_BITS_VALUE = 0x20;

			List<ISNodeOperResult> errors = new();
			foreach ((ISNode module, bool state) in map)
			{
				UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_SET_CLEAR_DHCP);
				if (data == null) errors.Add(new(module, OPER_STATE.REQUEST_CREATION_FAILED));
				else
				{
					data.Data[15] = (byte)(state ? 0x01 : 0x00);

					Action<byte[]> cb = (buffer) =>
					{
						module.LockBits = state ?
							module.LockBits | DHCP_LOCK_BITS_VALUE :
							module.LockBits & ~DHCP_LOCK_BITS_VALUE;//0x20 - value to indicate the bit 5 0
					};
					msgData.Add(new(UDP_OPERATION.PACKET_SET_CLEAR_DHCP_RESP, module, data, maxSendCount, timeout, cb)
					{
						SendViaPCAP = module.HasDuplicatedIPOnPCEndpoint,
					});
					dict[module] = state;
				}
			}

			DoOperation(msgData);

			// Check module state AND message liveness
			return msgData.Select(msg => GetResult(msg, msg_check => (msg_check.Module!.LockBits & DHCP_LOCK_BITS_VALUE) == (dict[msg_check.Module!] ? DHCP_LOCK_BITS_VALUE : 0)) /*0x20 - value to indicate the bit 5 0*/)
				.Union(errors);
		}

		internal IEnumerable<ISNodeOperResult> SetLockPLCMode(IEnumerable<(ISNode module, bool state)> map)
		{
			List<ModuleSendUdpMsgData> msgData = new();
			int moduleCount = map.Count();
			int timeout = moduleCount > 1 ? 1200 : OPER_TIMEOUT;
			int maxSendCount = moduleCount > 1 ? 1 : 3;

			Dictionary<ISNode, bool> dict = new();

			const long PLCLOCK_LOCK_BITS_VALUE = 0x10;

			List<ISNodeOperResult> errors = new();
			foreach ((ISNode module, bool state) in map)
			{
				module.AreLockBitsRead = false;

				UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_LOCK_PLC_MODE);
				if (data == null) errors.Add(new(module, OPER_STATE.REQUEST_CREATION_FAILED));
				else
				{
					data.Data[data.Data.Length - 1] = (byte)(state ? 0x01 : 0x00);

					Action<byte[]> cb = (buffer) =>
					{
						module.LockBits = state ?
							module.LockBits | PLCLOCK_LOCK_BITS_VALUE :
							module.LockBits & ~PLCLOCK_LOCK_BITS_VALUE;//0x10 - value to indicate the bit 4 0
					};

					msgData.Add(new(UDP_OPERATION.PACKET_LOCK_PLC_MODE_RESPONSE, module, data, maxSendCount, timeout, cb)
					{
						SendViaPCAP = module.HasDuplicatedIPOnPCEndpoint,
					});
					dict[module] = state;
				}
			}

			DoOperation(msgData);


			// Check module state AND message liveness
			return msgData.Select(msg => GetResult(msg, msg_check => (msg_check.Module!.LockBits & PLCLOCK_LOCK_BITS_VALUE) == (dict[msg_check.Module!] ? PLCLOCK_LOCK_BITS_VALUE : 0)) /*0x10 - value to indicate the bit 4 0*/)
				.Union(errors);
		}

		internal IEnumerable<ISNodeOperResult> SetFirstLast(IEnumerable<(ISNode module, byte flag)> map)
		{
			Dictionary<ISNode, byte> dict = new();
			int moduleCount = map.Count();
			int timeout = moduleCount > 1 ? 1200 : OPER_TIMEOUT;
			int maxSendCount = moduleCount > 1 ? 1 : 3;

			List<ModuleSendUdpMsgData> msgData = new();
			List<ISNodeOperResult> errors = new();
			foreach ((ISNode module, byte flag) in map)
			{
				UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_SET_FIRST_LAST, module);
				if (data == null) errors.Add(new(module, OPER_STATE.REQUEST_CREATION_FAILED));
				else
				{
					data.Data[24] = flag;

					Action<byte[]> cb = (buffer) =>
					{
						module.FirstLastFlag = flag;
					};

					msgData.Add(new(UDP_OPERATION.PACKET_SET_FIRST_LAST_RESP, module, data, maxSendCount, timeout, cb)
					{
						SendViaPCAP = module.HasDuplicatedIPOnPCEndpoint,
					});
					dict[module] = flag;
				}
			}

			DoOperation(msgData);

			// Check module state AND message liveness
			return msgData.Select(msg => GetResult(msg, msg_check => msg_check.Module!.FirstLastFlag == dict[msg_check.Module!]))
				.Union(errors);
		}

		internal byte[]? ReadProcessData(ISNode module, short inpsOffset, short outsOffset)
		{
			UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA, module);
			if (data == null) return null;

			if ((module.NodeSubtype & 0xf0) == 0x80)
			{
				Array.Copy(BitConverter.GetBytes(inpsOffset), 0, data.Data, 16, 2);
				Array.Copy(BitConverter.GetBytes(outsOffset), 0, data.Data, 18, 2);
			}

			byte[]? buffer = null;
			Action<byte[]> cb = (_buffer) =>
			{
				buffer = _buffer;
			};

			ModuleSendUdpMsgData msgData = new(UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA_RESP, module, data, 1, OPER_TIMEOUT, cb);
			if (!DoOperation(msgData)) return null;

			return buffer;
		}

		internal bool ReadProfinetName(ISNode module)
		{
			UdpRequest? request = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_UDP_GET_PROFINET_NAME, module);
			if (request == null) return false;

			bool result = false;

			Action<byte[]> cb = (buffer) =>
			{
				if (buffer.Length < 9)
				{
					if (module.ProfinetName != "-")
						Logger.MainLogger.Info($"{module.StrIPAddr}({module.NodeSerialNumber}) - read profinet name -> buffer len < 9");
					module.ProfinetName = "-";
					return;
				}

				if (buffer[8] == 0)
				{
					if (module.ProfinetName != "!*EMPTY*!")
						Logger.MainLogger.Info($"{module.StrIPAddr}({module.NodeSerialNumber}) - read profinet name -> buffer[8] == 0");
					module.ProfinetName = "!*EMPTY*!";
					return;
				}

				string name;
				try
				{
					name = Encoding.UTF8.GetString(buffer, 12, buffer[8]);
				}
				catch (Exception exc)
				{
					Logger.MainLogger.Error($"Error! ReadProfinetName for {module} thrown exception during parsing the name - {exc}, dataPacketSize = {buffer.Length}, nameLen = {buffer[8]}. EllapsedMS = {request.MsSinceStartTimeoutMeasurement}");
					module.ProfinetName = "*N/A*";
					return;
				}

				result = true;
				if (module.ProfinetName != name)
					Logger.MainLogger.Info($"Got ProfinetName for {module} -> name is \"{name}\", EllapsedMS = {request.MsSinceStartTimeoutMeasurement}");
				module.ProfinetName = name;
			};

			ModuleSendUdpMsgData msgData = new(UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA_RESP, new byte[] { (byte)UDP_OPERATION.PACKET_UDP_GET_PROFINET_NAME_RESP }, module, request, 1, OPER_TIMEOUT, cb);
			if (!DoOperation(msgData))
			{
				module.ProfinetName = "N/A";
				return false;
			}

			return result;
		}

		internal IEnumerable<CustomFunctionInfo>? GetCustomFunctions(ISNode module)
		{
			UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_GET_FUNCTIONS_REQT, module);
			if (data == null) return null;

			SafeList<CustomFunctionInfo> list = new();

			Action<byte[]> cb = (buffer) =>
			{
				const int RECORD_SIZE = 34;
				if (buffer.Length < 8 + RECORD_SIZE) return;

				int idx = 8;
				while (buffer.Length >= idx + RECORD_SIZE)
				{
					int recordStart = idx;

					string name = Encoding.ASCII.GetString(buffer, idx, 20);
					idx += 20;
					ushort value1 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;
					ushort value2 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;
					ushort value3 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;
					ushort value4 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;
					ushort value5 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;
					ushort value6 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;
					ushort value7 = BitConverter.ToUInt16(buffer, idx);
					idx += 2;

					list.Add(new CustomFunctionInfo(name, value1, value2, value3, value4, value5, value6, value7));

					idx = recordStart + RECORD_SIZE;
				}
			};

			ModuleSendUdpMsgData msgData = new(UDP_OPERATION.PACKET_GET_FUNCTIONS_RESP, module, data, 2, OPER_TIMEOUT, cb);
			if (!DoOperation(msgData)) return null;

			return list;
		}

		internal int StartTraceTask(ISNode node, byte[] requestData)
		{
			UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_GRAPH_REQUEST, node);
			if (data == null) return -2;

			if (data.Data.Length < 8 + requestData.Length)
			{
				Logger.MainLogger.Error($"Could not copy graph request of len {requestData.Length} to data of len {data.Data.Length}");
				return -2;
			}

			Array.Copy(requestData, 0, data.Data, 8, requestData.Length);

			int returnCode = -1;

			Action<byte[]> cb = (buffer) =>
			{
				if (buffer.Length < 2) return;
				returnCode = buffer[1];
			};

			DoOperation(new ModuleSendUdpMsgData(UDP_OPERATION.PACKET_GRAPH_RESPONSE, node, data, 1, OPER_TIMEOUT_BIGGER_DATA, cb));

			return returnCode;
		}

		internal IEnumerable<ISNodeOperResult> SendUpgradeMessage(IEnumerable<ISNode>? nodes)
		{
			byte[] upgradeMessage = ISMessages.MSG_GoUpgradePacket.ToArray();

			if (!IsVPN)
			{
				SendRequest(Networking.BROADCAST, UdpRequest.FireAndForgetRequest(upgradeMessage), 1);
			}

			if (nodes == null) return Enumerable.Empty<ISNodeOperResult>();

			List<ISNodeOperResult> result = new();

			foreach (ISNode node in nodes)
			{
				if (!SendRequest(node, UdpRequest.FireAndForgetRequest(upgradeMessage), 1)) result.Add(new(node, OPER_STATE.REQUEST_NOT_SENT));
				else result.Add(new(node, OPER_STATE.OK));
			}

			return result;
		}



		public IEnumerable<ISNodeOperResult> SendResetMessage(IEnumerable<ISNode>? nodes)
		{
			byte[] setFlagMessage = ISMessages.MSG_ResetPacket.ToArray();

			if (nodes == null)
			{
				SendRequest(Networking.BROADCAST, UdpRequest.FireAndForgetRequest(setFlagMessage), 1);
				return Enumerable.Empty<ISNodeOperResult>();
			}
			else
			{
				List<ISNodeOperResult> result = new();

				foreach (ISNode node in nodes)
				{
					if (!SendRequest(node, UdpRequest.FireAndForgetRequest(setFlagMessage), 1)) result.Add(new(node, OPER_STATE.REQUEST_NOT_SENT));
					else result.Add(new(node, OPER_STATE.OK));
				}

				return result;
			}
		}

		public IEnumerable<ISNodeOperResult> SendResetMessage(IEnumerable<IModuleID> nodeIDs)
		{
			return SendResetMessage(nodeIDs.Select(n => new ISDummyNode(n.NodeSerialNumber, n.IPAddrDwordLEndian)));
		}


		/// <summary>
		/// Read the socket config of module via CFG READ TAGS.
		/// </summary>
		/// <param name="module"></param>
		/// <returns></returns>
		internal bool ReadConfigurationTagsData(ISNode module, ushort cfgAddress, ushort cfgSize, byte[]? cfgMap)
		{

			if (cfgMap == null) return false;

			UdpRequest? data = ISMessages.BuildUDPTagRequest(UDP_OPERATION.PACKET_CFG_READ_TAGS, module, cfgAddress, cfgSize);
			if (data == null) return false;

			bool isOK = false;

			Action<byte[]> cb = (buffer) =>
			{
				if (buffer.Length < 8) return; //ok response must include the tag info at least

				ushort dataLen = BitConverter.ToUInt16(buffer, 4);
				if (buffer.Length < (8 + dataLen)) return; //some unexpected data firmware response

				if ((buffer[2] & 0xf0) != 0x40) return; //not successfiull response

				if (cfgMap.Length < cfgAddress + dataLen) return; //unexpected response, the station might have AR_EMBB_CFG_SIZE different from the actual size of the requested cfg packet.

				isOK = true;
				Array.Copy(buffer, 8, cfgMap, cfgAddress, dataLen);
			};

			return DoOperation(new ModuleSendUdpMsgData(UDP_OPERATION.NONE, module, data, 1, OPER_TIMEOUT_TAGS, cb)) & isOK;

		}


		// ================================================================
		// CONFIG WRITE TAGS
		// ================================================================



		/// <summary>
		/// Writes a single configuration tag (param, bit, output) on a module via the CFG protocol.
		/// Thin wrapper: builds the UdpRequest from the explicit (operation, address, bit, length, value)
		/// tuple and sends it; the caller owns the decision of what to write where. Returns true when a
		/// success response (buffer[2]&0xf0 == 0x40) arrives; any other code/timeout/builder-null returns false.
		/// </summary>
		internal bool WriteConfigurationTag(ISNode module, UDP_OPERATION operation, ushort address, ushort bitNo, ushort length, int value)
		{
			UdpRequest? data = ISMessages.BuildUDPTagRequest(operation, module, address, length, bitNo, value);
			if (data == null) return false;

			bool isOK = false;

			Action<byte[]> cb = (buffer) =>
			{
				if (buffer.Length < 8) return; // must at least include 8 bytes of the generic header

				// Firmware uses a "success: highest nibble = 0x40" convention across 7500 config packets.
				if ((buffer[2] & 0xf0) != 0x40) return;

				isOK = true;
			};

			return DoOperation(new ModuleSendUdpMsgData(UDP_OPERATION.NONE, module, data, 1, OPER_TIMEOUT_TAGS, cb)) & isOK;
		}

		#endregion

		internal byte[]? GetMACAddrOfEPWhereNodeIsCommunicating(ISNode module)
		{
			UdpRequest? data = ISMessages.BuildUDPRequest(UDP_OPERATION.PACKET_UDP_GET_SOURCE_MAC, module);
			if (data == null) return null;

			byte[]? macAddr = null;
			Action<byte[]> cb = (buffer) =>
			{
				if (buffer.Length < 14) //8+6 = 14 (buffer[8..13])
				{
					Logger.MainLogger.Info($"PACKET_UDP_GET_SOURCE_MAC response is {buffer.Length} bytes, but expected 14");
					return;
				}

				byte[] macAddrObfuscatedBytes = new byte[6];
				for (int i = 0; i < 6; i++) macAddrObfuscatedBytes[i] = (byte)(buffer[8 + i] ^ 0xDB);

				Logger.MainLogger.Info($"{module.NodeSerialNumber} is communicating over MAC {string.Join(":", macAddrObfuscatedBytes.Select(b => $"{b:X2}"))}");
				macAddr = macAddrObfuscatedBytes;
			};

			DoOperation(new ModuleSendUdpMsgData(UDP_OPERATION.PACKET_UDP_GET_SOURCE_MAC_RESP, module, data, 2, OPER_TIMEOUT, cb));


			return macAddr;
		}

		/// <summary>
		/// Modules registers (flash registers) get
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		internal ushort[]? GetFlashRegisters(ISNode node)
		{
			//Notes: The 7500 code responds to the flash read flash request only over UDP
			UdpRequest data = new(ISMessages.MSG_BroadcastGetFlashRequest.ToArray(), 0, UDP_OPERATION.NONE)
			{
				DstPort = ISMessages.FLASH_REGISTERS_NODE_PORT,
				ExpectedRemoteIP = node.IPAddr
			};

			ushort[]? flash_registers = null;

			UdpRequests.Add(data);
			try
			{
				if (!SendRequest(node, data)) return null;

				data.StartTimeoutMeasurement();

				while (true)
				{
					// Note: UDP response payload is 1520B = 760 shorts, Docmux flash is 1540 shorts.
					// <--  idx0 -->|<--- idx1 --->|<--- idx2 --->|<--- idx3 (possibly accounted) --->|
					// ..-->|<--idx0-->|<--idx1-->|<--idx2-->|<--idx3(possibly accounted)-->..
					//                            760 shorts                  (shorts accounted in idx3) = 1520-(idx2+760)*2
					if (data.HasEllapsedSinceStart(4500)) break;

					if (!data.ReadQueue.TryDequeue(out ReceivedUdpPacketThroughNetworkEndpoint? msg) || msg == null)
					{
						if (flash_registers != null)
						{
							if (node.NodeEnumType == DEVICE_MAINTYPE.AI_POWERCABLE ? data.HasNotReceivedSince(200) : data.HasNotReceivedSince(80)) break;
						}

						Thread.Sleep(2);
					}
					else
					{
						int lenToCopy = (msg.UdpPacket.Buffer.Length / 2) * 2; // whole shorts only
						if (flash_registers == null)
						{
							flash_registers = new ushort[1 + lenToCopy / 2]; //adding 1 short cell (offset => buffer[2..3] contains the idx0, that is a short value)
							Buffer.BlockCopy(msg.UdpPacket.Buffer, 0, flash_registers, 2, lenToCopy);
						}
						else
						{
							int prevLen = flash_registers.Length;
							Array.Resize(ref flash_registers, prevLen + lenToCopy / 2);
							Buffer.BlockCopy(msg.UdpPacket.Buffer, 0, flash_registers, prevLen * sizeof(ushort), lenToCopy);
						}

					}

				}
			}
			finally
			{
				UdpRequests.Remove(data);
			}

			return flash_registers;
		}

		#region Power cable

		/// <summary>
		/// Send a PACKET_GATEWAY_ENABLE_TX packet
		/// </summary>
		/// <param name="ep"></param>
		/// <returns></returns>
		internal bool SendEnableTxOverPowerCable(INetworkEndPoint ep)
		{
			UdpRequest? request = ISMessages.BuildUdpRequestNewProtocol(UDP_OPERATION.PACKET_GATEWAY_ENABLE_TX);
			if (request == null) return false;

			return SendRequest(ep, request);
		}

		/// <summary>
		/// Broadcasts the new operation (PACKET_GATEWAY_ENABLE_TX) over all the endpoints
		/// </summary>
		/// <returns></returns>
		public bool SendEnableBroadcastOverPowerCable() => SendEnableTxOverPowerCable(Networking.BROADCAST);


		/// <summary>
		/// Sends an enable TX packet to the specific node
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public bool SendEnableTxOnNodeOverPowerCable(ISNode node)
		{
			return SendEnableTxOverPowerCable(node);
		}

		private async Task<bool> ExecutePwrGatewayOperation(
			ISNode gateway,
			UDP_OPERATION operation,
			string strOper,
			int maxRetries = 3,
			ushort? paramId = null, //for PACKET_SET_PARAM operations
			ushort? paramVal = null,
			CancellationToken ct = default,
			IEnumerable<ISNode>? onlyModules = null
		)
		{

			var modules = (onlyModules ?? ISFunctions.GetNodesOnGateway(gateway))
				.Where(m => m != gateway).ToList();

			if (modules.Count == 0)
			{
				Logger.MainLogger.Info($"[{strOper}] No modules mapped to gateway {gateway.NodeSerialNumber}");
				TopologyStatus.Fail(TopologyStatus.ActionOf(strOper), gateway, "no modules are mapped to this gateway");
				return false;
			}

			modules.Add(gateway);
			return await Task.Run(() =>
			{
				bool all = true;

				foreach (var module in modules)
				{
					if (ct.IsCancellationRequested) return false;

					TopologyStatus.Step(TopologyStatus.ActionOf(strOper), module);

					int attempt = 0;
					bool success = false;

					while (attempt < maxRetries && !success)
					{
						attempt++;

						UdpRequest? request = ISMessages.BuildUdpRequestNewProtocol(
							operation,
							module,
							paramVal ?? 0,
							paramId ?? 0
						);

						if (request == null)
						{
							Logger.MainLogger.Info($"[{strOper}] Failed to build packet for module {module.StrIPAddr}");
							continue;
						}

						Action<byte[]> cb = (buffer) =>
						{
							if (buffer == null || buffer.Length < 12 || buffer[0] != ISMessages.IS_PROTOCOL_BYTE1 || buffer[1] != ISMessages.IS_PROTOCOL_ANSWER_BYTE2)
							{
								Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Invalid rcv buffer.");
								return;
							}

							ushort dataLen = (ushort)((buffer[10] | (buffer[11] << 8)) & 0x7ff);

							if (12 + dataLen > buffer.Length)
							{
								Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Invalid rcv buffer of len {buffer.Length}. Expected at least {12 + dataLen} bytes.");
								return;
							}

							if (dataLen == 1 && buffer[12] == 1)
							{
								success = true; // mark as successful
								Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Success.");
								return;
							}
							else
							{
								Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Unexpected response {buffer.ToStringHex()}");
								return;
							}
						};

						// Allocating time out to 500 ms
						ModuleSendUdpMsgData msgData = new(
							operation,
							module,
							request,
							retries: 1,
							timeout: 500,
							onReceived: cb)
						{ CustomSendEndPoint = Networking.BROADCAST };

						DoOperation(msgData);

						if (!success && attempt < maxRetries)
						{
							Logger.MainLogger.Info($"[{strOper}] Retrying module {module.StrIPAddr}... (Attempt {attempt + 1}/{maxRetries})");
							TopologyStatus.Retry(TopologyStatus.ActionOf(strOper), module, attempt + 1, maxRetries);
							Thread.Sleep(50);
						}
					}

					if (!success)
					{
						Logger.MainLogger.Info($"[{strOper}] Failed after {maxRetries} attempts for module {module.NodeSerialNumber}");
						TopologyStatus.Fail(TopologyStatus.ActionOf(strOper), module, $"no response after {maxRetries} attempts");
						all = false;
					}
				}

				return all;
			});
		}
		private bool ExecutePwrModuleOperation(
			UDP_OPERATION oper,
			ISNode module,
			ushort paramValue,
			ushort paramId = 0 //needed in processing params only
		)
		{
			string opName = oper switch
			{
				UDP_OPERATION.PLCA_CONFIGURE_BURST => "[Burst_Single]",
				UDP_OPERATION.PLCA_CONFIGURE_TOTMR => "[TOTMR_Single]",
				UDP_OPERATION.PLCA_ENABLE_DISABLE => "[PLCA_Single]",
				UDP_OPERATION.PLCA_TOPOLOGY_INFO => "[TOPO_INFO]",
				UDP_OPERATION.PACKET_AUTO_CONFIG_4ZONE => "[AutoConfig4Zone]",
				UDP_OPERATION.PACKET_SET_PARAM => "[SetParam_Single]",
				_ => $"0x{oper:X}"
			};

			var request = ISMessages.BuildUdpRequestNewProtocol(oper, module, paramValue, paramId);
			return ExecutePwrModuleRequest(oper, module, request, opName);
		}

		private bool ExecutePwrModuleRequest(
			UDP_OPERATION oper,
			ISNode module,
			UdpRequest? request,
			string strOper
		)
		{
			if (request == null)
			{
				Logger.MainLogger.Info($"[{strOper}] Failed to build packet for module {module.NodeSerialNumber}");
				return false;
			}

			bool isRcv = false;

			Action<byte[]> cb = (buffer) =>
			{
				if (buffer == null || buffer.Length < 12 || buffer[0] != ISMessages.IS_PROTOCOL_BYTE1 || buffer[1] != ISMessages.IS_PROTOCOL_ANSWER_BYTE2)
				{
					Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Invalid rcv buffer.");
					return;
				}

				ushort dataLen = (ushort)((buffer[10] | (buffer[11] << 8)) & 0x7ff);

				if (12 + dataLen > buffer.Length)
				{
					Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Invalid rcv buffer of len {buffer.Length}. Expected at least {12 + dataLen} bytes.");
					return;
				}

				if (dataLen == 1 && buffer[12] == 1)
				{
					isRcv = true;
					Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Success.");
				}
				else
				{
					Logger.MainLogger.Info($"[{strOper}] {module.ToStringIdentity()} Unexpected response {buffer.ToStringHex()}");
				}
			};

			ModuleSendUdpMsgData msgData = new(
				oper,
				module,
				request,
				retries: 1,
				timeout: 500,
				onReceived: cb)
			{ CustomSendEndPoint = Networking.BROADCAST };

			return DoOperation(msgData) && isRcv;
		}

		/// <summary>
		/// Sets a specified param to node
		/// </summary>
		/// <param name="gateway"></param>
		/// <param name="paramId">param selection. 1..2047</param>
		/// <param name="paramVal">param value 0, 1, .., 2^12 - 1</param>
		/// <returns></returns>
		internal async Task<bool> SetParam(ISNode gateway, ushort paramId, ushort paramVal, CancellationToken ct, int maxRetries = 3, IEnumerable<ISNode>? onlyModules = null)
		{
			return await ExecutePwrGatewayOperation(
				gateway,
				UDP_OPERATION.PACKET_SET_PARAM,
				"SetParam",
				maxRetries,
				paramId,
				paramVal,
				ct,
				onlyModules
			);
		}

		/// <summary>
		/// Sends new message PACKET_GATEWAY_DISABLE_TX to all the nodes communicating with the gateway
		/// </summary>
		/// <param name="gateway"></param>
		/// <param name="ct"></param>
		/// <param name="maxRetries"></param>
		/// <returns></returns>
		internal async Task<bool> DisableTx(ISNode gateway, CancellationToken ct, int maxRetries = 3)
		{
			return await ExecutePwrGatewayOperation(
				gateway,
				UDP_OPERATION.PACKET_GATEWAY_DISABLE_TX,
				"DisableTx",
				maxRetries,
				ct: ct
			);
		}

		/// <summary>
		/// Sends new message PACKET_GATEWAY_ENABLE_TX to all the nodes communicating with the gateway
		/// </summary>
		/// <param name="gateway"></param>
		/// <param name="maxRetries"></param>
		/// <returns></returns>
		internal async Task<bool> EnableTx(ISNode gateway, int maxRetries = 3)
		{
			return await ExecutePwrGatewayOperation(
				gateway,
				UDP_OPERATION.PACKET_GATEWAY_ENABLE_TX,
				"EnableTx",
				maxRetries
			);
		}


		/// <summary>
		/// Calibrates node
		/// </summary>
		/// <returns>Calibrated internal delay reported by the gateway, null if failed</returns>
		internal async Task<uint?> Calibrate(ISNode gateway, ushort paramId, ushort paramVal, CancellationToken ct, int maxRetries = 3, bool withGW = false)
		{
			var modules = ISFunctions.GetNodesOnGateway(gateway).ToList();

			if (modules.Count == 0)
			{
				Logger.MainLogger.Info($"[Calibrate] No modules mapped to gateway {gateway.NodeSerialNumber}");
				TopologyStatus.Fail("Calibrating", gateway, "no modules are mapped to this gateway");
				return null;
			}

			if (withGW) modules.Add(gateway);

			return await Task.Run(() =>
			{
				uint? gatewayCalibrated = null;

				foreach (var module in modules)
				{
					if (ct.IsCancellationRequested) return gatewayCalibrated;

					var (isOK, internalDelay) = CalibrateSingleBlocking(module, paramId, paramVal, ct, maxRetries);
					if (isOK && internalDelay.HasValue && module.NodeSerialNumber == gateway.NodeSerialNumber)
						gatewayCalibrated = internalDelay.Value;
				}

				return gatewayCalibrated;
			});
		}

		/// <summary>
		/// Calibrates a single node
		/// </summary>
		/// <returns>true if calibrated, false otherwise</returns>
		internal Task<(bool success, uint? internalDelay)> CalibrateSingle(ISNode module, ushort paramId, ushort paramVal, CancellationToken ct, int maxRetries = 3)
		{
			return Task.Run(() => CalibrateSingleBlocking(module, paramId, paramVal, ct, maxRetries));
		}

		private (bool success, uint? internalDelay) CalibrateSingleBlocking(
			ISNode module,
			ushort paramId,
			ushort paramVal,
			CancellationToken ct,
			int maxRetries
		)
		{
			if (ct.IsCancellationRequested) return (false, null);

			TopologyStatus.Step("Calibrating", module);

			int attempt = 0;
			bool success = false;
			uint? internalDelay = null;

			while (attempt < maxRetries && !success)
			{
				attempt++;

				UdpRequest? request = ISMessages.BuildUdpRequestNewProtocol(
					UDP_OPERATION.PACKET_SELF_CALIBRATE,
					module,
					paramVal,
					paramId
				);

				if (request == null)
				{
					Logger.MainLogger.Info($"[Calibrate] Failed to build packet for module {module.StrIPAddr}");
					continue;
				}

				Action<byte[]> cb = (buffer) =>
				{
					if (buffer == null || buffer.Length < 12 || buffer[0] != ISMessages.IS_PROTOCOL_BYTE1 || buffer[1] != ISMessages.IS_PROTOCOL_ANSWER_BYTE2)
					{
						Logger.MainLogger.Info($"[Calibrate] {module.ToStringIdentity()} Invalid rcv buffer.");
						return;
					}

					ushort dataLen = (ushort)((buffer[10] | (buffer[11] << 8)) & 0x7ff);

					if (12 + dataLen > buffer.Length)
					{
						Logger.MainLogger.Info($"[Calibrate] {module.ToStringIdentity()} Invalid rcv buffer of len {buffer.Length}. Expected at least {12 + dataLen} bytes.");
						return;
					}

					if (dataLen == 1 && buffer[12] == 1)
					{
						success = true;
						Logger.MainLogger.Info($"[Calibrate] {module.ToStringIdentity()} Success.");
						return;
					}

					uint? calibv = dataLen switch
					{
						4 when buffer[12] == 1 => (uint)(buffer[14] | (buffer[15] << 8)),
						6 => BitConverter.ToUInt32(buffer, 14),
						_ => null
					};

					internalDelay = calibv;
					if (internalDelay.HasValue)
					{
						success = true;
						Logger.MainLogger.Info($"[Calibrate] {module.ToStringIdentity()} Internal delay = {internalDelay.Value}.");
						return;
					}

					Logger.MainLogger.Info($"[Calibrate] {module.ToStringIdentity()} Unexpected response {buffer.ToStringHex()}");
				};

				ModuleSendUdpMsgData msgData = new(
					UDP_OPERATION.PACKET_SELF_CALIBRATE,
					module,
					request,
					retries: 1,
					timeout: 500,
					onReceived: cb)
				{ CustomSendEndPoint = Networking.BROADCAST };

				DoOperation(msgData);

				if (!success && attempt < maxRetries)
				{
					Logger.MainLogger.Info($"[Calibrate] Retrying module {module.StrIPAddr}... (Attempt {attempt + 1}/{maxRetries})");
					TopologyStatus.Retry("Calibrating", module, attempt + 1, maxRetries);
					Thread.Sleep(50);
				}
			}

			if (!success)
			{
				Logger.MainLogger.Info($"[Calibrate] Failed after {maxRetries} attempts for module {module.NodeSerialNumber}");
				TopologyStatus.Fail("Calibrating", module, $"no response after {maxRetries} attempts");
			}

			return (success, internalDelay);
		}

		/// <summary>
		/// Records the discovered downstream modules for a gateway.
		/// No-op by default.
		/// </summary>
		internal virtual void SetGatewayModules(ISNode gateway, IReadOnlyList<ISNode> modules) { }

		/// <summary>
		/// Retrieves the list of modules that the specified gateway has on connected PowerCable segment(s).
		/// Uses retry-until-stable semantics: queries the gateway repeatedly until no new serial numbers
		/// are returned for several consecutive rounds, so that nodes on disconnected/noisy segments
		/// are still discovered.
		/// </summary>
		/// <param name="maxRetries">Maximum number of query rounds before giving up.</param>
		/// <param name="stableRoundsToStop">Number of consecutive rounds with no new serial numbers required to stop early.</param>
		internal async Task<List<ISNode>> GetModulesForGateway(
			ISNode gateway,
			CancellationToken ct = default,
			int maxRetries = 8,
			int stableRoundsToStop = 3)
		{
			HashSet<uint> serials = new();

			TopologyStatus.Step("Discovering modules on gateway", gateway);
			await Task.Run(() =>
			{
				for (int stable = 0, attempt = 0; attempt < maxRetries && stable < stableRoundsToStop; attempt++)
				{
					if (ct.IsCancellationRequested) return;

					int before = serials.Count;

					UdpRequest? request = ISMessages.BuildUdpRequestNewProtocol(UDP_OPERATION.PACKET_GET_MODULES_FOR_GATEWAY, gateway);
					if (request == null)
					{
						Logger.MainLogger.Info($"[GetModules] Failed to build packet for gateway {gateway.NodeSerialNumber}");
						return;
					}

					Action<byte[]> cb = (buffer) =>
					{
						if (buffer == null || buffer.Length < 12 || buffer[0] != ISMessages.IS_PROTOCOL_BYTE1 || buffer[1] != ISMessages.IS_PROTOCOL_ANSWER_BYTE2) return;

						ushort dataLen = (ushort)((buffer[10] | (buffer[11] << 8)) & 0x7ff);
						int moduleCount = dataLen / 4;
						int offset = 12;

						for (int i = 0; i < moduleCount; i++)
						{
							if (offset + 4 > buffer.Length) break;

							uint sn = BitConverter.ToUInt32(buffer, offset);
							offset += 4;
							if (sn == 0 || sn == gateway.NodeSerialNumber) continue;
							serials.Add(sn);
						}
					};

					ModuleSendUdpMsgData msgData = new(
						UDP_OPERATION.PACKET_GET_MODULES_FOR_GATEWAY,
						gateway,
						request,
						retries: 1,
						timeout: 500,
						onReceived: cb)
					{ CustomSendEndPoint = Networking.BROADCAST };

					DoOperation(msgData);

					if (serials.Count == before)
					{
						stable++;
					}
					else
					{
						stable = 0;
						Logger.MainLogger.Info($"[GetModules] Gateway {gateway.NodeSerialNumber}: {serials.Count} node(s) reported so far.");
						TopologyStatus.Step($"Discovering modules on gateway {TopologyStatus.Describe(gateway)}... {serials.Count} found");
					}

					Thread.Sleep(50);
				}
			});

			// Filter NodesOnEP to modules reported by the gateway
			var result = NodesOnEP
				.Where(node => node.NodeSerialNumber != gateway.NodeSerialNumber && serials.Contains(node.NodeSerialNumber))
				.ToList();

			int unknownCount = serials.Count - result.Count;
			if (unknownCount > 0)
			{
				Logger.MainLogger.Info($"[GetModules] Gateway {gateway.NodeSerialNumber} reported {unknownCount} serial(s) not found among discovered nodes.");
				TopologyStatus.Fail("Discovering modules", gateway, $"the gateway reported {unknownCount} module(s) that were not found on the network");
			}

			SetGatewayModules(gateway, result);
			return result;
		}




		/// <summary>
		/// Enables or disables PLCA on gateway and all its modules
		/// </summary>
		/// <param name="gateway">Gateway node to enable PLCA on</param>
		/// <param name="enable">True to enable, false to disable</param>
		/// <returns>True if PLCA was enabled/disabled on all nodes successfully</returns>
		internal async Task<bool> EnableDisablePLCA(ISNode gateway, bool enable, int maxRetries = 3)
		{
			var modules = ISFunctions.GetNodesOnGateway(gateway).ToList();
			modules.Add(gateway);

			return await Task.Run(() =>
			{
				bool success = true;

				foreach (var module in modules)
				{
					TopologyStatus.Step(enable ? "Enabling PLCA" : "Disabling PLCA", module);

					bool didSet = SetPLCA_SingleOperation(module, enable, 0, 0, 0, 0, 0, maxRetries);
					if (!didSet)
					{
						Logger.MainLogger.Info($"[PLCA {(enable ? "Enable" : "Disable")}] Failed for module {module.NodeSerialNumber}");
						TopologyStatus.Fail(enable ? "Enabling PLCA" : "Disabling PLCA", module, "no response");
						success = false;
					}

				}

				return success;
			});
		}

		/// <summary>
		/// Last reject/error code received from the node for an impulse measurement that came back 0
		/// (see <see cref="MeasureLink"/>). Null when no rejection code was reported.
		/// </summary>
		internal byte? LastMeasureLinkError { get; private set; }

		// Powercable: per-node quiet time between impulse measurements.
		// Records the time (ms on a monotonic clock) at which a node was last used in a
		// PACKET_NEW_MEASURMENT. Used to enforce both a per-node busy window and
		// the required gap between new measurements.
		private static readonly ConcurrentDictionary<uint, long> _measuredAtMs = new();
		private static readonly System.Diagnostics.Stopwatch _measureClock = System.Diagnostics.Stopwatch.StartNew();
		private const int MEASURED_NODE_BUSY_MS = 55;

		/// <summary>
		/// Blocks until the node is out of its busy window (MEASURED_NODE_BUSY_MS),
		/// measured against the last time the node was used in a measurement.
		/// Returns early if <paramref name="ct"/> is cancelled.
		/// </summary>
		private static void WaitWhileMeasuredNodeBusy(ISNode? node, CancellationToken ct)
		{
			if (node == null) return;
			if (!_measuredAtMs.TryGetValue(node.NodeSerialNumber, out long lastMs)) return;

			long elapsed = _measureClock.ElapsedMilliseconds;
			long waitMs = lastMs + MEASURED_NODE_BUSY_MS - elapsed;
			if (waitMs > 0) ct.WaitHandle.WaitOne((int)waitMs);
		}

		/// <summary>
		/// Measures the number of impulses between two nodes over the power cable.
		/// Uses the same broadcast mechanism as SetParam/Calibrate/EnableTx,
		/// providing resilience against the physical cable disturbance caused by impulses.
		/// </summary>
		/// <returns>Measured impulse count as uint, null if failed</returns>
		internal uint? MeasureLink(ISNode reference, ISNode target, int pulses, ushort paramVal, int maxRetries = 5, CancellationToken ct = default, int logPressure = 0)
		{
			uint? measuredImpulses = null;
			LastMeasureLinkError = null;

			Action<byte[]> cb = (buffer) =>
			{
				if (buffer == null || buffer.Length < 12 || buffer[0] != ISMessages.IS_PROTOCOL_BYTE1 || buffer[1] != ISMessages.IS_PROTOCOL_ANSWER_BYTE2) return;
				ushort dataLen = (ushort)((buffer[10] | (buffer[11] << 8)) & 0x7ff);
				if (12 + dataLen > buffer.Length) return;

				uint? impulse = dataLen switch
				{
					4 when buffer[12] == 1 => (uint)(buffer[14] | (buffer[15] << 8)), //success packet
					6 => BitConverter.ToUInt32(buffer, 14), //terminated packet
					_ => null,
				};
				if (impulse > 0) measuredImpulses = impulse;
				else if (impulse == 0) Logger.MainLogger.Info($"[MeasureLink] Ignoring zero-impulse measurement {reference.ToStringIdentity()} -> {target.ToStringIdentity()}");
				else if (dataLen == 2 && buffer[12] == 0) LastMeasureLinkError = buffer[13];
			};

			TopologyStatus.Step($"Measuring... {reference.StrIPAddr} → {target.StrIPAddr}");
			for (int attempt = 0; attempt < maxRetries; attempt++)
			{
				if (ct.IsCancellationRequested) return null;

				if (attempt > 0)
					TopologyStatus.Step($"Measuring... {reference.StrIPAddr} → {target.StrIPAddr} — retry {attempt + 1}/{maxRetries}");

				UdpRequest? request = ISMessages.BuildNewMeasurementUdpRequest(reference, target, pulses, paramVal);
				if (request == null) return null;

				ModuleSendUdpMsgData msgData = new(
					UDP_OPERATION.PACKET_NEW_MEASURMENT,
					target,
					request,
					retries: 1,
					timeout: OPER_TIMEOUT_PWRCABLE_MEASUREMENT,
					onReceived: cb)
				{ CustomSendEndPoint = Networking.BROADCAST };

				// Enforce the required quiet time between new measurements: wait until
				// neither node was used in the last MEASURED_NODE_BUSY_MS ms.
				WaitWhileMeasuredNodeBusy(reference, ct);
				WaitWhileMeasuredNodeBusy(target, ct);
				if (ct.IsCancellationRequested) return null;

				// Mark the target node as used right before broadcasting the new measurement.
				_measuredAtMs[target.NodeSerialNumber] = _measureClock.ElapsedMilliseconds;

				if (DoOperation(msgData) && measuredImpulses.HasValue)
					return measuredImpulses;
			}
			return null;
		}

		/// <summary>
		/// Enables or disables PLCA on a single node via broadcast (byteCount=2, BIT(15))
		/// </summary>
		internal bool EnableDisablePLCA_SingleOperation(ISNode module, bool enable)
		{
			return ExecutePwrModuleOperation(
				UDP_OPERATION.PLCA_ENABLE_DISABLE,
				module,
				enable ? (ushort)0x8000 : (ushort)0,
				0
			);
		}

		/// <summary>
		/// Enables or disables node TX output via broadcast.
		/// </summary>
		internal bool EnableDisableTx_SingleOperation(ISNode module, bool enable)
		{
			return ExecutePwrModuleOperation(
				enable ? UDP_OPERATION.PACKET_GATEWAY_ENABLE_TX : UDP_OPERATION.PACKET_GATEWAY_DISABLE_TX,
				module,
				0,
				0
			);
		}

		/// <summary>
		/// Sets a PARAM on a single node via broadcast.
		/// </summary>
		internal bool SetParam_SingleOperation(ISNode module, ushort paramId, ushort paramVal)
		{
			return ExecutePwrModuleOperation(
				UDP_OPERATION.PACKET_SET_PARAM,
				module,
				paramVal,
				paramId
			);
		}

		/// <summary>
		/// Configures PLCA parameters on a single module via broadcast (byteCount=6).
		/// Retries until the module acknowledges or until maxRetries is exhausted.
		/// </summary>
		internal bool SetPLCA_SingleOperation(
			ISNode module,
			bool enable,
			byte totmr,
			byte interFrameGap,
			ushort burstValue,
			byte topoPos,
			byte topoTotal,
			int maxRetries = 5,
			int initialDelayMs = 100)
		{
			for (int attempt = 1; attempt <= maxRetries; attempt++)
			{
				UdpRequest? request = ISMessages.BuildUdpRequestPLCA(
					module, enable, totmr, interFrameGap, burstValue, topoPos, topoTotal
				);
				if (request == null)
				{
					Logger.MainLogger.Info($"[PLCA] Attempt {attempt}: failed to build packet for module {module.NodeSerialNumber}");
					return false;
				}

				bool isReceived = false;
				Action<byte[]> cb = (buffer) =>
				{
					if (buffer == null || buffer.Length < 12 || buffer[0] != ISMessages.IS_PROTOCOL_BYTE1 || buffer[1] != ISMessages.IS_PROTOCOL_ANSWER_BYTE2)
					{
						Logger.MainLogger.Info($"[PLCA] {module.ToStringIdentity()} invalid response.");
						return;
					}
					ushort dataLen = (ushort)((buffer[10] | (buffer[11] << 8)) & 0x7ff);
					if (12 + dataLen > buffer.Length)
					{
						Logger.MainLogger.Info($"[PLCA] {module.ToStringIdentity()} invalid response len {buffer.Length}. Expected at least {12 + dataLen} bytes.");
						return;
					}
					if (dataLen >= 1)
					{
						isReceived = true;
						Logger.MainLogger.Info($"[PLCA] {module.ToStringIdentity()} success. Payload={buffer.ToStringHex()}");
					}
					else
					{
						Logger.MainLogger.Info($"[PLCA] {module.ToStringIdentity()} unexpected response {buffer.ToStringHex()}");
					}
				};

				ModuleSendUdpMsgData msgData = new(
					UDP_OPERATION.PLCA_ENABLE_DISABLE,
					module,
					request,
					retries: 1,
					timeout: 500,
					onReceived: cb
				)
				{ CustomSendEndPoint = Networking.BROADCAST };

				bool result = DoOperation(msgData);
				if (result && isReceived)
				{
					return true;
				}

				if (attempt < maxRetries && initialDelayMs > 0)
				{
					Thread.Sleep(initialDelayMs);
				}
			}
			return false;
		}

		/// <summary>
		/// Configures TOTMR on a single module via broadcast (byteCount=1, BIT(12) set)
		/// </summary>
		internal bool SetTOTMR_SingleOperation(ISNode module, byte totmrValue)
		{
			return ExecutePwrModuleOperation(
				UDP_OPERATION.PLCA_CONFIGURE_TOTMR,
				module,
				totmrValue
			);
		}

		/// <summary>
		/// Sets Burst Mode parameters on a single node via broadcast
		/// </summary>
		internal bool SetBurstMode_SingleOperation(ISNode module, byte interFrameGap, byte burstCount)
		{
			return ExecutePwrModuleOperation(
				UDP_OPERATION.PLCA_CONFIGURE_BURST,
				module,
				paramValue: (ushort)((burstCount << 8) | interFrameGap)
			);
		}

		/// <summary>
		/// Sends topology info to a single node via broadcast (byteCount=2)
		/// </summary>
		internal bool SendTopologyInfo(ISNode module, int position, int totalCount)
		{
			return ExecutePwrModuleOperation(
				UDP_OPERATION.PLCA_TOPOLOGY_INFO,
				module,
				paramValue: (ushort)((totalCount << 8) | (position & 0xFF))
			);
		}

		/// <summary>
		/// Auto-configures a middle node in a 4-node chain via broadcast
		/// </summary>
		internal bool AutoConfig4Zone(ISNode module, ushort upstreamIp, ushort downstreamIp, byte flowDirection)
		{
			UdpRequest? request = ISMessages.BuildUdpRequestAutoConfig4Zone(
				module, upstreamIp, downstreamIp, flowDirection
			);
			return ExecutePwrModuleRequest(
				UDP_OPERATION.PACKET_AUTO_CONFIG_4ZONE,
				module,
				request,
				"[AutoConfig4Zone]"
			);
		}


		#endregion Power cable



		/// <summary>
		/// Send a SIGNAL to stop receiving packets (pauses reception without stopping the communicator entirely)
		/// </summary>
		internal virtual void SignalStopReceiving() => Communicator?.SignalStopReceiving();
		public virtual void Stop()
		{
			UdpRequests.Clear();
			Communicator?.Close();
		}

		/// <summary>
		/// Starts the communicator
		/// </summary>
		/// <returns>null if the communicator is unavailable, otherwise - the operation result</returns>
		public NetworkManagementErrorCode? Start()
		{
			if (ISMaster.CurrentISMaster.IsDisposed) return NetworkManagementErrorCode.DISPOSED;

			if (Communicator?.IsPCAP == true)
			{
				if (Communicator?.IsOpen == true)
				{
					if (Communicator?.IsRunning == true) return NetworkManagementErrorCode.NONE;
				}

				if (Communicator?.Open() == NetworkManagementErrorCode.NONE) return NetworkManagementErrorCode.NONE;
			}

			if (Communicator?.IsOpen == true) return NetworkManagementErrorCode.NONE;

			return Communicator?.Open();
		}

		/// <summary>
		/// Processes the data buffer received in the communicator
		/// </summary>
		/// <param name="dataBuffer"></param>
		/// <param name="ipRemote"></param>
		/// <param name="srcPort"></param>
		/// <param name="dstPort"></param>
		public void ProcessRcvUDPBuffer(byte[] dataBuffer, IPAddress ipRemote, int srcPort, int dstPort, PhysicalAddress? srcMACAddr = null)
		{
			// for debug..
			if (srcPort == ISMessages.UDP_DEBUG_PORT && dstPort == ISMessages.UDP_DEBUG_PORT)
			{
				ProcessUDPDebug?.Invoke(dataBuffer, ipRemote, srcPort, dstPort, srcMACAddr);
			}

			//0x57 process data read packet
			if (srcPort == ISMessages.FLASH_REGISTERS_NODE_PORT)
			{
				UdpRequest? srcPortUDPReq = UdpRequests.LastOrDefault(item
					=> item.IsSent
					&& item.DstPort == srcPort
					&& ipRemote.Equals(item.ExpectedRemoteIP));

				if (srcPortUDPReq != null)
				{
					srcPortUDPReq.EnqueueResponse(this, dataBuffer, ipRemote, srcMACAddr);
					return;
				}
			}

			//answer header of the new protocol
			if (dataBuffer[0] == ISMessages.IS_PROTOCOL_BYTE1 && dataBuffer[1] == ISMessages.IS_PROTOCOL_ANSWER_BYTE2)
			{
				ushort requestID = BitConverter.ToUInt16(dataBuffer, 2);
				UdpRequest? udpRequest = UdpRequests.FirstOrDefault(req => requestID == req.SessionID);
				if (udpRequest != null)
				{
					udpRequest.EnqueueResponse(this, dataBuffer, ipRemote, srcMACAddr);
					return;
				}
			}


			ushort sessionIDCFG = BitConverter.ToUInt16(dataBuffer, 0);
			byte packetCodeCFG = (byte)(dataBuffer[2] & 0x0f);

			UdpRequest? tagRequest = UdpRequests.FirstOrDefault(item => item.IsSent && !item.IsReceived && item.IsCLogixTagRequest && packetCodeCFG == (byte)item.Operation && sessionIDCFG == item.SessionID);
			if (tagRequest != null)
			{
				tagRequest.EnqueueResponse(this, dataBuffer, ipRemote, srcMACAddr);
				return;
			}




			byte operCodeOfResponse = dataBuffer[0];
			if (operCodeOfResponse == (byte)UDP_OPERATION.PACKET_GET_TOPOLOGY)
			{
				foreach (var req in UdpRequests.Where(req => req.Operation == UDP_OPERATION.PACKET_GET_TOPOLOGY))
				{
					req.EnqueueResponse(this, dataBuffer, ipRemote, srcMACAddr);
				}
				return;
			}

			if (!ISMessages.IsKnownResponceByOperCode(operCodeOfResponse))
			{
				Logger.MainLogger.Info($"Received packet from {ipRemote}:{srcPort} to {dstPort} with unknown packet code = 0x{operCodeOfResponse:X2}");
				return;
			}


			uint sessionID = BitConverter.ToUInt32(dataBuffer, 4);
			// An answer echoes bytes 4-7 of its request: the request's session, or the fixed bytes of a
			// template. One that echoes another session is a late answer to an earlier request, and the
			// fallbacks below hand it to no other request.
			bool EchoesRequest(UdpRequest item) => item.Data.Length >= 8 && BitConverter.ToUInt32(item.Data, 4) == sessionID;


			byte operCodeOfRequest = (byte)((operCodeOfResponse == (byte)UDP_OPERATION.AC || operCodeOfResponse == (byte)UDP_OPERATION.CUST_FNC_RESP) ? operCodeOfResponse - 8 : operCodeOfResponse - 1);

			UdpRequest? actual_udp_request = null;

			if (operCodeOfResponse == (byte)UDP_OPERATION.PW_WRITE_REG_RESP)//Special case of multiple resps
			{
				actual_udp_request = UdpRequests.LastOrDefault(item => item.SessionID == sessionID && (byte)item.Operation == operCodeOfRequest && item.IsSent);
			}
			else
			{
				actual_udp_request =
					UdpRequests.LastOrDefault(item => (byte)item.Operation == operCodeOfRequest && item.IsSent && item.SessionID == sessionID)
					??
					UdpRequests.LastOrDefault(item => (byte)item.Operation == operCodeOfRequest && item.IsSent && EchoesRequest(item))
					??
					UdpRequests.LastOrDefault(item => item.SessionID == sessionID && item.IsSent)
					??
					UdpRequests.LastOrDefault(item => item.SrcPort == dstPort && item.DstPort == srcPort && item.IsSent && !item.AcceptOnlyExpectedOperationCode && EchoesRequest(item))
					;
			}

			if (actual_udp_request == null) return;


			actual_udp_request.EnqueueResponse(this, dataBuffer, ipRemote, srcMACAddr);
		}

		#region Internal communication
		/// <summary>
		/// Send packet over already opened communicator if It is present.
		/// </summary>
		/// <param name="ep">udp end point</param>
		/// <param name="request">request reference</param>
		/// <param name="retries"></param>
		/// <returns>false if the communicator is disposed/unavailable or the packet cannot be sent after the retries expired, true otherwise.</returns>
		internal bool SendRequest(INetworkEndPoint ep, UdpRequest request, int retries = 1) => SendRequestResult(ep, request, retries) == NetworkManagementErrorCode.NONE;
		/// <summary>
		/// Internal, sends a UDP request to a specific endpoint
		/// </summary>
		/// <param name="ep"></param>
		/// <param name="request"></param>
		/// <param name="retries"></param>
		/// <returns></returns>
		internal NetworkManagementErrorCode SendRequestResult(INetworkEndPoint ep, UdpRequest request, int retries = 1)
		{
			if (Communicator?.IsOpen != true) Start();
			if (Communicator == null) return NetworkManagementErrorCode.COMMUNICATOR_NULL;

			return Communicator.SendUDPRequest(ep, request, retries);
		}


		/// <summary>
		/// Does a UDP operation. Uninterruptedly sends the message and awaits for a response
		/// </summary>
		/// <param name="message"></param>
		internal bool DoOperation(ModuleSendUdpMsgData message)
		{
			return DoOperation([message]);
		}

		/// <summary>
		/// Does a UDP operation. Uninterruptedly sends messages and awaits for its responses
		/// </summary>
		/// <param name="messages"></param>
		internal bool DoOperation(IEnumerable<ModuleSendUdpMsgData> messages)
		{
			if (!messages.Any()) return false;

			var copy = messages.ToArray();
			try
			{
				if (!SendMessages(messages))
				{
					return false;
				}

				do
				{
					bool hasNoReceived = false;
					foreach (var msg in messages)
					{
						if (msg.ReceiveAndDequeue() == null)
						{
							hasNoReceived = true;
						}
					}

					if (hasNoReceived) //performance improvement
					{
						Thread.Sleep(2);
					}

					messages = messages.Where(msg => !msg.IsReceived && msg.UdpRequest?.HasEllapsedSinceStart(msg.Timeout) == false).ToArray();
				}
				while (messages.Any());


				return copy.All(item => item.IsReceived);

			}
			finally
			{
				ClearAfterOper(copy.Select(msg => msg.UdpRequest!));
			}
		}

		/// <summary>
		/// Does a UDP operation. Uninterruptedly sends the request and awaits for the response (linear state)
		/// </summary>
		/// <param name="request"></param>
		internal bool DoOperation(MultipleModulesSendUdpMsgData msgData)
		{
			if (!msgData.Modules.Any()) return false;

			try
			{
				if (!SendMessages(msgData))
				{
					return false;
				}

				do
				{
					if (!msgData.ReceiveAndDequeue()) Thread.Sleep(2);
					if (msgData.UdpRequest.HasEllapsedSinceStart(msgData.Timeout)) break;

				} while (msgData.ModulesRcvMap.Any(kvp => !kvp.Value));

				return msgData.ModulesRcvMap.All(kvp => kvp.Value);
			}
			finally
			{
				ClearAfterOper(msgData.UdpRequest);
			}
		}

		/// <summary>
		/// Sends messages.
		/// </summary>
		/// <param name="messages"></param>
		internal bool SendMessages(IEnumerable<ModuleSendUdpMsgData> messages)
		{
			var sendable = Communicator?.IsPCAP == true
				? messages
				: messages.Where(msg => !msg.SendViaPCAP);

			if (Communicator?.IsPCAP != true)
			{
				var list = messages.Where(msg => msg.SendViaPCAP);
				if (list.Any())
				{
					Logger.MainLogger.Info("Pcap is needed for the following messages: " + string.Join(", ", list.Select(item => $"[{item}]")));
				}
			}

			foreach (ModuleSendUdpMsgData msg in sendable)
			{
				if (msg.UdpRequest != null)
				{
					try
					{
						UdpRequests.Add(msg.UdpRequest);

						SendRequest(msg.SendEndPoint, msg.UdpRequest, msg.SendTimes);
					}
					catch (Exception exc)
					{
						Logger.MainLogger.Info($"ERROR! {msg} send to {msg.SendEndPoint} Ex. = {exc}");



						if (msg != messages.First())
							break; //start counting/processing..
						else
							return false; //exit operation, since no re-send/processing is possible
					}
				}
			}

			foreach (var msg in messages)
			{
				msg.UdpRequest?.StartTimeoutMeasurement();
			}

			return true;
		}

		/// <summary>
		/// Sends messages.
		/// </summary>
		/// <param name="messages"></param>
		internal bool SendMessages(MultipleModulesSendUdpMsgData msgData)
		{
			var nodes = Communicator?.IsPCAP == true
				? msgData.Modules
				: msgData.Modules.Where(item => !msgData.ModulesPCAPNeeded.Contains(item));

			if (Communicator?.IsPCAP != true && msgData.ModulesPCAPNeeded.Any())
			{
				Logger.MainLogger.Info($"{msgData.RcvCode} Skip the following nodes as they need PCAP and no PCAP is present (most likely due to duplicated ips): {string.Join(", ", msgData.ModulesPCAPNeeded.Select(module => module.FullDescription))}");
			}

			UdpRequests.Add(msgData.UdpRequest);
			foreach (var node in nodes)
			{
				try
				{
					SendRequest(node, msgData.UdpRequest, msgData.SendTimes);
				}
				catch (Exception exc)
				{
					Logger.MainLogger.Info($"ERROR! {node} {msgData.StrRcvCodeHex} send Ex. = {exc}");

					if (node != nodes.First())
						break; //start counting/processing..
					else
						return false; //exit operation, since no re-send/processing is possible
				}
			}

			msgData.UdpRequest.StartTimeoutMeasurement();

			return true;
		}


		/// <summary>
		/// Clears the data structures after the operation
		/// </summary>
		/// <param name="requests"></param>
		internal void ClearAfterOper(IEnumerable<UdpRequest> requests)
		{
			foreach (var request in requests)
			{
				UdpRequests.Remove(request);
			}
		}

		internal void ClearAfterOper(UdpRequest request)
		{
			UdpRequests.Remove(request);
		}
		#endregion

		internal SafeList<UdpRequest> UdpRequests { get; private set; } = new();


		protected class ISDummyNode : ISNode
		{
			public ISDummyNode(uint sn, uint ipaddrdword) : base(sn, ipaddrdword) { }
			public ISDummyNode(byte[] buffer) : base(buffer) { }



			public override string FullDescription => $"Dummy Node {IPv4Address.ToStringIPMask()} of sn {NodeSerialNumber}";

			public override bool IsLocallyDiscovered => false;

			internal override ISCommunicator? PCEndpoint => null;

			internal override ISCommunicator? GetBestPCEndpoint() => null;

			internal override IEnumerable<ISCommunicator>? GetPCEndpoints() => null;
		}
	}
}
