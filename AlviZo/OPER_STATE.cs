/*
 * Outcome states for an operation. OK comes first, so it has the value 0 and is the default,
 * followed by SKIP and ten other states.
 */
namespace AlviZo
{
    public enum OPER_STATE
    {
        OK,
        SKIP,
        REQUEST_NOT_SENT,
        NOT_RECEIVED,
        NOT_APPLIED,
        PCAP_NEEDED,
        DUPLICATED_IP_ADDR,
        NODE_NO_MAC_ADDR,
        FW_UPGR_NEEDED,
        NO_ENDPOINT_FOUND_FOR_NODE,
        ADAPTER_DISABLED,
        REQUEST_CREATION_FAILED,
    }
}
