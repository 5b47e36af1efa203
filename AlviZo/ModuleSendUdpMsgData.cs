/*
 * Holds one outgoing UDP request with the reply code it expects, its target endpoint, its retry
 * count, its timeout and an optional callback. ReceiveAndDequeue waits on the request, takes one
 * queued packet and checks it. The check looks at the sender MAC when PCAP is used, then either a
 * clogix session and operation match or a first-byte reply code match. An accepted packet is
 * passed to OnReceived and sets IsReceived. The result is true when a packet is accepted, false on
 * a timeout or a rejected packet, and null when the queue has nothing to take.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Torvitor;
using static Torvitor.Logger;
using AlviZo.Nodes;

namespace AlviZo
{
    internal class ModuleSendUdpMsgData
    {
        /// <summary>
        /// Chains to the module constructor first, then adds extra first-byte codes that count as a
        /// valid reply alongside RcvCode.
        /// </summary>
        public ModuleSendUdpMsgData(UDP_OPERATION rcvCode, IEnumerable<byte> otherRcvCodes, ISNode module, UdpRequest request, int retries, int timeout, Action<Byte[]> onReceived = null) : this(rcvCode, module, request, retries, timeout, onReceived)
        {
            this.MultipleRcvCodes = otherRcvCodes;
        }
        public IEnumerable<byte> MultipleRcvCodes;
        /// <summary>
        /// Starting at -1000 lets the first timeout log as soon as MsSinceCreation is above 0 (at 5
        /// ms, 5 + 1000 &gt; 1000). After that, timeouts are logged at most once per second of
        /// request age.
        /// </summary>
        long LastLogUdpRequest = -1000L;
        public ModuleSendUdpMsgData(UDP_OPERATION rcvCode, ISNode module, UdpRequest request, int retries, int timeout, Action<Byte[]> onReceived = null)
        {
            RcvCode = rcvCode;
            Module = module;
            UdpRequest = request;
            Timeout = timeout;
            SendTimes = retries;
            OnReceived = onReceived;
        }
        public ModuleSendUdpMsgData(UDP_OPERATION rcvCode, INetworkEndPoint ep, UdpRequest request, int retries, int timeout, Action<Byte[]> onReceived = null)
        {
            RcvCode = rcvCode;
            CustomSendEndPoint = ep;
            UdpRequest = request;
            Timeout = timeout;
            SendTimes = retries;
            OnReceived = onReceived;
        }
        public UDP_OPERATION RcvCode { get; private set; }
        public ISNode Module { get; private set; }
        public UdpRequest UdpRequest { get; private set; }
        public INetworkEndPoint CustomSendEndPoint { get; set; }
        /// <summary>
        /// The custom endpoint wins for sending, but the module wins for receiving. A data object
        /// built with both therefore sends and receives through different endpoints.
        /// </summary>
        public INetworkEndPoint SendEndPoint => CustomSendEndPoint ?? Module;
        public INetworkEndPoint RcvEndPoint => Module ?? CustomSendEndPoint;
        public int Timeout { get; private set; }
        public int SendTimes { get; private set; }
        public Action<Byte[]> OnReceived { get; private set; }
        public bool IsReceived { get; set; }
        public bool SendViaPCAP{ get;internal set; }
        public string StrRcvCodeHex
        {
            get
            {
                if (this.MultipleRcvCodes != null)
                {
                    // RcvCode 0x12 with extra codes {0x13, 0x20} gives "0x12|0x13|0x20".
                    return "0x" + ((byte)RcvCode).ToString("X") + "|" + string.Join("|", this.MultipleRcvCodes.Select(code => "0x" + code.ToString("X")));
                }
                // Formats the enum value itself as hex, so the digit count follows the enum's
                // underlying type, unlike the byte cast above.
                return "0x" + RcvCode.ToString("X");
            }
        }
        public override string ToString()
        {
            if (this.Module == null) {
                if (CustomSendEndPoint == null) return $@"{UdpRequest} on {StrRcvCodeHex}";
                return $@"{CustomSendEndPoint} - {StrRcvCodeHex}";
            }
            return this.Module.FullDescription + " - " + this.StrRcvCodeHex;
        }
        public bool? ReceiveAndDequeue()
        {
            if (this.UdpRequest == null) return false;
            // Requests that wait for several answers skip the blocking wait and go straight to the
            // queue.
            if (this.UdpRequest.WaitForMultipleAnswers == false && this.UdpRequest.WaitForAnswer(this.Timeout) == false)
            {
                if (this.UdpRequest.MsSinceCreation - LastLogUdpRequest > 1000L)
                {
                    MainLogger.Info($"Timeout when waiting for code {this.StrRcvCodeHex} of {this.RcvEndPoint}");
                    LastLogUdpRequest = this.UdpRequest.MsSinceCreation;
                }
                return false;
            }

            // Null tells the caller that nothing was queued, which is different from a packet that
            // was read and rejected.
            if (this.UdpRequest.ReadQueue.TryDequeue(out ReceivedUdpPacketThroughNetworkEndpoint rcvUdpPacket) == false) return null;
            if (rcvUdpPacket == null) return null;
            //check mac
            if (SendViaPCAP && this.Module!=null)
            {
                // The "!= true" form rejects the packet when the source MAC is null as well as
                // when it differs.
                if(rcvUdpPacket.UdpPacket.MACSource?.Equals(this.Module.MACAddr)!=true)
                {
                    return false;
                }
            }
            if (rcvUdpPacket.UdpPacket.Buffer.Length < 1)
            {
                MainLogger.Info($@"FAIL! {RcvEndPoint} {this.StrRcvCodeHex} received 0 bytes!");
                return false;
            }
            // A reply with the newer-protocol answer header is accepted by the code check below
            // without comparing its first byte to RcvCode.
            bool isNewProtocol = rcvUdpPacket.UdpPacket.Buffer.Length >= 2 && rcvUdpPacket.UdpPacket.Buffer[0] == ISMessages.IS_PROTOCOL_BYTE1 && rcvUdpPacket.UdpPacket.Buffer[1] == ISMessages.IS_PROTOCOL_ANSWER_BYTE2;
            // For clogix requests the reply's first two bytes must echo the request's two session
            // bytes. The low nibble of the third byte must equal Operation, so 0x35 matches
            // operation 5.
            if (this.UdpRequest.IsCLogixTagRequest)
            {
                if (this.UdpRequest.Data == null || this.UdpRequest.Data.Length < 2)
                {
                    MainLogger.Info($@"STRANGE! {RcvEndPoint} clogix request is less than 2 bytes ( or null )!");
                    return false;
                }
                if (rcvUdpPacket.UdpPacket.Buffer.Length < 3)
                {
                    MainLogger.Info($@"STRANGE! {RcvEndPoint} clogix request waited for more than 3 bytes message!");
                    return false;
                }
                if ((rcvUdpPacket.UdpPacket.Buffer[2] & 0x0f) != (byte)this.UdpRequest.Operation)
                {
                    MainLogger.Info($@"STRANGE! {RcvEndPoint} clogix request waited for oper {this.UdpRequest.Operation} but got {rcvUdpPacket.UdpPacket.Buffer[2]}!");
                    return false;
                }
                if (rcvUdpPacket.UdpPacket.Buffer[0] != this.UdpRequest.Data[0] || rcvUdpPacket.UdpPacket.Buffer[1] != this.UdpRequest.Data[1])
                {
                    MainLogger.Info($@"STRANGE! {RcvEndPoint} clogix request waited for session {this.UdpRequest.Data[0]}/{this.UdpRequest.Data[1]} but got {rcvUdpPacket.UdpPacket.Buffer[0]}/{rcvUdpPacket.UdpPacket.Buffer[1]}!");
                    return false;
                }
            }
            else if (isNewProtocol == false && rcvUdpPacket.UdpPacket.Buffer[0] != (byte)this.RcvCode)
            {
                if (this.MultipleRcvCodes == null || !this.MultipleRcvCodes.Contains(rcvUdpPacket.UdpPacket.Buffer[0]))
                {
                    MainLogger.Info($"STRANGE! {RcvEndPoint} waited for code {this.StrRcvCodeHex} but received code {rcvUdpPacket.UdpPacket.Buffer[0]}!");
                    return false;
                }
            }
                // The callback runs before IsReceived is set, so code reading IsReceived from
                // inside the callback still sees false.
                this.OnReceived?.Invoke(rcvUdpPacket.UdpPacket.Buffer);
                this.IsReceived = true;
                return true;
        }
    }
}
