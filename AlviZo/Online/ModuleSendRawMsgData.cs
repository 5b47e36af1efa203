/*
 * Tracks one raw message sent to a node: the request, send count, timeout and an optional reply
 * check. It drains the request's reply queue one buffer at a time.
 */
namespace AlviZo.Online {
    using global::AlviZo.Nodes;

    internal class ModuleSendRawMsgData {

        internal bool IsReceived = false;

        internal ISNode Node { get; private set; }
        internal RawRequest RawRequest { get; private set; }
        internal int Timeout { get; private set; }
        internal int SendTimes { get; private set; }
        internal System.Func<byte[], bool> OnReceived { get; private set; }

        internal bool IsChecked { get; private set; }

        public ModuleSendRawMsgData(RawRequest request, ISNode node, int sendTimes, int timeout, System.Func<byte[], bool> onReceived = null) {
            RawRequest = request;
            Node = node;
            Timeout = timeout;
            SendTimes = sendTimes;
            OnReceived = onReceived;
        }

        public bool? ReceiveAndDequeue() {
            // Returns null when no non-null reply is queued, otherwise true. IsChecked is set only
            // when OnReceived accepts the buffer or none was given.
            if (!RawRequest.ReadQueue.TryDequeue(out byte[] buffer) || buffer is null) return null;

            IsReceived = true;

            if (OnReceived?.Invoke(buffer) ?? true) IsChecked = true;

            return true;
        }

    }
}
