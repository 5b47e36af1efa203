/*
 * Pairs node data with an OPER_STATE and renders it as the node's IP string, a dash and a message.
 * It has factories for OK and SKIP results, and both count as success in IsOKOrSkip.
 */
using AlviZo.Nodes;

using Torvitor;

namespace AlviZo
{
    public struct NodeDataOperResult : IOperResult
    {
        public NodeDataOperResult(INodeData node, OPER_STATE result)
        {
            Node = node;
            Result = result;
        }

        public INodeData Node { get; private set; }
        public OPER_STATE Result { get; private set; }

        /// <summary>
        /// This needs a non-null Node. A default struct has none, so calling this on one throws.
        /// </summary>
        public string StrResult => $"{Node.StrIPAddr} - {TransformResultToStr()}";

        private string TransformResultToStr()
        {
            switch (Result)
            {
                case OPER_STATE.REQUEST_NOT_SENT:
                    return "Unable to send request";

                case OPER_STATE.NOT_RECEIVED:
                    return "No answer received";

                case OPER_STATE.NOT_APPLIED:
                    return "Could not apply operation";

                case OPER_STATE.PCAP_NEEDED:
                    return "Pcap needed";

                case OPER_STATE.DUPLICATED_IP_ADDR:
                    return "Duplicated IPAddress in network";

                case OPER_STATE.NODE_NO_MAC_ADDR:
                    return "Node MAC addr missing";

                case OPER_STATE.FW_UPGR_NEEDED:
                    return "Newer firmware needed";

                case OPER_STATE.NO_ENDPOINT_FOUND_FOR_NODE:
                    // Unlike ISNodeOperResult, this always names the communicator and never the
                    // adapter.
                    return "Communicator not found";

                case OPER_STATE.REQUEST_CREATION_FAILED:
                    return "Message request creation failed";

                // OK and SKIP reach this branch and print as their enum names.
                default:
                    return Result.ToString();
            }
        }

        public bool IsOKOrSkip => Result == OPER_STATE.OK || Result == OPER_STATE.SKIP;

        public static NodeDataOperResult OK(INodeData node) => new NodeDataOperResult(node, OPER_STATE.OK);
        /// <summary>
        /// This yields the SKIP state, so IsOKOrSkip is true and StrResult ends in SKIP.
        /// </summary>
        public static NodeDataOperResult SKIP_ERR_MSG(INodeData node) => new NodeDataOperResult(node, OPER_STATE.SKIP);
    }
}
