/*
 * Shares one pcap capture session on a network adapter between a raw-frame user and any number of
 * UDP communicators. The nested raw communicator tracks usage handles, and UDP communicators sit
 * in a list. The device is opened by the first user and closed only when ShouldBeClosed finds
 * neither kind left. Opening starts a receive thread that hands UDP payloads or whole frames to
 * NetworkDevice. Every open or close of a user rebuilds the capture filter from the users that
 * remain, and outgoing UDP and raw requests are built into Ethernet frames and sent on the same
 * PacketCommunicator.
 */
using AlviZo;
using PcapDotNet.Base;
using PcapDotNet.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace MelneTra
{
	internal class PcapCommunicatorNetFramework
	{
		/// <summary>
		/// Reference-counted raw view of the shared session: several callers can Open it, each
		/// getting its own handle.
		/// </summary>
		class PcapRawCommunicator : AlviZo.Online.IRawCommunicator
		{
			PcapCommunicatorNetFramework Communicator;

            /// <summary>
            /// Read by SetDevFilter and ShouldBeClosed; while true the capture filter is not
            /// narrowed to UDP and the device is kept open.
            /// </summary>
            public bool ShouldBeOpenedFlag = false;
			
			/// <summary>
			/// One entry per successful Open; the raw side stays active while any entry remains.
			/// </summary>
			HashSet<Torvitor.UsageHandle> UsageHandles = new HashSet<Torvitor.UsageHandle>();

			public PcapRawCommunicator(PcapCommunicatorNetFramework communicator)
			{
				Communicator = communicator;
			}

			public bool IsOpen => Communicator.IsOpen && ShouldBeOpenedFlag; //No need to check if the thread is still running (IsRunning) because it catches all the exceptions and still is running
			/// <summary>
			/// False once the raw side is released, even while UDP users keep the receive thread
			/// alive.
			/// </summary>
			public bool IsRunning => Communicator.IsRunning && ShouldBeOpenedFlag;
			public bool IsSignalStopReceiving = true;
			public bool IsPCAP => true;

			/// <summary>
			/// The flags are set before OpenRawCommunicator because SetDevFilter reads
			/// ShouldBeOpenedFlag to choose the unrestricted filter; setting them afterwards would
			/// leave a UDP-only filter in place.
			/// </summary>
			public NetworkManagementErrorCode Open(out Torvitor.UsageHandle handle)
			{
				ShouldBeOpenedFlag = true;
				IsSignalStopReceiving = false;

				handle = new Torvitor.UsageHandle();
				UsageHandles.Add(handle);

				var error = Communicator.OpenRawCommunicator();

				// A failed open takes its handle back, and the raw filter stays on only for the
				// handles that remain.
				if (error != NetworkManagementErrorCode.NONE)
				{
					UsageHandles.Remove(handle);
					ShouldBeOpenedFlag = UsageHandles.Any();
				}

				return error;
			}

			public NetworkManagementErrorCode Close(Torvitor.UsageHandle handle)
			{
				UsageHandles.Remove(handle);
				if (UsageHandles.Any())
					return NetworkManagementErrorCode.NONE;

				// Only the last handle's Close turns the raw filter off.
				ShouldBeOpenedFlag = false;
				return Communicator.CloseRawCommunicator();
			}

			/// <summary>
			/// Receiving actually stops only when every UDP communicator has signalled too; see the
			/// outer SignalStopReceiving.
			/// </summary>
			public void SignalStopReceiving()
			{
				IsSignalStopReceiving = true;
				Communicator.SignalStopReceiving();
			}
			public NetworkManagementErrorCode SendRawRequest(AlviZo.Online.RawRequest request, int iRetries = 1, int sleep = 0)
			{
				return Communicator.SendRawRequest(request, iRetries, sleep);
			}
		}

		/// <summary>
		/// Runs ReceivePackets; created anew by each StartRcv.
		/// </summary>
		private Thread RcvThr;
		private ConcurrentQueue<byte> PacketQueue = new ConcurrentQueue<byte>();
		/// <summary>
		/// Checked on each pass of the receive loop; setting it ends the thread within about one
		/// read timeout.
		/// </summary>
		private bool StopRcvFlag;
		private NetworkDevice NetworkDevice;
		private PcapRawCommunicator _RawCommunicator;
		List<PcapUDPCommunicator> UdpCommunicators = new List<PcapUDPCommunicator>();

		internal bool IsOpen { get; private set; }
		/// <summary>
		/// Reports false as soon as a stop is signalled, even if the thread has not exited yet.
		/// </summary>
		internal bool IsRunning => !StopRcvFlag && RcvThr != null && RcvThr.IsAlive;
		internal PcapDotNet.Core.LivePacketDevice PcapDevice { get; private set; }
		internal PacketCommunicator PacketCommunicator { get; private set; }
		/// <summary>
		/// True only when the raw side is released and no UDP communicator is registered; the close
		/// paths call Close only then.
		/// </summary>
		bool ShouldBeClosed => !_RawCommunicator.ShouldBeOpenedFlag && !UdpCommunicators.Any();
		internal AlviZo.Online.IRawCommunicator RawCommunicator => _RawCommunicator;

        public PcapCommunicatorNetFramework(LivePacketDevice pcapDevice, NetworkDevice networkDevice)
		{
			PcapDevice = pcapDevice;
			NetworkDevice = networkDevice;
			_RawCommunicator = new PcapRawCommunicator(this);
		}

		internal PcapUDPCommunicator GenerateOnUDP(IPv4Addressation ipv4, ushort port)
		{
			return new PcapUDPCommunicator(this, ipv4, port);
		}

		/// <summary>
		/// Re-resolves the pcap device from the local machine's list on each Open. It keeps the
		/// first device whose Name contains the adapter's interface Id, and returns a distinct
		/// error code for an enumeration exception, a null list, an empty list or no match.
		/// </summary>
		private NetworkManagementErrorCode GetPCAPDevice()
		{
			List<LivePacketDevice> allDevices;
			try
			{
				allDevices = LivePacketDevice.AllLocalMachine.ToList();
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Info(string.Format("Get raw devices ex: {0}", ex));
				return NetworkManagementErrorCode.PCAP_GET_DEVICES;
			}
			if (allDevices == null)
				return NetworkManagementErrorCode.PCAP_DEVICES_NULL;
			if (allDevices.Count == 0)
				return NetworkManagementErrorCode.PCAP_DEVICES_EMPTY;

			var foundDevice = allDevices.FirstOrDefault(item => item.Name.Contains(NetworkDevice.NetwInterface.Id));
			if (foundDevice == null)
			{
				Torvitor.Logger.MainLogger.Info("PcapDevice of " + NetworkDevice.FullDescription + " (ID=" + NetworkDevice.NetwInterface.Id + ") has become null!");
				return NetworkManagementErrorCode.PCAP_DEVICE_NOT_FOUND;
			}
			PcapDevice = foundDevice;
			return NetworkManagementErrorCode.NONE;
		}

		/// <summary>
		/// Close runs first, so a reopen never leaves an earlier thread or communicator running.
		/// The receive thread is started only after the communicator exists, since its loop ends at
		/// once when PacketCommunicator is null.
		/// </summary>
		NetworkManagementErrorCode Open()
		{
			Close();
			StopRcvFlag = false;
			NetworkManagementErrorCode error = GetPCAPDevice();
			if (error != NetworkManagementErrorCode.NONE)
				return error;
			try
			{
				// Captures up to 65536 bytes per frame, skips frames this host sent, and uses a
				// 200 ms read timeout so ReceivePacket returns often enough for the loop to see
				// StopRcvFlag.
				PacketCommunicator = PcapDevice.Open(65536, PacketDeviceOpenAttributes.NoCaptureLocal | PacketDeviceOpenAttributes.MaximumResponsiveness, 200);
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Info(string.Format("Open communicator ex: {0}", ex));
				Close();
				return NetworkManagementErrorCode.UNABLE_TO_OPEN;
			}
			StartRcv();
			IsOpen = true;
			return NetworkManagementErrorCode.NONE;
		}

		/// <summary>
		/// Stopping takes two waits. The first gives the loop up to 1000 ms to notice the flag.
		/// Disposing the communicator then makes the loop condition false, and the second wait of
		/// up to 1800 ms covers a thread still blocked inside ReceivePacket.
		/// </summary>
		NetworkManagementErrorCode Close()
		{
			StopRcvFlag = true;
			WaitThrExit(1000);
			NetworkManagementErrorCode res = CloseDevice();
			WaitThrExit(1800);
			IsOpen = false;
			return res;
		}

		NetworkManagementErrorCode CloseDevice()
		{
			try
			{
				if (PacketCommunicator != null)
				{
					PacketCommunicator.Dispose();
					PacketCommunicator = null;
				}
			}
			catch (Exception ex)
			{
			    Torvitor.Logger.MainLogger.Info(string.Format("WinPCAP Stop dev {0} exc: {1}", NetworkDevice.NetwInterface.Id, ex));
				return NetworkManagementErrorCode.UNABLE_TO_CLOSE;
			}
			finally
			{
				// Runs on the exception path as well, so a failed Dispose still leaves the field
				// null and the send methods return NOT_OPEN.
				PacketCommunicator = null;
			}
			return NetworkManagementErrorCode.NONE;
		}

		/// <summary>
		/// Waits only when a live thread exists; a join that times out is logged, and the caller
		/// continues anyway.
		/// </summary>
		void WaitThrExit(int timeout)
		{
			try
			{
				if (RcvThr == null)
					return;
				if (!RcvThr.IsAlive)
					return;
				if (!RcvThr.Join(timeout))
					Torvitor.Logger.MainLogger.Info(string.Format("RcvThr still running after {0} ms wait time!", timeout));
			}
			catch (Exception ex)
			{
                Torvitor.Logger.MainLogger.Info(string.Format("Pcap StopRcv exc: {0}", ex));
			}
		}

		void StartRcv()
		{
			RcvThr = new Thread(ReceivePackets);
			RcvThr.Start();
		}

		internal void SignalStopReceiving()
		{
			// Enumerable.All is true for an empty list, so with no UDP communicators only the raw
			// side's signal decides.
			StopRcvFlag = UdpCommunicators.All(comm => comm.IsSignalStopReceiving) && _RawCommunicator.IsSignalStopReceiving;
		}

        internal NetworkManagementErrorCode SendUDPRequest(IPv4Addressation ipv4Src, INetworkEndPoint destination, UdpRequest request, int iRetries = 1)
        {
	        if (PacketCommunicator == null)
	        {
                Torvitor.Logger.MainLogger.Info("Device not opened on " + NetworkDevice.FullDescription + " -> " + PcapDevice.Name);
		        return NetworkManagementErrorCode.NOT_OPEN;
	        }
	        PcapDotNet.Packets.Packet packet = BuildUDPPacket(NetworkDevice, ipv4Src, destination, request);
	        if (packet == null)
	        {
		        Torvitor.Logger.MainLogger.Info("Device packet fail to create on " + NetworkDevice.FullDescription + " " + PcapDevice.Name);
		        return NetworkManagementErrorCode.PACKET_NULL;
	        }

			try
			{
				// IsSent is set before the first send, so it stays true even when SendPacket
				// throws.
				request.IsSent = true;
				// With iRetries = 3 the same packet goes out three times, with a 5 ms pause
				// between sends but none after the last; iRetries below 1 sends nothing and still
				// returns NONE.
				for (var i = 1; i <= iRetries; ++i)
                {
                    PacketCommunicator.SendPacket(packet);
					if (i < iRetries)
						Thread.Sleep(5);
				}
			}
			catch (Exception ex)
            {
                Torvitor.Logger.MainLogger.Error(string.Format("Exc in send udp request for adapter {0}: {1}", NetworkDevice?.FullDescription ?? "", ex));
                return NetworkManagementErrorCode.UNABLE_TO_SEND;
			}

			return NetworkManagementErrorCode.NONE;
        }

		/// <summary>
		/// The send loops pause between repeats only when sleep is positive.
		/// </summary>
		internal NetworkManagementErrorCode SendRawRequest(AlviZo.Online.RawRequest request, int iRetries = 1, int sleep = 0)
		{
			if (PacketCommunicator == null)
			{
				Torvitor.Logger.MainLogger.Info("Device not opened on " + NetworkDevice.FullDescription + " -> " + PcapDevice.Name);
				return NetworkManagementErrorCode.NOT_OPEN;
			}

			try
			{
				request.IsSent = true;
				PcapDotNet.Packets.Packet rawPacket;
				if (request.ProtocolCode != null)
				{
					// With a protocol code the request Data is only the payload, and the EtherType
					// joins the two codes; for example, ProtocolCode 0x88 and SndCode 0xB5 give
					// 0x88B5.
					var ethernet = new PcapDotNet.Packets.Ethernet.EthernetLayer
					{
						Source = new PcapDotNet.Packets.Ethernet.MacAddress(string.Join(":", NetworkDevice.MACAddr.GetAddressBytes().Select(b => string.Format("{0:X2}", b)))),
						Destination = new PcapDotNet.Packets.Ethernet.MacAddress(string.Join(":", request.MACAddrDst.GetAddressBytes().Select(b => string.Format("{0:X2}", b)))),
						EtherType = (PcapDotNet.Packets.Ethernet.EthernetType)((request.ProtocolCode << 8) | request.SndCode),
					};
					var payload = new PcapDotNet.Packets.PayloadLayer { Data = new PcapDotNet.Packets.Datagram(request.Data) };
					rawPacket = new PcapDotNet.Packets.PacketBuilder(ethernet, payload).Build(DateTime.Now);
					for (var i = 1; i <= iRetries; ++i)
					{
						PacketCommunicator.SendPacket(rawPacket);
						if(i < iRetries && sleep > 0)
							Thread.Sleep(sleep);
					}
				}
				else
				{
					// Without a protocol code, Data is taken as a complete Ethernet frame and sent
					// as is.
					rawPacket = new PcapDotNet.Packets.Packet(request.Data, DateTime.Now, PcapDotNet.Packets.DataLinkKind.Ethernet);
					for (var i = 1; i <= iRetries; ++i)
					{
						PacketCommunicator.SendPacket(rawPacket);
						if (i < iRetries && sleep > 0)
							Thread.Sleep(sleep);
					}
				}
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Error(string.Format("Exc in send raw request for adapter {0}: {1}", NetworkDevice?.FullDescription ?? "", ex));
				return NetworkManagementErrorCode.UNABLE_TO_SEND;
			}

			return NetworkManagementErrorCode.NONE;
		}

		/// <summary>
		/// Returns null instead of throwing, which SendUDPRequest reports as PACKET_NULL.
		/// </summary>
		static PcapDotNet.Packets.Packet BuildUDPPacket(NetworkDevice devSrc, IPv4Addressation ipv4Src, INetworkEndPoint destination, UdpRequest request)
		{
			// A zero source port is replaced by the value from Networking.GetAvailablePort and
			// stored on the request.
			if (request.SrcPort == 0)
			{
				request.SrcPort = Networking.GetAvailablePort(30100, 0);
			}

			try
			{
				// MAC addresses are passed as colon-separated two-digit hex text, e.g. bytes 00 1A
				// 2B 3C 4D 5E become "00:1A:2B:3C:4D:5E".
				var ethernet = new PcapDotNet.Packets.Ethernet.EthernetLayer
				{
					Source = new PcapDotNet.Packets.Ethernet.MacAddress(string.Join(":", devSrc.MACAddr.GetAddressBytes().Select(b => string.Format("{0:X2}", b)))),
					Destination = new PcapDotNet.Packets.Ethernet.MacAddress(string.Join(":", destination.MACAddr.GetAddressBytes().Select(b => string.Format("{0:X2}", b)))),
					EtherType = PcapDotNet.Packets.Ethernet.EthernetType.None, // Will be filled automatically to IP
				};
				var ip = new PcapDotNet.Packets.IpV4.IpV4Layer //to have ip header
				{
					Source = new PcapDotNet.Packets.IpV4.IpV4Address(ipv4Src.IPAddrDword),
					CurrentDestination = new PcapDotNet.Packets.IpV4.IpV4Address(destination.IPAddr.ToString()),
					Fragmentation = PcapDotNet.Packets.IpV4.IpV4Fragmentation.None,
					HeaderChecksum = null, // Will be filled automatically.
					Identification = 123,
					Options = PcapDotNet.Packets.IpV4.IpV4Options.None,
					Protocol = null, // Will be filled automatically.
					Ttl = 100,
					TypeOfService = 0,
				};
				// A null Checksum together with CalculateChecksumValue lets the builder compute
				// the UDP checksum.
				var udp = new PcapDotNet.Packets.Transport.UdpLayer
				{
					SourcePort = request.SrcPort,
					DestinationPort = request.DstPort,
					Checksum = null,
					CalculateChecksumValue = true,
				};
				var payload = new PcapDotNet.Packets.PayloadLayer { Data = new PcapDotNet.Packets.Datagram(request.Data) };
				return new PcapDotNet.Packets.PacketBuilder(ethernet, ip, udp, payload).Build(DateTime.Now);
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Error(string.Format("Exception: {0}, ipv4: {1}", ex, ipv4Src.StrIP));
				return null;
			}
		}

		private void ReceivePackets() 
		{
			try
			{
				// The loop also ends when CloseDevice nulls PacketCommunicator. An exception ends
				// the thread after logging, and only a later Open starts a new one.
				while(PcapDevice != null && PacketCommunicator != null && !StopRcvFlag)
				{
					PcapDotNet.Packets.Packet packet;
					PacketCommunicatorReceiveResult result = PacketCommunicator.ReceivePacket( out packet );
					// Every non-Ok result, expected or not, sleeps 2 ms and polls again; only Ok
					// reaches the parsing below.
					switch(result)
					{
						case PacketCommunicatorReceiveResult.Timeout:
						case PacketCommunicatorReceiveResult.None:
						case PacketCommunicatorReceiveResult.Eof:
						case PacketCommunicatorReceiveResult.BreakLoop:
							Thread.Sleep(2);
							continue;

						case PacketCommunicatorReceiveResult.Ok:
							break;

						default:
							Thread.Sleep(2);
							Torvitor.Logger.MainLogger.Info(string.Format("PCAP rcv packet result {0} is unexpected", result));
							continue;
					}

					// Offsets assume a 14-byte Ethernet header and a 20-byte IPv4 header. Byte 23
					// is the IPv4 protocol field, 26 to 29 the source address, 34 and 36 the UDP
					// ports, and 42 the start of the UDP payload. The length check keeps these
					// reads inside the buffer.
					if (packet.Buffer.Length >= 50 && packet.Buffer[23] == 17)
					{
						//UDP
						UInt16 srcPort = BitConverter.ToUInt16(packet.Buffer, 34).ReverseEndianity();
						// Ports are stored big-endian on the wire, so each value read by
						// BitConverter is byte-swapped.
						UInt16 dstPort = BitConverter.ToUInt16(packet.Buffer, 36).ReverseEndianity();
						PhysicalAddress macAddrSrc = new PhysicalAddress(packet.Buffer.AsSpan(6, 6).ToArray());
						IPAddress ipv4 = new IPAddress(packet.Buffer.AsSpan(26, 4).ToArray());
						var data = packet.Buffer.AsSpan(42).ToArray();

						NetworkDevice.ProcessRcvUDPBuffer(data, ipv4, srcPort, dstPort, macAddrSrc);
					}
					else
					{
						// Any frame that is not UDP goes to the raw handler whole.
						NetworkDevice.ProcessRcvRAWBuffer(packet.Buffer);
						Thread.Sleep(2);
					}
				}
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Warn(string.Format("Exception in Receive Udp via PCAP for adapter {0} -> ex.hresult = {1}, Exc. = {2}",
					NetworkDevice.FullDescription, ex.HResult, ex));
			}
		}

		/// <summary>
		/// The device is reopened if it was never opened or its receive thread has stopped. The
		/// Contains check keeps a communicator from being listed twice, and the filter is rebuilt
		/// to include its port.
		/// </summary>
		internal NetworkManagementErrorCode OpenUdpCommunicator(PcapUDPCommunicator communicator)
		{
			if(!IsOpen || !IsRunning)
			{
				NetworkManagementErrorCode error = Open();
				if (error != NetworkManagementErrorCode.NONE)
					return error;
			}

			if (!UdpCommunicators.Contains(communicator)) 
				UdpCommunicators.Add(communicator);

			SetDevFilter();

			return NetworkManagementErrorCode.NONE;
		}

		internal NetworkManagementErrorCode CloseUdpCommunicator(PcapUDPCommunicator communicator)
		{
			// Removal comes first so that both the rebuilt filter and ShouldBeClosed see the list
			// without this communicator.
			UdpCommunicators.Remove(communicator);

			if (!IsOpen)
				return NetworkManagementErrorCode.NONE;

			SetDevFilter();

			return ShouldBeClosed ? Close() : NetworkManagementErrorCode.NONE;
		}

		internal bool HasUdpCommunicator(PcapUDPCommunicator communicator)
		{
			return UdpCommunicators.Contains(communicator);
		}

		internal NetworkManagementErrorCode OpenRawCommunicator()
		{
			if (!IsOpen || !IsRunning)
			{
				NetworkManagementErrorCode error = Open();
				if (error != NetworkManagementErrorCode.NONE)
					return error;
			}

			SetDevFilter();

			return NetworkManagementErrorCode.NONE;
		}

		/// <summary>
		/// The raw side's flag is already cleared by the caller, so the filter falls back to UDP
		/// ports and the device closes when no UDP user remains.
		/// </summary>
		internal NetworkManagementErrorCode CloseRawCommunicator()
		{
			if (!IsOpen)
				return NetworkManagementErrorCode.NONE;

			SetDevFilter();

			return ShouldBeClosed ? Close() : NetworkManagementErrorCode.NONE;
		}

		/// <summary>
		/// Builds a BPF filter. It drops frames whose source is this adapter's MAC and keeps those
		/// addressed to that MAC or to broadcast, then narrows by UDP port unless the raw side is
		/// active.
		/// </summary>
		private NetworkManagementErrorCode SetDevFilter()
		{
			var macAddr = string.Join(":", NetworkDevice.MACAddr.GetAddressBytes().Select(b => b.ToString("X2")));
			string macFilter = "not ether src " + macAddr + " and " +
							   "(ether dst " + macAddr + " or " +
							   "ether dst ff:ff:ff:ff:ff:ff)";
			if (_RawCommunicator.ShouldBeOpenedFlag)
				return SetFilter(macFilter);

			// A port of 0 or an empty list admits all UDP. One port gives "and udp and dst port
			// 5000". Ports 5000 and 5001 give "and udp and (dst port 5000 or dst port 5001)".
			var ports = UdpCommunicators.Select(comm => comm.LocalUDPPort).Distinct();
			if (!ports.Any() || ports.Any(port => port == 0))
				return SetFilter(macFilter + " and udp");

			if (ports.Count() == 1)
				return SetFilter(macFilter + string.Format(" and udp and dst port {0}", ports.First()));

			return SetFilter(macFilter + " and udp and (" + string.Join(" or ", ports.Select(port => string.Format("dst port {0}", port))) + ")");
		}

		/// <summary>
		/// Returns NOT_OPEN when no communicator exists, for example after a failed Open; a filter
		/// string pcap rejects is logged and reported as PCAP_SET_FILTER_FAIL.
		/// </summary>
		private NetworkManagementErrorCode SetFilter(string filter)
		{
			try
			{
				if (PacketCommunicator == null)
					return NetworkManagementErrorCode.NOT_OPEN;
				PacketCommunicator.SetFilter(filter);
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Info(string.Format("Set filter on {0} communicator ex: {1}", NetworkDevice.FullDescription, ex));
				return NetworkManagementErrorCode.PCAP_SET_FILTER_FAIL;
			}

			return NetworkManagementErrorCode.NONE;
		}
	}
}
