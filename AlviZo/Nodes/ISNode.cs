/*
 * Describes a discovered network module: one constructor parses a UDP discovery reply into serial
 * number, IPv4 settings, subtype and firmware version, and two others build a node from a serial
 * and IP or from an IP string. The IP getters forward to the shared IPv4Address object, and
 * Refresh updates that object in place when a newer reply for the same serial arrives. Lock-bit
 * state is mirrored onto the matching node (same serial, different instance) on each PC endpoint,
 * and the PLC-lock bit is also reflected into PacketFlags. Subclasses supply the endpoints, the
 * descriptions and the discovery mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace AlviZo.Nodes
{
    public abstract class ISNode : IISNode, IModuleID, INetworkEndPoint
    {
        #region STATIC PROPERTIES
        public static readonly byte[] ISMAC_AFTER_SN201298 = { 0x14, 0xB1, 0x25, 0xfc, 0xf1, 0xfe };
        public static readonly byte[] ISMAC_PRIOR_SN201298 = { 0x00, 0xbd, 0x32, 0xee, 0xe1, 0x31 };
        public static PhysicalAddress GetMACAddrOf(uint NodeSerialNumber)
        {
            // Serials above 201297 (e.g. 201298) use the first offset and first root, lower
            // serials the second; the serial is added to the offset before conversion.
            int input = NodeSerialNumber > 201297 ? 637334014 : 854516017;
            input += (int)NodeSerialNumber;
            byte[] ISMAC_ROOT = NodeSerialNumber > 201297 ? ISMAC_AFTER_SN201298 : ISMAC_PRIOR_SN201298;
            byte[] SNBytes = BitConverter.GetBytes((uint)input);
            // The four bytes of the sum are reversed so the MAC holds them most significant byte
            // first on a little-endian host.
            Array.Reverse(SNBytes, 0, 4);
            byte[] MAC_ADDRESS_BYTES = new byte[6];
            // Only the first two bytes of the chosen root form the MAC prefix; the remaining four
            // come from the serial-derived sum.
            Array.Copy(ISMAC_ROOT, 0, MAC_ADDRESS_BYTES, 0, 2);
            Array.Copy(SNBytes, 0, MAC_ADDRESS_BYTES, 2, 4);

            return new PhysicalAddress(MAC_ADDRESS_BYTES);
        }
        #endregion

        #region CONSTANTS

        private const int DISCOVER_BUFFER_LENGTH = 20;

        #endregion

        public abstract string FullDescription { get; }
        public abstract bool IsLocallyDiscovered { get; }
        public  byte[] DiscoverBuffer { get; internal set; }
        #region PUBLIC PROPERTIES
        public string ProfinetName { get; internal set; } = "N/A";
        public uint NodeSerialNumber { get; protected set; }
        public IPv4Addressation IPv4Address { get; protected set; }
        public PhysicalAddress MACAddr { get; protected set; }
        public IPAddress IPAddr => IPv4Address.IPAddr;
        public string StrIPAddr => IPv4Address.StrIP;
        public string SubnetMask => IPv4Address.StrMask;
        public string GatewayAddr => IPv4Address.StrGateway;
        public byte[] ArrIp => IPv4Address.ArrIP;
        public byte[] ArrMask => IPv4Address.ArrMask;
        public uint IPAddrDword => IPv4Address.IPAddrDword;
        public uint IPAddrDwordLEndian => IPv4Address.IPAddrDwordLEndian;
        public uint MaskDword => IPv4Address.MaskDword;
        /// <summary>
        /// Formats the MAC as colon-separated uppercase hex pairs, e.g. "00:BD:32:EE:E1:31".
        /// </summary>
        public string SourceMAC => string.Join(":", MACAddr.GetAddressBytes().Select(b => $"{b:X2}"));
        public byte NodeSubtype { get; protected set; }
        public ISNodeFWVersion FWVersion { get; protected set; }
        /// <summary>
        /// Keeps only the upper nibble of the subtype, e.g. 0x23 gives 0x20.
        /// </summary>
        public byte NodeDevtype => (byte)(NodeSubtype & 0xF0);
        public IFirmwareVersion NodeFWVersion => FWVersion;
        public DEVICE_MAINTYPE NodeEnumType => ModuleInfo.GetDeviceType(NodeSubtype);
        public DEVICE_SUBTYPE NodeEnumSubtype => ModuleInfo.GetDeviceSubtype(NodeSubtype);
        public bool HasDuplicatedIPOnPCEndpoint
        {
            get
            {
                ISCommunicator endp = PCEndpoint;
                if (endp is null) return false;
                // Compares by reference, so another instance with the same serial and IP also
                // counts as a duplicate.
                return endp.NodesOnEP.Any(other => other != this && other.IPAddrDword == this.IPAddrDword);
            }
        }

        public byte FirstLastFlag { get; internal set; }
        public byte PacketFlags { get; internal set; }
        #endregion

        #region Lockbits

        private bool _areLockBitsRead = false;
        public bool AreLockBitsRead
        {
            get => this._areLockBitsRead;
            set
            {
                // Writes the backing field of the other instances directly so their setters do not
                // propagate again.
                this._areLockBitsRead = value;

                foreach (ISCommunicator EP in GetPCEndpoints())
                {
                    // Only the first other node with this serial on each endpoint is updated.
                    ISNode otherNode = EP.NodesOnEP.FirstOrDefault(item => (item.NodeSerialNumber == this.NodeSerialNumber) && (item != this));
                    if (otherNode is not null) otherNode._areLockBitsRead = value;
                }
            }
        }

        private long _lockBits = 0x0;
        private long lockBits
        {
            get => this._lockBits;
            set
            {
                _lockBits = value;
                // Keeps PacketFlags bit 3 (0x08) in step with lock bit 4; e.g. lock bits 0x30 set
                // both DHCPDisabled and LockPLCMode, so 0x08 is set.
                if (LockPLCMode) this.PacketFlags |= (byte)(1 << 3);
                else this.PacketFlags &= unchecked((byte)~(1 << 3));
            }
        }
        internal long LockBits
        {
            get => this.lockBits;
            set
            {
                // The private setter is used on the other nodes so propagation happens once and
                // does not recurse.
                this.lockBits = value;

                foreach (ISCommunicator EP in GetPCEndpoints())
                {
                    ISNode otherNode = EP.NodesOnEP.FirstOrDefault(item => (item.NodeSerialNumber == this.NodeSerialNumber) && (item != this));
                    if (otherNode is not null) otherNode.lockBits = value;
                }
            }
        }

        public bool DHCPDisabled => (LockBits & (1L << 5)) == (1L << 5);   // Address lock bit, this bit disables DHCP in the module. 
        public bool LockPLCMode => (LockBits & (1L << 4)) == (1L << 4);
        #endregion
        // Gets whether this module is too old to include additional information in the UDP responses. 
        public bool IsOldFWWithNoNewUDPs
        {
            get
            {
                switch (NodeEnumType)
                {
                    case DEVICE_MAINTYPE.ERSC_ASIA:
                        return NodeFWVersion.IsLessOrEqualTo(1, 03);

                    case DEVICE_MAINTYPE.ERSC:
                        return NodeFWVersion.IsLessOrEqualTo(4, 25);

                    case DEVICE_MAINTYPE.VALRETRO:
                    case DEVICE_MAINTYPE.AI:
                    case DEVICE_MAINTYPE.IO:
                        if (NodeEnumSubtype == DEVICE_SUBTYPE.SEW)
                        {
                            // An AI module with the SEW subtype whose version passes
                            // IsBiggerThan(5, 52) and IsLessThan(5, 59) is also treated as old,
                            // despite being above the general SEW limit.
                            if (NodeEnumType == DEVICE_MAINTYPE.AI && NodeFWVersion.IsBiggerThan(5, 52) && NodeFWVersion.IsLessThan(5, 59)) return true;
                            return NodeFWVersion.IsLessOrEqualTo(5, 2);
                        }
                        return NodeFWVersion.IsLessOrEqualTo(5, 4);
                    default:
                        // Unlisted device types are assumed to send the newer replies.
                        return false;
                }
            }
        }
        public string ToStringIdentity() => $"\"{StrIPAddr}\"(SN{NodeSerialNumber})";
        public virtual bool IsDiscoveredByUnicast { get; internal set; }
        #region Constructors

        protected ISNode(byte[] _buffer)
        {
            byte[] discoverBuffer = new byte[DISCOVER_BUFFER_LENGTH];

            // Byte 3 of the reply gives the payload length and the payload starts at offset 8; if
            // the total length does not match, length minus 9 is used instead, then clamped to
            // 0..20.
            int ByteCount = _buffer[3];
            // E.g. a 28-byte reply with count 20 copies 20 bytes; a 30-byte reply with count 20
            // gives 21, which the clamp cuts to 20.
            int BytesFromBufferToCopy = _buffer.Length == (ByteCount + 8) ? ByteCount : _buffer.Length - 9;
            BytesFromBufferToCopy = BytesFromBufferToCopy < 0 ? 0 : BytesFromBufferToCopy;
            BytesFromBufferToCopy = discoverBuffer.Length < BytesFromBufferToCopy ? discoverBuffer.Length : BytesFromBufferToCopy;
            Array.Copy(_buffer, 8, discoverBuffer, 0, BytesFromBufferToCopy);

            // Reverses endianness so that it matches what we have on devices already made.
            Array.Reverse(discoverBuffer, 0, 4);
            // Reads the first four bytes most significant first on a little-endian host; the
            // second reverse restores the received order in DiscoverBuffer.
            NodeSerialNumber = BitConverter.ToUInt32(discoverBuffer, 0x00);
            Array.Reverse(discoverBuffer, 0, 4);

            // Reconstitutes the IPv4 address
            IPv4Address = IPv4Addressation.FromLittleEndian(BitConverter.ToUInt32(discoverBuffer, 4), BitConverter.ToUInt32(discoverBuffer, 8), BitConverter.ToUInt32(discoverBuffer, 12));

            FirstLastFlag = discoverBuffer[16];
            NodeSubtype = discoverBuffer[17];
            FWVersion = new ISNodeFWVersion(this, discoverBuffer[18], discoverBuffer[19]);
            // Serials below 200000 with firmware passing IsLessOrEqualTo(4, 1) get subtype 0x00,
            // written both to the property and to the stored buffer so both agree on the device
            // type.
            if ((NodeSerialNumber < 200000) && (NodeSubtype != 0) && NodeFWVersion.IsLessOrEqualTo(4, 1))
                NodeSubtype = discoverBuffer[17] = 0x00;

            // Packet flags come from the reply header, not from the copied payload.
            PacketFlags = _buffer[2];

            DiscoverBuffer = discoverBuffer;
        }

        protected ISNode(uint sn, uint ipaddrdword)
        {
            NodeSerialNumber = sn;
            IPv4Address = IPv4Addressation.FromLittleEndian(ipaddrdword, 0, 0);
            // The MAC is derived from the serial rather than read from the wire.
            MACAddr = GetMACAddrOf(sn);
        }
        protected ISNode(string strIPAddr)
        {
            IPv4Address = new IPv4Addressation(strIPAddr);
            // The serial stays 0 here, and the MAC is taken from Networking.ZERO_EP.
            MACAddr = Networking.ZERO_EP.MACAddr;
        }
        #endregion

        #region Internal API

        /// <summary>
        /// Returns whether the module has a particular function to be called on it. Not fullproof function, but intended to avoid calling UDP operations that don't exist in the module.
        /// Furthermore, based on packet analysis, we've realized that different responses are created depending on what model the modules (and their firmware) are.
        /// This function can be used to avoid calling UDP operations that will receive an answer in a different protocol. In case that happens, we can't receive the module's answer,
        /// and thus won't know if the factory default was reset.
        /// </summary>
        /// <param name="oper">The UDP operation to check</param>
        /// <returns>Whether the UDP operation should be called on the module or not.</returns>
        internal bool HasFWFunction(UDP_OPERATION oper)
        {
            // Only the factory-default operation is gated; every other operation returns true.
            if (oper == UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT)
            {
                // Any SEW subtype allows factory default before the device type is considered.
                if (ModuleInfo.IsSEWSubtype(NodeSubtype)) return true;
                switch (NodeEnumType)
                {
                    case DEVICE_MAINTYPE.VALRETRO:
                    case DEVICE_MAINTYPE.AI:
                    case DEVICE_MAINTYPE.IO:
                        return (NodeFWVersion.IsBiggerThan(6, 10));

                    case DEVICE_MAINTYPE.ERSC:
                        // ERSC firmware qualifies from 5.7 onward, or in the 4.27 up to 5.0
                        // (exclusive) range.
                        return (NodeFWVersion.IsBiggerOrEqualTo(5, 7) || (NodeFWVersion.IsBiggerOrEqualTo(4, 27) && NodeFWVersion.IsLessThan(5, 0)));

                    case DEVICE_MAINTYPE.AI_48V:
                        return NodeFWVersion.IsBiggerThan(1, 07);

                    default:
                        return true;
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Checks whether other could be the same logical device than this.
        /// </summary>
        /// <param name="other">The module we are checking for whether it is this one.</param>
        public bool TheSameAs(IModuleID other)
        {
            // Both the IP dword and the serial must match; null never matches.
            return other != null && other.IPAddrDword == this.IPAddrDword && other.NodeSerialNumber == this.NodeSerialNumber;
        }

        /// <summary>
        /// Sets the firmware version. This is done since after doing a firmware upgrade, it is needed to keep track of the version change.
        /// </summary>
        public void FirmwareUpgraded(byte major_rev, byte minor_rev)
        {
            // Changes the existing version object in place, so holders of NodeFWVersion see the
            // new revision.
            FWVersion.SetRev(major_rev, minor_rev);
        }

        internal virtual void Refresh(ISNode newModule)
        {
            // A module with a different serial is ignored, leaving this node unchanged.
            if (NodeSerialNumber != newModule.NodeSerialNumber) return;
            // Copies into the existing address object so the IP getters on this node reflect the
            // new values; subtype, lock bits and ProfinetName are not touched.
            IPv4Address.CopyFrom(newModule.IPv4Address);
            FirstLastFlag = newModule.FirstLastFlag;
            FWVersion.SetRev(newModule.FWVersion.Major, newModule.FWVersion.Minor);
            PacketFlags = newModule.PacketFlags;
        }

        internal abstract ISCommunicator PCEndpoint { get; }
        internal abstract ISCommunicator GetBestPCEndpoint();
        internal abstract IEnumerable<ISCommunicator> GetPCEndpoints();
    }
}
