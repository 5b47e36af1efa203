
/*
 * Reports whether the pcap library is present and supplies UDP or raw communicators bound to a
 * network device.
 */
namespace AlviZo.Online
{
	public interface IPcapService
	{
		bool IsPcapDLLFound { get; }

		IUDPCommunicator CreateUDPPCAPCommunicator(NetworkDevice device, IPv4Addressation ipv4, ushort port);

		IRawCommunicator GetRAWPCAPCommunicator(NetworkDevice device);
	}
}
