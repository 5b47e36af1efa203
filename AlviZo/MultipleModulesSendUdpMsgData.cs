/*
 * Tracks one UDP request sent to several nodes and checks each reply against it. ReceiveAndDequeue
 * is called repeatedly: it waits for an answer, takes one packet off the request's queue and maps
 * it to a node by MAC for raw packets or by IP otherwise. It then checks the reply code and, for
 * CLogix tag requests, the session and operation bytes. Only then does it pass the buffer to
 * OnReceived and mark the node as answered in ModulesRcvMap.
 */
using Torvitor;
using static Torvitor.Logger;
using AlviZo.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZo
{
    internal class MultipleModulesSendUdpMsgData
    {
        /// <summary>
        /// Every target node starts at false; duplicates in the constructor input are added once.
        /// </summary>
        public Dictionary<ISNode, bool> ModulesRcvMap { get; private set; } = new Dictionary<ISNode, bool>();
        public UDP_OPERATION RcvCode { get; private set; }

        /// <summary>
        /// Starting at -1000 lets the first timeout log as soon as MsSinceCreation exceeds 0; after
        /// a log at 2500 ms the next one needs more than 3500 ms.
        /// </summary>
        long LastLogUdpRequest = -1000;

        public List<ISNode> ModulesPCAPNeeded { get; internal set; }
        public IEnumerable<ISNode> Modules
        {
            get
            {
                return ModulesRcvMap.Keys;
            }
        }
        public UdpRequest UdpRequest { get; private set; }
        public int Timeout { get; private set; }
        public int SendTimes { get; private set; }
        public Action<ISNode, byte[]> OnReceived { get; private set; }
        public string StrRcvCodeHex
        {
            get
            {
                // Formats the code as uppercase hex, for example 31 becomes 0x1F.
                return "0x" + RcvCode.ToString("X");
            }
        }

        public MultipleModulesSendUdpMsgData(UDP_OPERATION rcvCode, IEnumerable<ISNode> modules, UdpRequest request, int sendTimes, int timeout, Action<ISNode, byte[]> onReceived = null)
        {
            RcvCode = rcvCode;
            UdpRequest = request;
            Timeout = timeout;
            SendTimes = sendTimes;
            OnReceived = onReceived;

            foreach (var key in modules)
            {
                if (!ModulesRcvMap.ContainsKey(key))
                    ModulesRcvMap.Add(key, false);
            }
        }


        /// <summary>
        /// Dequeue and check if is the desired UDP message
        /// </summary>
        public bool ReceiveAndDequeue()
        {
            // For single-answer requests a failed wait returns true without dequeuing, logging at
            // most once per second; multiple-answer requests skip the wait.
            if (!UdpRequest.WaitForMultipleAnswers && !UdpRequest.WaitForAnswer(Timeout))
            {
                if (UdpRequest.MsSinceCreation - LastLogUdpRequest > 1000)
                {
                    MainLogger.Info($"Timeout when waiting for code {StrRcvCodeHex} of {Modules.Count()} modules.");
                    LastLogUdpRequest = UdpRequest.MsSinceCreation;
                }

                return true;
            }

            // False means nothing was taken from the queue; every other path returns true, whether
            // the packet was accepted or rejected.
            if (!UdpRequest.ReadQueue.TryDequeue(out ReceivedUdpPacketThroughNetworkEndpoint rcvUdpPacket) || rcvUdpPacket is null)
            {
                return false;
            }

            ISNode module;

            if (rcvUdpPacket.UdpPacket.IsRAW)
            {
                module = Modules.FirstOrDefault(node => node.MACAddr.Equals(rcvUdpPacket.UdpPacket.MACSource));

                if (module is null)
                {
                    MainLogger.Info($"FAIL! Received {StrRcvCodeHex} from mac {rcvUdpPacket.UdpPacket.MACSource}, but module with such MAC was not found!");
                    return true;
                }
            } else
            {
                module = Modules.FirstOrDefault(node => Equals(node.IPAddr, rcvUdpPacket.UdpPacket.IPSource));

                if (module is null)
                {
                    MainLogger.Info($"FAIL! Received {StrRcvCodeHex} from IP {rcvUdpPacket.UdpPacket.IPSource}, but module with such IP was not found!");
                    return true;
                }
            }

            if (rcvUdpPacket.UdpPacket.Buffer.Length < 1)
            {
                MainLogger.Info($"FAIL! {module} {StrRcvCodeHex} received 0 bytes!");
                return true;
            }

            // The first byte must equal the expected reply code.
            if (rcvUdpPacket.UdpPacket.Buffer[0] != (byte)RcvCode)
            {
                MainLogger.Info($"STRANGE! {module} waited for code {StrRcvCodeHex} but received code {rcvUdpPacket.UdpPacket.Buffer[0]}!");
                return true;
            }

            // CLogix replies must also echo the request's first two Data bytes as a session in
            // bytes 0 and 1 and carry the operation in byte 2, so byte 0 has to match both the
            // reply code and Data[0].
            if (UdpRequest.IsCLogixTagRequest)
            {
                if (UdpRequest.Data == null || UdpRequest.Data.Length < 2)
                {
                    MainLogger.Info($"STRANGE! {module} clogix request is less than 2 bytes ( or null )!");
                    return true;
                }

                if (rcvUdpPacket.UdpPacket.Buffer.Length < 3)
                {
                    MainLogger.Info($"STRANGE! {module} clogix request waited for more than 3 bytes message!");
                    return true;
                }

                if (rcvUdpPacket.UdpPacket.Buffer[2] != (byte)UdpRequest.Operation)
                {
                    MainLogger.Info($"STRANGE! {module} clogix request waited for oper {UdpRequest.Operation} but got {rcvUdpPacket.UdpPacket.Buffer[2]}!");
                    return true;
                }

                if (rcvUdpPacket.UdpPacket.Buffer[0] != UdpRequest.Data[0] || rcvUdpPacket.UdpPacket.Buffer[1] != UdpRequest.Data[1])
                {
                    MainLogger.Info($"STRANGE! {module} clogix request waited for session {UdpRequest.Data[0]}/{UdpRequest.Data[1]} but got {rcvUdpPacket.UdpPacket.Buffer[0]}/{rcvUdpPacket.UdpPacket.Buffer[1]}!");
                    return true;
                }
            }

            OnReceived?.Invoke(module, rcvUdpPacket.UdpPacket.Buffer);

            // Set only after every check has passed and the callback has returned.
            ModulesRcvMap[module] = true;

            return true;
        }
    }
}
