/*
 * Describes one raw request to a MAC address, with its send and receive codes and its payload.
 * Replies are collected in a concurrent queue, and timing comes from a stopwatch started at
 * creation. The timeout checks return false until StartTimeoutMeasurement is called. Reset clears
 * the received state but keeps queued replies and the measurement start.
 */
#region Using Directives

using System.Collections.Concurrent;
using Torvitor;
using System.Diagnostics;
using System.Net.NetworkInformation;

#endregion

namespace AlviZo.Online {
    public class RawRequest {

        internal static byte OLD_IS_RAW_PROTOCOL_CODE => 128;
        PhysicalAddress _MACAddrDst = null;

        /// <summary>
        /// An unset or null destination reads as the broadcast MAC.
        /// </summary>
        public PhysicalAddress MACAddrDst { get => _MACAddrDst ?? Networking.BROADCAST.MACAddr; set => _MACAddrDst = value; }

        internal ConcurrentQueue<byte[]> ReadQueue { get; private set; } = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Null for requests built with the three-argument constructor, which also leaves SndCode
        /// at 0.
        /// </summary>
        public byte? ProtocolCode { get; private set; } = null;
        public byte SndCode { get; private set; }
        public byte RcvCode { get; private set; }
        public byte[] Data { get; private set; }

        public long MsSinceCreation => Stopwatch.ElapsedMilliseconds;
        public long MsSinceLastReceived => Stopwatch.ElapsedMilliseconds - EllapsedAtLastReceived;
        public long MsSinceStartTimeoutMeasurement => Stopwatch.ElapsedMilliseconds - MsAtStartTimeoutMeasurement;
        public bool IsReceived { get; private set; }
        public bool IsSent = false;

        private Stopwatch Stopwatch = Stopwatch.StartNew();
        private bool IsTimeoutStarted = false;
        private long EllapsedAtLastReceived = 0L;
        private long MsAtStartTimeoutMeasurement = 0L;

        internal RawRequest(PhysicalAddress macAddrDst, byte rcvCode, byte[] data) {
            MACAddrDst = macAddrDst;
            RcvCode = rcvCode;
            Data = data;
        }

        internal RawRequest(PhysicalAddress macAddrDst, byte protocolCode, byte sndCode, byte rcvCode, byte[] data) : this(macAddrDst, rcvCode, data) {
            ProtocolCode = protocolCode;
            SndCode = sndCode;
        }

        internal void EnqueueResponse(byte[] buffer) {
            // Records the timestamp, sets the flag and enqueues under one lock on this instance.
            lock (this) {
                EllapsedAtLastReceived = Stopwatch.ElapsedMilliseconds;
                IsReceived = true;
                ReadQueue.Enqueue(buffer);
            }
        }

        public void StartTimeoutMeasurement() {
            MsAtStartTimeoutMeasurement = Stopwatch.ElapsedMilliseconds;
            IsTimeoutStarted = true;
        }
        /// <summary>
        /// Each check is false before StartTimeoutMeasurement. For example, if it started at 1000
        /// ms and the clock now reads 1600 ms, HasEllapsedSinceStart(500) is true.
        /// </summary>
        public bool HasEllapsedSinceStart(long ms) => IsTimeoutStarted && this.MsSinceStartTimeoutMeasurement > ms;
        /// <summary>
        /// HasNotReceivedAnythingFor only applies while nothing has arrived. HasNotReceivedSince
        /// only applies after a reply, and it measures from the last one.
        /// </summary>
        public bool HasNotReceivedAnythingFor(long ms) => IsTimeoutStarted && !IsReceived && MsSinceStartTimeoutMeasurement > ms;
        public bool HasNotReceivedSince(long ms) => IsTimeoutStarted && IsReceived && MsSinceLastReceived > ms;

        /// <summary>
        /// Leaves queued buffers, IsSent and the measurement start untouched, so a fresh timeout
        /// window needs another StartTimeoutMeasurement call.
        /// </summary>
        public void Reset() {
            EllapsedAtLastReceived = 0L;
            IsReceived = false;
        }

        public override string ToString() => $"0x{SndCode:X2} -> SendData: {Data.ToStringHex()}";
    }

}
