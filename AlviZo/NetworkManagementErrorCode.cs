/*
 * Result codes for the network communication calls. NONE is the first member, so it has the value
 * 0 and is what a default-initialized variable holds.
 */
namespace AlviZo
{
    public enum NetworkManagementErrorCode
    {
        NONE,
        UNABLE_TO_OPEN,
        UNABLE_TO_CLOSE,
        PCAP_GET_DEVICES,
        PCAP_DEVICES_NULL,
        PCAP_DEVICES_EMPTY,
        PCAP_DEVICE_NOT_FOUND,
        PORT_TAKEN,
        NOT_OPEN,
        DISPOSED,
        PCAP_SET_FILTER_FAIL,
        UNABLE_TO_SEND,
        PCAP_UNABLE_TO_RECV,
        PACKET_NULL,
        NOT_CREATED,
        PCAP_EP_NO_MAC_ADDR,
        COMMUNICATOR_NULL,
        ADD_ROUTE_FAIL,
    }
}
