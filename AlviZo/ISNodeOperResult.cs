/*
 * Pairs a node with an OPER_STATE and renders the pair as one line of text. The line has the
 * node's identity, a dash and a message for that state. Both OK and SKIP count as success.
 */
using AlviZo.Nodes;

using Torvitor;

namespace AlviZo
{
    public struct ISNodeOperResult : IOperResult
    {
        public ISNodeOperResult(ISNode node, OPER_STATE result)
        {
            Node = node;
            Result = result;
        }

        public ISNode Node { get; private set; }
        public OPER_STATE Result { get; private set; }

        /// <summary>
        /// This needs a non-null Node, which default(ISNodeOperResult) does not have.
        /// </summary>
        public string StrResult => $"{Node.ToStringIdentity()} - {TransformResultToStr()}";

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
                    // The message depends on whether the node was found locally or through a
                    // communicator.
                    return Node.IsLocallyDiscovered ? "Adapter not found" : "Communicator not found";

                case OPER_STATE.REQUEST_CREATION_FAILED:
                    return "Message request creation failed";
                // States with no case here, OK and SKIP among them, print their enum name.
                default:
                    return Result.ToString();
            }
        }

        public bool IsOKOrSkip => Result == OPER_STATE.OK || Result == OPER_STATE.SKIP;
    }
}
