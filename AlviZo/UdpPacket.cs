/*
 * Each UdpPacket holds a datagram's bytes, source IP, optional source MAC and a millisecond
 * timestamp, and ReceivedUdpPacketThroughNetworkEndpoint pairs it with the ISCommunicator it came
 * through. UdpRequest tracks one outgoing request. Under a lock, EnqueueResponse appends each
 * reply to ReadQueue, records when it arrived and signals Ready unless WaitForMultipleAnswers is
 * set. A waiter calls StartTimeoutMeasurement first, then WaitForAnswer or the
 * HasEllapsed/HasNotReceived checks. All of these are measured on the request's own stopwatch,
 * which starts when the request is constructed. UdpRequestGroup only holds a SafeList of requests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Torvitor;

namespace AlviZo
{
    internal class UdpPacket
    {
        internal byte[] Buffer { get; private set; }

        internal IPAddress IPSource { get; private set; }
        internal PhysicalAddress MACSource { get; private set; }    //NULL for remote packets

        /// <summary>
        /// When EnqueueResponse fills this, it is the owning request's stopwatch reading, so it
        /// counts milliseconds since that request was created rather than wall-clock time.
        /// </summary>
        internal long AtMs { get; private set; }

        /// <summary>
        /// A packet counts as RAW exactly when a source MAC was passed in, so packets built without
        /// macSrc report false.
        /// </summary>
        internal bool IsRAW => MACSource != null;
        
        internal UdpPacket(byte[] data, IPAddress sourceIP, long atMs, PhysicalAddress macSrc = null)
        {
            MACSource = macSrc;
            IPSource = sourceIP;
            Buffer = data;
            AtMs = atMs;
        }

        /// <summary>
        /// Bytes are printed as decimal numbers separated by spaces; for example, {1, 255} gives
        /// "UdpPacket: 1 255".
        /// </summary>
        public override string ToString() => $"UdpPacket: {string.Join(" ",Buffer)}";
    }

    internal class ReceivedUdpPacketThroughNetworkEndpoint
    {
        internal ISCommunicator Endpoint { get; private set; }
        internal UdpPacket UdpPacket { get; private set; }

        internal ReceivedUdpPacketThroughNetworkEndpoint(UdpPacket udpPacket, ISCommunicator device)
        {
            UdpPacket = udpPacket;
            Endpoint = device;
        }
    }

    public class UdpRequest
    {

        public ushort SrcPort;
        public ushort DstPort = ISMessages.IS_MSG_PORT;

        internal System.Net.IPAddress ExpectedRemoteIP = null;

        public bool IsSent;

        /// <summary>
        /// Both timestamps are readings of the request's Stopwatch and not absolute times.
        /// </summary>
        private long EllapsedAtLastReceived;
        private long MsAtStartTimeoutMeasurement;

        internal bool WaitForMultipleAnswers = false;        //differs from multithread that we should hold the thread until
        public bool AcceptOnlyExpectedOperationCode = false; //UdpReceive expects various operations from multiple iSmodules.
                                                               //our latest request could match an earlier request that was dropped
                                                               //this could be volatile, so we'll be clear of it:
                                                               //we add to the request a list to match, and consume the requests that match only

        internal UDP_OPERATION Operation { get; private set; }
        internal int IOperation { get { return (int)Operation; } }
        internal uint SessionID { get; private set; }

        internal ConcurrentQueue<ReceivedUdpPacketThroughNetworkEndpoint> ReadQueue { get; private set; }
            = new ConcurrentQueue<ReceivedUdpPacketThroughNetworkEndpoint>();

        public long MsSinceLastReceived
        {
            // Before any reply arrives, EllapsedAtLastReceived is 0, so this equals the time since
            // creation.
            get { return Stopwatch.ElapsedMilliseconds - EllapsedAtLastReceived; }
        }
        public long MsSinceStartTimeoutMeasurement
        {
            get { return Stopwatch.ElapsedMilliseconds - MsAtStartTimeoutMeasurement; }
        }
        public long MsSinceCreation
        {
            get { return Stopwatch.ElapsedMilliseconds; }
        }
        
        internal AutoResetEvent Ready = new AutoResetEvent(false);
        /// <summary>
        /// Started by the field initializer, so every interval is counted from the moment the
        /// request is constructed.
        /// </summary>
        private Stopwatch Stopwatch = Stopwatch.StartNew();

        internal UdpRequest(byte[] data, UInt32 sessionID, UDP_OPERATION operation)
        {
            Data = data;
            SessionID = sessionID;
            Operation = operation;
        }

        public bool IsCLogixTagRequest => (Operation == UDP_OPERATION.PACKET_CFG_WRITE_TAG ||
                                            Operation == UDP_OPERATION.PACKET_CFG_READ_TAGS ||
                                            Operation == UDP_OPERATION.PACKET_CFG_SET_BIT ||
                                            Operation == UDP_OPERATION.PACKET_CFG_CLEAR_BIT);

        //external users inspect this class for various data
        public bool IsReceived { get; private set; }
        public byte[] Data { get; private set; }
        
        public void EnqueueResponse(ISCommunicator communicator, byte[] buffer, IPAddress remoteEP, PhysicalAddress remoteMAC = null)
        {
            // The lock makes the timestamp, the IsReceived flag and the enqueue one step with
            // respect to other EnqueueResponse calls on this request.
            lock (this)
            {
                EllapsedAtLastReceived = Stopwatch.ElapsedMilliseconds;
                IsReceived = true;
                ReadQueue.Enqueue(new ReceivedUdpPacketThroughNetworkEndpoint(new UdpPacket(buffer, remoteEP, EllapsedAtLastReceived, remoteMAC), communicator));
                //unicast
                if (!WaitForMultipleAnswers)
                    Ready.Set();
            }
        }

        public void StartTimeoutMeasurement()
        {
            MsAtStartTimeoutMeasurement = Stopwatch.ElapsedMilliseconds;
        }

        public bool HasEllapsedSinceStart(long ms)//ms: 1000
        {
            return MsSinceStartTimeoutMeasurement > ms;
        }
        /// <summary>
        /// True only if no reply has arrived at all since the request was reset or created and the
        /// measurement window has passed.
        /// </summary>
        public bool HasNotReceivedAnythingFor(long ms)//ms: 1000
        {
            return !IsReceived && MsSinceStartTimeoutMeasurement > ms;
        }
        /// <summary>
        /// This is the opposite case from the method above: at least one reply arrived, but the
        /// last one is older than ms.
        /// </summary>
        public bool HasNotReceivedSince(long ms)
        {
            return IsReceived && MsSinceLastReceived > ms;
        }

        /// <summary>
        /// Waits only for whatever is left of waitTime. For example, if measurement started 300 ms
        /// ago and waitTime is 1000, it blocks up to 700 ms; after 1200 ms it just polls. Without
        /// StartTimeoutMeasurement, the count runs from creation.
        /// </summary>
        public bool WaitForAnswer(int waitTime) 
        {
            long msSTM = MsSinceStartTimeoutMeasurement;//the moment it begins to wait
            if (msSTM > waitTime)
                return Ready.WaitOne(0);
            else
                return Ready.WaitOne((int)(waitTime - msSTM));
        }

        /// <summary>
        /// Clears only the receive state; packets already in ReadQueue and a pending Ready signal
        /// stay.
        /// </summary>
        public void Reset()
        {
            EllapsedAtLastReceived = 0;
            IsReceived = false;
        }

        /// <summary>
        /// Uses session 0 and operation NONE.
        /// </summary>
        public static UdpRequest FireAndForgetRequest(byte[] data)
        {
            return new UdpRequest(data, 0, UDP_OPERATION.NONE);
        }
        
        public override string ToString()
        {
            return $"UdpRequest {SessionID}(Oper 0x{IOperation:X} at {DstPort} on local {SrcPort})";
        }
    }

    internal class UdpRequestGroup
    {
        internal SafeList<UdpRequest> Requests = new SafeList<UdpRequest>();
    }
}
