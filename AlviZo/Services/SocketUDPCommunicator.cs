/*
 * Sends UDP datagrams from a socket bound to one local IPv4 address, and hands received datagrams
 * to the owning communicator on a background thread. Open closes any previous socket, binds a new
 * one and starts the receive thread. Close raises the stop flag, waits for the thread and then
 * closes the socket. The send path and the receive thread share the socket field, and the thread
 * polls the stop and suspend flags in its loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torvitor;

namespace AlviZo.Services
{
	class SocketUDPCommunicator : IUDPCommunicator
	{
		Socket socket;
		ISCommunicator Communicator;
		IPv4Addressation LocalIPv4;
		string DeviceDescription { get { return Communicator.FullDescription; } }

		Thread RcvThr;
		bool StopRcvFlag;
		bool SuspendRcvFlag;
		/// <summary>
		/// Zero before the first Open asks the OS for a port; BindSocket then stores the assigned
		/// port, so a later Open binds to that same port again.
		/// </summary>
		int LocalPort;

		public bool IsPCAP { get { return false; } }
		public bool IsRunning
		{
			// False as soon as a stop is signalled, even while the thread is still finishing its
			// last pass.
			get { return !StopRcvFlag && RcvThr != null && RcvThr.IsAlive; }
		}
		public bool IsOpen { get; private set; }

		public SocketUDPCommunicator(ISCommunicator communicator, IPv4Addressation localIPv4, int localPort = 0)
		{
			Communicator = communicator;
			LocalIPv4 = localIPv4;
			LocalPort = localPort;
		}

		public NetworkManagementErrorCode Open()
		{
			// Closing first lets Open be called again on an open instance; if the bind then fails,
			// IsOpen stays false.
			CloseSocket();

			var errCode = BindSocket();
			if (errCode != NetworkManagementErrorCode.NONE)
				return errCode;

			StartReceiveThread();
			this.IsOpen = true;
			return NetworkManagementErrorCode.NONE;
		}

		public NetworkManagementErrorCode Close()
		{
			// The loop checks the flag about once a millisecond, so the untimed Join returns after
			// the current pass; the socket is closed only after the thread has stopped using it.
			SignalStopReceiving();
			if (RcvThr != null && RcvThr.IsAlive)
				RcvThr.Join();
			RcvThr = null;

			CloseSocket();

			return NetworkManagementErrorCode.NONE;
		}

		public NetworkManagementErrorCode SendUDPRequest(INetworkEndPoint ep, UdpRequest request, int retries)
		{
			if (socket == null)
			{
				Torvitor.Logger.MainLogger.Warn(string.Format("Unable to send a request via {0} for code 0x{1} to {2} / {3} with data {4} -> socket is null", DeviceDescription, request.IOperation.ToString("X2"), ep.MACAddr, ep.IPAddr, request.Data.ToStringHex()));
				return NetworkManagementErrorCode.NOT_CREATED;
			}

			request.IsSent = true;

			if (request.Data == null || request.Data.Length == 0)
			{
				Torvitor.Logger.MainLogger.Warn(string.Format("Request {0} for code 0x{1} to {2} / {3} with empty data!", DeviceDescription, request.IOperation.ToString("X2"), ep.MACAddr, ep.IPAddr));
				return NetworkManagementErrorCode.PACKET_NULL;
			}

			var epDestination = new IPEndPoint(ep.IPAddr, request.DstPort);
			var sndErrCode = NetworkManagementErrorCode.UNABLE_TO_SEND;

			// AddRoute fills this when it adds a host route, and it is handed to DeleteRoute after
			// the sends.
			IntPtr routeAddId = IntPtr.Zero;

			// A host route through the interface index reported by the communicator is added only
			// for unicast destinations, and only when a local address is set; broadcasts go out
			// without it.
			if (!object.Equals(ep.IPAddr, IPAddress.Broadcast) && LocalIPv4.IPAddrDword != 0)
			{
				var dstIp = new IPv4Addressation(ep.IPAddr);
				if (Communicator.GetRouteIdx(LocalIPv4, dstIp, out uint? idx) && idx != null)
				{
					OSShell.Instance?.AddRoute(LocalIPv4.IPAddrDwordLEndian, idx.Value, dstIp.IPAddrDwordLEndian, ref routeAddId);
				}
			}
			try
			{
				// Each attempt sends the whole datagram, with 5 ms between attempts, and one
				// complete send is enough for NONE. For example, retries = 3 gives three sends and
				// 10 ms of pauses, while retries <= 0 sends nothing and returns UNABLE_TO_SEND.
				for (int i = 1; i <= retries; i++)
				{
					var sentBytes = socket.SendTo(request.Data, SocketFlags.DontRoute, epDestination);
					if (sentBytes == request.Data.Length)
						sndErrCode = NetworkManagementErrorCode.NONE;
					if (i < retries)
						Thread.Sleep(5);
				}
			}
			catch (Exception ex)
			{
				// An exception ends the remaining attempts, but NONE from an earlier complete send
				// is still returned.
				Torvitor.Logger.MainLogger.Error(string.Format("Unable to send a packet via socket to \"{0}\" via {1} (ex.desc: {2})", ep.IPAddr, DeviceDescription, ex));
			}
			finally
			{
				// Runs even when a send threw, so the route is not left behind.
				if (!object.Equals(ep.IPAddr, IPAddress.Broadcast))
					OSShell.Instance?.DeleteRoute(routeAddId);
			}

			if (!socket.IsBound)
				Torvitor.Logger.MainLogger.Warn(string.Format("Sent a packet via {0} to device with IP {1}, but socket is not bound!", DeviceDescription, ep.IPAddr));

			return sndErrCode;
		}

		private NetworkManagementErrorCode BindSocket()
		{
			try
			{
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// Broadcast allows sends to the limited broadcast address, DontRoute keeps traffic
				// on directly attached networks, and the 20 ms timeout bounds ReceiveFrom in the
				// receive thread.
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
				socket.ReceiveTimeout = 20;
				socket.Bind(new IPEndPoint(LocalIPv4.IPAddr, this.LocalPort));
				if (socket.LocalEndPoint == null)
				{
					Torvitor.Logger.MainLogger.Error("Udp socket was bound to " + DeviceDescription + ", but local end point is null!");
					return NetworkManagementErrorCode.NOT_OPEN;
				}

				var localEp = (IPEndPoint)socket.LocalEndPoint;
				this.LocalPort = localEp.Port;  // in case port = 0 was sent, we've gotten some dynamic local port
				if (!object.Equals(localEp.Address, LocalIPv4.IPAddr) ||
					(localEp.Address.Equals(Networking.ZERO_EP.IPAddr) && (!Communicator.IsVPN || !object.Equals(LocalIPv4.IPAddr, IPAddress.Any))))
				{
					Torvitor.Logger.MainLogger.Error(string.Format("CreateSocket WARNING ({0}) -> Bind to {1}, port {2}", localEp.Address, DeviceDescription, LocalPort));
				}
				else
					Torvitor.Logger.MainLogger.Info(string.Format("CreateSocket ({0}) -> Bound to {1}, port {2}", localEp.Address, DeviceDescription, LocalPort));

				return NetworkManagementErrorCode.NONE;
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Error(string.Format("Unable to udp socket for adapter {0} on port {1}. ErrCode = {2}. Exc. = {3}", DeviceDescription, LocalPort, ex.HResult, ex.ToString()));
				try
				{
					if (socket != null)
						socket.Close();
				}
				catch (Exception) { }
				// Any failure in creating, configuring or binding the socket is reported as
				// PORT_TAKEN.
				return NetworkManagementErrorCode.PORT_TAKEN;
			}
		}

		public void SignalStopReceiving()
		{
			this.StopRcvFlag = true;
		}

		private void CloseSocket()
		{
			// With no socket this only clears IsOpen; if Close throws, the error is logged and the
			// field is still cleared.
			if (socket == null)
			{
				this.IsOpen = false;
				return;
			}

			try
			{
				socket.Close();
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Info(string.Format("Failure closing socket? -> ex = {0}", ex));
			}
			socket = null;
			this.IsOpen = false;
		}

		private void StartReceiveThread()
		{
			// A live thread is asked to stop and given up to 1 s to exit, then a new thread
			// starts on the new socket.
			if (RcvThr != null && RcvThr.IsAlive)
			{
				SignalStopReceiving();
				RcvThr.Join(1000);
			}
			// The flags are reset before the thread starts, so a stop signalled right after Open
			// is not lost.
			SuspendRcvFlag = false;
			StopRcvFlag = false;
			try
			{
				RcvThr = new Thread(new ThreadStart(ReceivePackets));
				RcvThr.Start();
			}
			catch (Exception ex)
			{
				Torvitor.Logger.MainLogger.Error(string.Format("Unable to start Capture interface {0} (Exception description: {1})", DeviceDescription, ex));
			}
		}

		private void ReceivePackets()
		{
			try
			{
				// Without a bound socket that has a local end point, the thread logs and exits at
				// once.
				if (socket == null)
				{
					Torvitor.Logger.MainLogger.Error("Receive packets of device " + DeviceDescription + " started with socket = null");
					return;
				}

				if (!socket.IsBound)
				{
					Torvitor.Logger.MainLogger.Error("Receive packets of device " + DeviceDescription + " started with socket not bound");
					return;
				}

				if (socket.LocalEndPoint == null)
				{
					Torvitor.Logger.MainLogger.Error("Receive packets of device " + DeviceDescription + " started with socket not bound");
					return;
				}

				// One buffer is reused for every datagram, so each payload is copied before it is
				// passed on.
				var buffer = new byte[4096];
				var bound = (IPEndPoint)socket.LocalEndPoint;
				// This is only logged: a specific local address was requested, but the socket
				// ended up on 0.0.0.0.
				if (!object.Equals(LocalIPv4.IPAddr, IPAddress.Any) && object.Equals(bound.Address, IPAddress.Any))
					Torvitor.Logger.MainLogger.Error("UDP socket ThreadReceiver for " + DeviceDescription + " is BINDED to 0.0.0.0");

				while (!StopRcvFlag)
				{
					// While suspended, the loop idles in 5 ms steps and still sees a stop request.
					if (SuspendRcvFlag)
					{
						Thread.Sleep(5);
						continue;
					}

					// The catch below may clear the socket field, which ends the thread on the
					// next pass.
					if (socket == null)
					{
						Torvitor.Logger.MainLogger.Error("Receive packets of device " + DeviceDescription + " socket became null");
						return;
					}

					if (!socket.IsBound)
					{
						Torvitor.Logger.MainLogger.Error("Receive packets of device " + DeviceDescription + " socket became not bound");
						return;
					}

					// Polling Available instead of blocking in ReceiveFrom lets the loop check the
					// stop flag about once a millisecond.
					if (socket.Available == 0)
					{
						Thread.Sleep(1);
						continue;
					}

					try
					{
						EndPoint rcvEp = new IPEndPoint(IPAddress.Any, 0);
						int dwNumRead = socket.ReceiveFrom(buffer, ref rcvEp);
						var rcvEpIP = (IPEndPoint)rcvEp;
						// Datagrams of 8 bytes or more go to the communicator with the sender's
						// address and port and the local bound port; shorter non-empty ones are
						// logged byte by byte and dropped.
						if (dwNumRead >= 8)
							Communicator.ProcessRcvUDPBuffer(buffer.AsSpan(0, dwNumRead).ToArray(), rcvEpIP.Address, rcvEpIP.Port, bound.Port);
						else if (dwNumRead != 0)
							Torvitor.Logger.MainLogger.Info(string.Format(">>> SKIPPED an UDP answer on dev {0} from IP = {1},port {2} of {3} bytes >>>>> {4}", DeviceDescription, rcvEpIP.Address, rcvEpIP.Port, dwNumRead, string.Join(" ", buffer.AsSpan(0, dwNumRead).ToArray())));
					}
					catch (Exception ex)
					{
						if (-2147467259 != ex.HResult && -2146232798 == ex.HResult)       // closed socket
							socket = null;
						// After a receive error, the loop pauses 5 ms before polling again.
						Thread.Sleep(5);
					}
				}
			}
			catch (Exception ex)
			{
				// An exception outside the per-datagram handler ends the thread after it is
				// logged, and IsRunning then reports false.
				Torvitor.Logger.MainLogger.Error(string.Format("Exception in Receive Udp for adapter {0} ex.hresult = {1} , desc. {2} ", DeviceDescription, ex.HResult, ex));
			}
		}
	}
}
