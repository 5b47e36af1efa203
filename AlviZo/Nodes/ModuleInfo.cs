/*
 * Decodes a node's one-byte subtype code and firmware version into device facts, and holds the
 * motor-type tables. The high nibble of the subtype gives the main type and the low nibble the
 * variant, and many predicates test just one of them, while the name lookups switch on the whole
 * byte. Register counts, connection registers, mode of operation and feature checks are derived
 * from those results. A static constructor fills seven shared motor lists once. GetMotorTypes
 * picks one of them for the general lookups, which search it in list order and return
 * MOTOR_TYPE.UNKNOWN when nothing matches.
 */
using System.Collections.Generic;
using AlviZo.Nodes;
using AlviZo;

namespace AlviZo.Nodes
{
    public static class ModuleInfo
    {
    
        /// <summary>
        /// Only the high nibble decides the main type, so the low nibble never matters. Example:
        /// 0x96 &amp; 0xF0 is 0x90, which gives AI, and 0x07 gives ERSC. High nibbles 0x10, 0xB0,
        /// 0xE0 and 0xF0 have no case and yield DEFAULT.
        /// </summary>
        public static DEVICE_MAINTYPE GetDeviceType(byte subtype)
        {
            switch (subtype & 0xF0)
            {
                case 0x00:
                    return DEVICE_MAINTYPE.ERSC;
                case 0x90:
                    return DEVICE_MAINTYPE.AI;
                case 0xC0:
                    return DEVICE_MAINTYPE.IO;
                case 0xD0:
                    return DEVICE_MAINTYPE.ERSC_ASIA;
                case 0x20:
                    return DEVICE_MAINTYPE.CONVEYNET_IP;
                case 0x30:
                    return DEVICE_MAINTYPE.VALRETRO;
                case 0xA0:
                    return DEVICE_MAINTYPE.AI_48V;
                case 0x40:
                    return DEVICE_MAINTYPE.RAPTOR;
                case 0x70:
                    return DEVICE_MAINTYPE.TILTLOGIX;
                case 0x80:
                    return DEVICE_MAINTYPE.CONVEYPROXY;
                case 0x50:
                    return DEVICE_MAINTYPE.GATEWAY_POWERCABLE;
                case 0x60:
                    return DEVICE_MAINTYPE.AI_POWERCABLE;
                default: return DEVICE_MAINTYPE.DEFAULT;
            }
        }

        /// <summary>
        /// Only the low nibble decides the variant. Values 0 and 1 both give REGULAR, while 0xB,
        /// 0xD, 0xE and 0xF have no case and give UNKNOWN. Example: 0xA7 &amp; 0x0F is 7, so the
        /// result is SEW whatever the main type is.
        /// </summary>
        public static DEVICE_SUBTYPE GetDeviceSubtype(byte subtype)
        {
            switch (subtype & 0x0F)
            {
                case 0:
                case 1:
                    return DEVICE_SUBTYPE.REGULAR;
                case 2:
                    return DEVICE_SUBTYPE.HTF;
                case 3:
                    return DEVICE_SUBTYPE.HTF_M8;
                case 4:
                    return DEVICE_SUBTYPE.BRIRORA;
                case 5:
                    return DEVICE_SUBTYPE.VALRETRO_AI;
                case 6:
                    return DEVICE_SUBTYPE.TINY;
                case 7:
                    return DEVICE_SUBTYPE.SEW;
                case 8:
                    return DEVICE_SUBTYPE.AI3_RC;
                case 9:
                    return DEVICE_SUBTYPE.AI3_FC;
                case 0xA:
                    return DEVICE_SUBTYPE.SEW_AI3;
                case 0xC:
                    return DEVICE_SUBTYPE.SEW_FCM;
                default:
                    return DEVICE_SUBTYPE.UNKNOWN;
            }
        }

        /// <summary>
        /// Keeps only the low byte of a register value and decodes it as a subtype byte. Example:
        /// 0x1296 becomes 0x96, which is AI. The static type of the argument chooses the overload,
        /// so a ushort value lands here and a byte lands in the overload above.
        /// </summary>
        public static DEVICE_MAINTYPE GetDeviceType(ushort reg)
        {
            return GetDeviceType((byte)(reg & 0xFF));
        }

        /// <summary>
        /// Masks to the low nibble before narrowing. This gives the same result as passing the
        /// register's low byte to the byte overload, which also reads only the low nibble.
        /// </summary>
        public static DEVICE_SUBTYPE GetDeviceSubtype(ushort reg)
        {
            return GetDeviceSubtype((byte)(reg & 0x0F));
        }

        /// <summary>
        /// Reads the subtype and firmware version from the node and delegates to the byte overload,
        /// so node must not be null. The default customerID of 0 never takes the customer-specific
        /// branch for subtype 149.
        /// </summary>
        public static string GetDeviceName(INodeData node, byte customerID = 0)
        {
            return ModuleInfo.GetDeviceName(node.NodeSubtype, customerID, node.NodeFWVersion);
        }

        /// <summary>
        /// Unlike GetDeviceType, this switches on the whole byte, so each product code has its own
        /// name. The cases are decimal, so 145 is 0x91. Codes that share a high nibble can have
        /// different names or none at all.
        /// </summary>
        public static string GetDeviceName(byte subtype, byte customerID, IFirmwareVersion fwVersion)
        {
            switch (subtype)
            {
                case 0:
                case 1:
                    return "ConveyLinx";
                case 2:
                    return "ConveyLinx-HTF";
                case 4:
                    return "ZoneMax";
                case 32:
                case 33:
                    return "CNIP";
                case 49:
                    return "DRC";
                case 55:
                    return "ECC-DFC-24-0B";
                case 65:
                    return "RaptorLinx-Ai-ST";
                case 66:
                    return "RaptorLinx-Ai-HT";
                case 145:
                    return "ConveyLinx-Ai";
                case 149:
                    // Subtype 149 is the only case whose name depends on customerID: the value 5
                    // gives the first name and any other value gives the second.
                    if (customerID == 5) { return "ConveyLinx-D-Global"; }
                    return "DRC-Ai";
                case 150:
                    return "ConveyLinx-Ai2";
                case 151:
                    // Subtype 151 is the only case that reads fwVersion; every other subtype
                    // ignores it. The 50-suffixed name is chosen when the version passes both
                    // IsBiggerOrEqualTo(5, 53) and IsLessOrEqualTo(5, 65). Outside that band, on
                    // either side, the 00 name is returned.
                    return fwVersion.IsBiggerOrEqualTo(5, 53)
                        && fwVersion.IsLessOrEqualTo(5, 65) ?
                        "ECC-DFC-24-50" : "ECC-DFC-24-00";
                case 152:
                    return "ConveyLinx-Ai3 RC";
                case 153:
                    return "ConveyLinx-Ai3 FC";
                case 154:
                    return "ECC-DFC-24-01";
                case 156:
                    return "ECC-DFC-24-02";
                case 155:
                    return "ConveyLinx-Ai3 FCM";
                case 193:
                    return "ConveyLinx-IO";
                case 199:
                    return "ECIO-8-24-00";
                case 209:
                    return "ConveyLinx-ECO";
                case 210:
                    return "ConveyLinx-ECO+";
                case 211:
                    return "ConveyLinx-ECO-L";
                case 166:
                    return "ConveyLinx-Ai2 48V";
                case 169:
                    return "ConveyLinx-Ai3 48V FC";
                case 170:
                    return "ECC-DFC-48-01";
                case 171:
                    return "ConveyLinx-Ai3 48V FCM";
                case 129:
                    return "ConveyProxy";
                case 135:
                    return "ECC-DFE-24-00";
                case 172:
                    return "ECC-DFC-48-02";
                case 167:
                    return "ECC-DFC-48-00";
                case 81:
                    return "PowerLine-GW";
                case 82:
                    return "PowerLine-GW Wi-Fi interface";
                case 164:
                    return "DRC-Ai2-48V";
                case 165:
                    return "DRC-Ai3-48V";
                case 97:
                    return "PowerLine-4ZoneAi";
                default:
                    // Unmapped bytes are shown in uppercase hex with no padding. Subtype 3 gives
                    // "Unknown ( 0x3 )" and 0xB3 gives "Unknown ( 0xB3 )".
                    return "Unknown ( 0x" + subtype.ToString("X") + " )";
            }
        }

        /// <summary>
        /// A coarser naming than GetDeviceName that merges some variants. Codes 0, 1 and 2 all give
        /// ConveyLinx, 152 and 153 both give ConveyLinx-Ai3, 169 drops the FC suffix, and 32 and 33
        /// give ConveyNet-IP instead of CNIP. Codes 66, 81, 82, 97, 155, 156, 170 and 171 have no
        /// case here and fall through to the Unknown text.
        /// </summary>
        public static string GetProjectDeviceName(
          byte subtype,
          byte customerId,
          IFirmwareVersion fwVersion)
        {
            switch (subtype)
            {
                case 0:
                case 1:
                case 2:
                    return "ConveyLinx";
                case 4:
                    return "ZoneMax";
                case 32:
                case 33:
                    return "ConveyNet-IP";
                case 49:
                    return "DRC";
                case 55:
                    return "ECC-DFC-24-0B";
                case 65:
                    return "RaptorLinx-Ai";
                case 145:
                    return "ConveyLinx-Ai";
                case 149:
                    if (customerId == 5) { return "ConveyLinx-D-Global"; }
                    return "DRC-Ai";
                case 150:
                    return "ConveyLinx-Ai2";
                case 151:
                    return fwVersion.IsBiggerOrEqualTo(5, 53)
                           && fwVersion.IsLessOrEqualTo(5, 65) ?
                           "ECC-DFC-24-50" : "ECC-DFC-24-00";
                case 152:
                case 153:
                    return "ConveyLinx-Ai3";
                case 154:
                    return "ECC-DFC-24-01";
                case 193:
                    return "ConveyLinx-IO";
                case 199:
                    return "ECIO-8-24-00";
                case 209:
                    return "ConveyLinx-ECO";
                case 210:
                    return "ConveyLinx-ECO+";
                case 211:
                    return "ConveyLinx-ECO-L";
                case 129:
                    return "ConveyProxy";
                case 135:
                    return "ECC-DFE-24-00";
                case 166:
                    return "ConveyLinx-Ai2 48V";
                case 169:
                    return "ConveyLinx-Ai3 48V";
                case 172:
                    return "ECC-DFC-48-02";
                case 167:
                    return "ECC-DFC-48-00";
                case 164:
                    return "DRC-Ai2-48V";
                case 165:
                    return "DRC-Ai3-48V";
                default:
                    return "Unknown ( 0x" + subtype.ToString("X") + " )";
            }
        }

        /// <summary>
        /// Picks the total register count by main type, read from the node's NodeEnumType rather
        /// than decoded from its subtype. AI_POWERCABLE gives 1024, ERSC_ASIA gives 700, and every
        /// other type, including DEFAULT, gives 512.
        /// </summary>
        public static short GetRegisterCount(INodeData node)
        {
            switch (node.NodeEnumType)
            {
                case DEVICE_MAINTYPE.AI_POWERCABLE:
                    return 1024;
                case DEVICE_MAINTYPE.ERSC_ASIA:
                    return 700;
                default:
                    return 512;
            }
        }

        /// <summary>
        /// Gives the same counts as GetRegisterCount except for ERSC and CONVEYNET_IP, where the
        /// count depends on firmware.
        /// </summary>
        public static short GetRegisterCountToRead(INodeData node)
        {
            switch (node.NodeEnumType)
            {
                case DEVICE_MAINTYPE.ERSC:
                case DEVICE_MAINTYPE.CONVEYNET_IP:
                    // Three firmware bands are checked in this order. IsLessThan(3, 19) gives 363,
                    // then IsBiggerOrEqualTo(4, 1) gives 512, and a version that passes neither
                    // check gets 383.
                    if (node.NodeFWVersion.IsLessThan(3, 19)) { return 363; }
                    return node.NodeFWVersion.IsBiggerOrEqualTo(4, 1) ?
                        (short)512 : (short)383;
                case DEVICE_MAINTYPE.ERSC_ASIA:
                    return 700;
                case DEVICE_MAINTYPE.AI_POWERCABLE:
                    return 1024;
                default:
                    return 512;
            }
        }

        /// <summary>
        /// The 4MDR check must run first because the high nibble 0x60 also passes IsAI. With the
        /// checks swapped, 0x60 subtypes would get 200 instead of 400. The other AI nibbles, 0x90
        /// and 0xA0, get 200, and every other subtype gets 0.
        /// </summary>
        public static short GetRegister10000Count(byte subtype)
        {
            if (Is4MDR(subtype)) { return 400; }
            return IsAI(subtype) ? (short)200 : (short)0;
        }

        /// <summary>
        /// Joins two 16-bit register halves into one 32-bit number with the high word on top.
        /// Casting to uint before the shift keeps the result unsigned. Example: low 0x5678 and high
        /// 0x1234 give 0x12345678.
        /// </summary>
        public static uint SerialNumberFrom(ushort low, ushort high) => ((uint)high << 16) | ((uint)low);

        /// <summary>
        /// AI_POWERCABLE uses its own register addresses, presumably because its register map is
        /// larger (1024). Every other type shares the 116/196 pair, and any connection other than
        /// UPSTREAM gets the second value.
        /// </summary>
        public static ushort GetSrcConnReg(DEVICE_MAINTYPE devType, TYPE_CONNECTION conn_type)
        {
            // Example: an AI_POWERCABLE with UPSTREAM gives 456, and with any other connection
            // 696.
            if (devType == DEVICE_MAINTYPE.AI_POWERCABLE)
                return (ushort)((conn_type == TYPE_CONNECTION.UPSTREAM) ? 456 : 696);
            else
                return (ushort)((conn_type == TYPE_CONNECTION.UPSTREAM) ? 116 : 196);
        }

        /// <summary>
        /// The destination counterpart of GetSrcConnReg, with the same split on AI_POWERCABLE and
        /// on UPSTREAM versus every other connection. AI_POWERCABLE gives 732 upstream and 474
        /// otherwise. All other main types give 232 upstream and 134 otherwise.
        /// </summary>
        public static ushort GetDstConnReg(DEVICE_MAINTYPE devType, TYPE_CONNECTION conn_type)
        {
            if (devType == DEVICE_MAINTYPE.AI_POWERCABLE)
                return (ushort)((conn_type == TYPE_CONNECTION.UPSTREAM) ? 732 : 474);
            else
                return (ushort)((conn_type == TYPE_CONNECTION.UPSTREAM) ? 232 : 134);
        }

        /// <summary>
        /// True for the high nibbles 0x90, 0xA0 and 0x60, which GetDeviceType maps to AI, AI_48V
        /// and AI_POWERCABLE. VALRETRO (0x30) is not included. Example: 0xA9 gives true and 0x35
        /// gives false.
        /// </summary>
        public static bool IsAI(byte subtype)
        {
            return (subtype & 0xF0) == 0x90 
                || (subtype & 0xF0) == 0xA0 
                || (subtype & 0xF0) == 0x60;
        }

        /// <summary>
        /// Uses the node's NodeEnumType, so only the plain AI main type qualifies. AI_48V and
        /// AI_POWERCABLE return false before any firmware is read.
        /// </summary>
        public static bool IsSolenoid(INodeData node)
        {
            if (node.NodeEnumType != DEVICE_MAINTYPE.AI)
                return false;
            // The firmware must pass both IsBiggerOrEqualTo(60, 50) and IsLessOrEqualTo(60, 60), a
            // band closed at both ends.
            return node.NodeFWVersion.IsBiggerOrEqualTo(60, 50)
                && node.NodeFWVersion.IsLessOrEqualTo(60, 60);
        }

        /// <summary>
        /// Compares the whole low byte with 81 (0x51), not just the high nibble. So 0x52 is
        /// GATEWAY_POWERCABLE for GetDeviceType but false here. Bits above the low byte of the int
        /// are dropped, so 0x151 gives true.
        /// </summary>
        public static bool IsGatewayPowerCable(int subtype) => (subtype & byte.MaxValue) == 81;

        /// <summary>
        /// True only for the SEW variants, which are low nibbles 7, 0xA and 0xC.
        /// </summary>
        public static bool IsSEWSubtype(DEVICE_SUBTYPE devSubtype)
        {
            switch (devSubtype)
            {
                case DEVICE_SUBTYPE.SEW:
                case DEVICE_SUBTYPE.SEW_AI3:
                    return true;
                default:
                    return devSubtype == DEVICE_SUBTYPE.SEW_FCM;
            }
        }

        /// <summary>
        /// Only the low nibble counts and the main type is ignored, so 0x07 and 0xA7 both give
        /// true.
        /// </summary>
        public static bool IsSEWSubtype(byte subtype) => ModuleInfo.IsSEWSubtype(ModuleInfo.GetDeviceSubtype(subtype));

        /// <summary>
        /// Needs both parts: an ERSC main type together with a BRIRORA variant. A BRIRORA variant
        /// under any other main type, such as 0x94, gives false.
        /// </summary>
        public static bool IsZoneMax(DEVICE_MAINTYPE devType, DEVICE_SUBTYPE devSubtype)
        {
            return devType == DEVICE_MAINTYPE.ERSC && devSubtype == DEVICE_SUBTYPE.BRIRORA;
        }

        /// <summary>
        /// True only for an ERSC main type (high nibble 0) with the BRIRORA low nibble, which is
        /// subtype 0x04.
        /// </summary>
        public static bool IsZoneMax(byte subtype)
        {
            return ModuleInfo.IsZoneMax(ModuleInfo.GetDeviceType(subtype), GetDeviceSubtype(subtype));
        }

        /// <summary>
        /// True only for AI_48V, CONVEYPROXY and AI_POWERCABLE. Every other main type, including
        /// DEFAULT, gives false.
        /// </summary>
        public static bool IsNXPOnly(DEVICE_MAINTYPE devType)
        {
            switch (devType)
            {
                case DEVICE_MAINTYPE.AI_48V:
                case DEVICE_MAINTYPE.CONVEYPROXY:
                case DEVICE_MAINTYPE.AI_POWERCABLE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The byte and main-type overloads agree, because GetDeviceType maps the high nibble 0x60
        /// to AI_POWERCABLE.
        /// </summary>
        public static bool Is4MDR(byte subtype) => (subtype & 0xF0) == 0x60;

        public static bool Is4MDR(DEVICE_MAINTYPE devType) => devType == DEVICE_MAINTYPE.AI_POWERCABLE;

        /// <summary>
        /// The subtype decides first. CONVEYNET_IP (0x20), IO (0xC0), RAPTOR (0x40), CONVEYPROXY
        /// (0x80) and GATEWAY_POWERCABLE (0x50) always give PLC_IO, whatever reg18 holds. All other
        /// subtypes fall through to decoding reg18.
        /// </summary>
        public static MODULE_MODE_OF_OPERATION GetModeOfOperation(ushort reg18, byte subtype)
        {
            switch (subtype & 0xF0)
            {
                case 0x20:
                case 0xC0:
                case 0x40:
                case 0x80:
                case 0x050:
                    return MODULE_MODE_OF_OPERATION.PLC_IO;
            }
            // reg18 values 0, 1, 2, 3 and 5 have modes; 4 and anything above 5 give UNKNOWN.
            // Example: subtype 0x91 with reg18 of 1 gives SLAVE, while 0xC1 with the same reg18
            // gives PLC_IO from the check above.
            switch (reg18)
            {
                case 0:
                    return MODULE_MODE_OF_OPERATION.ZPA;
                case 1:
                    return MODULE_MODE_OF_OPERATION.SLAVE;
                case 2:
                    return MODULE_MODE_OF_OPERATION.PLC_IO;
                case 3:
                    return MODULE_MODE_OF_OPERATION.SENSORLESS;
                case 5:
                    return MODULE_MODE_OF_OPERATION.HARDWARE_CONTROLLED;
                default:
                    return MODULE_MODE_OF_OPERATION.UNKNOWN;
            }
        }

        /// <summary>
        /// Returns a firmware version as text for the node's main type, which is decoded here from
        /// NodeSubtype rather than read from NodeEnumType. Main types other than ERSC, AI and
        /// AI_48V get string.Empty.
        /// </summary>
        public static string StrFirstFWThatHasRestoreFactoryDefaults(INodeData node)
        {
            switch (ModuleInfo.GetDeviceType(node.NodeSubtype))
            {
                case DEVICE_MAINTYPE.ERSC:
                    // For ERSC the answer depends on the node's current firmware: a version
                    // passing IsLessOrEqualTo(4, 26) gets "4.27", and any later version gets
                    // "5.07".
                    return node.NodeFWVersion.IsLessOrEqualTo(4, 26) ? "4.27" : "5.07";
                case DEVICE_MAINTYPE.AI:
                    return "6.11";
                case DEVICE_MAINTYPE.AI_48V:
                    return "1.8";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// True for the three AI high nibbles plus ERSC (0x00) and ERSC_ASIA (0xD0). Example: 0x05
        /// and 0xD1 give true, while 0xC1 gives false.
        /// </summary>
        public static bool HasMotorDIOMode(byte subtype)
        {
            return IsAI(subtype)
                || ((subtype & 0xF0) == 0)
                || ((subtype & 0xF0) == 0xD0);
        }

        /// <summary>
        /// Six main types return false. Every other main type returns true, including DEFAULT for
        /// an unrecognised high nibble.
        /// </summary>
        public static bool CanBeSlave(DEVICE_MAINTYPE devType)
        {
            switch (devType)
            {
                case DEVICE_MAINTYPE.RAPTOR:
                case DEVICE_MAINTYPE.CONVEYNET_IP:
                case DEVICE_MAINTYPE.IO:
                case DEVICE_MAINTYPE.CONVEYPROXY:
                case DEVICE_MAINTYPE.GATEWAY_POWERCABLE:
                case DEVICE_MAINTYPE.AI_POWERCABLE:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The 48V matching uses this as a wildcard. When the caller passes it as the hall
        /// frequency, the frequency test passes for every entry, and only current limit, polarity
        /// and start current decide.
        /// </summary>
        public const ushort HALL_FREQUENCY_16 = 625;

        /// <summary>
        /// The order of checks matters. 48V families pick first between their own two lists. After
        /// that SEW is checked, then Valretro-AI, then plain AI and VALRETRO, and everything else
        /// gets the base list. The lists returned are the shared static instances.
        /// </summary>
        public static List<MOTOR_TYPE> GetMotorTypes(byte subtype)
        {
            // Examples of the order: 0xA7 (AI_48V, SEW) gives MotorTypes_SEW_48V, 0x07 (ERSC, SEW)
            // gives MotorTypes_SEW, and 0x95 (AI, VALRETRO_AI) gives MotorTypes_Valretro. 0x35 is
            // a VALRETRO main type and gives MotorTypes_Ai, and 0x00 gives MotorTypes.
            // MotorTypes_Ai_Common is never returned itself. Adding to or removing from a returned
            // list changes it for every later caller.
            DEVICE_MAINTYPE deviceType = ModuleInfo.GetDeviceType(subtype);
            DEVICE_SUBTYPE deviceSubtype = ModuleInfo.GetDeviceSubtype(subtype);
            switch (deviceType)
            {
                case DEVICE_MAINTYPE.AI_48V:
                case DEVICE_MAINTYPE.AI_POWERCABLE:
                    return ModuleInfo.IsSEWSubtype(deviceSubtype) ? ModuleInfo.MotorTypes_SEW_48V : ModuleInfo.MotorTypes_Ai48V;
                default:
                    if (ModuleInfo.IsSEWSubtype(deviceSubtype))
                        return ModuleInfo.MotorTypes_SEW;
                    if (deviceType == DEVICE_MAINTYPE.AI && deviceSubtype == DEVICE_SUBTYPE.VALRETRO_AI)
                        return ModuleInfo.MotorTypes_Valretro;
                    if (deviceType == DEVICE_MAINTYPE.AI || deviceType == DEVICE_MAINTYPE.VALRETRO)
                        return ModuleInfo.MotorTypes_Ai;
                    return ModuleInfo.MotorTypes;
            }
        }

        /// <summary>
        /// Matches only against the two 48V lists, and any subtype whose high nibble is not 0xA0 or
        /// 0x60 returns UNKNOWN at once. The low nibble picks the SEW 48V list or the Ai48V list.
        /// The first entry in list order is returned whose current limit, polarity and start
        /// current equal the arguments, and whose hall frequency matches or is waived by
        /// HALL_FREQUENCY_16. TempLimit and MotorStartupTime are not compared.
        /// </summary>
        public static MOTOR_TYPE Get48VMotorTypeByParams(
          byte subtype,
          ushort currentLimit,
          ushort hallFrequency,
          ushort hallPolarity,
          ushort startCurrent)
        {
            if ((subtype & 0xF0) != 0xA0 && (subtype & 0xF0) != 0x60)
                return MOTOR_TYPE.UNKNOWN;
            List<MOTOR_TYPE> motorTypes = ModuleInfo.IsSEWSubtype(ModuleInfo.GetDeviceSubtype(subtype)) ? ModuleInfo.MotorTypes_SEW_48V : ModuleInfo.MotorTypes_Ai48V;
            foreach (MOTOR_TYPE motorType in motorTypes)
            {
                if (motorType.CurrentLimit == currentLimit)
                {
                    if (motorType.HallPolarity == hallPolarity)
                    {
                        // Example: subtype 0xA0 with current limit 205, polarity 1, frequency 625
                        // and start current 12000 skips the 4 A entry on start current and returns
                        // Max Torque. With start current 7000, the 4 A entry comes first in the
                        // list and wins.
                        if (motorType.HallFrequency == hallFrequency || hallFrequency == HALL_FREQUENCY_16)
                        {
                            if (motorType.StartCurrent == startCurrent)
                                return motorType;
                        }
                    }
                }
            }
            return MOTOR_TYPE.UNKNOWN;
        }

        /// <summary>
        /// Searches the list from GetMotorTypes. Subtypes with high nibble 0xA0 get a single
        /// 48V-style pass with no fallback. All others, 0x60 included even though their list is a
        /// 48V one, get an exact pass followed by a looser fallback pass. startCurrent is an int
        /// and is compared with the ushort field after widening.
        /// </summary>
        public static MOTOR_TYPE GetMotorTypeByParams(
          byte subtype,
          ushort currentLimit,
          ushort hallFrequency,
          ushort hallPolarity,
          int startCurrent,
          ushort motorStartUpTime)
        {
            List<MOTOR_TYPE> motorTypes = ModuleInfo.GetMotorTypes(subtype);
            // Uses the same rule as Get48VMotorTypeByParams, including the HALL_FREQUENCY_16
            // wildcard, but on the list from GetMotorTypes. UNKNOWN is returned here without
            // trying the fallback below.
            if ((subtype & 0xF0) == 0xA0)
            {
                foreach (MOTOR_TYPE motorType in motorTypes)
                {
                    if (motorType.CurrentLimit == currentLimit)
                    {
                        if (motorType.HallPolarity == hallPolarity)
                        {
                            if (motorType.HallFrequency == hallFrequency || hallFrequency == HALL_FREQUENCY_16)
                            {
                                if (motorType.StartCurrent == startCurrent)
                                    return motorType;
                            }
                        }
                    }
                }
                return MOTOR_TYPE.UNKNOWN;
            }
            else
            {
                foreach (MOTOR_TYPE motorType in motorTypes)
                {
                    // A requested startup time of 26 changes the rule for every entry. Current
                    // limit and start current are ignored, and an entry needs a matching polarity,
                    // a matching hall frequency and a MotorStartupTime of 26.
                    if (motorStartUpTime == 26)
                    {
                        if (motorType.HallPolarity == hallPolarity)
                        {
                            if (motorType.HallFrequency == hallFrequency)
                            {
                                if (motorType.MotorStartupTime == motorStartUpTime)
                                    return motorType;
                            }
                        }
                    }
                    else
                    {
                        // Otherwise all five values must equal the entry's. Example: subtype 0x00
                        // with 3600, frequency 350, polarity 1, start current 8000 and startup
                        // time 0 returns Senergy BOOST, 8A. With start current 5000 it returns
                        // Senergy BOOST.
                        if (motorType.CurrentLimit == currentLimit)
                        {
                            if (motorType.HallPolarity == hallPolarity)
                            {
                                if (motorType.HallFrequency == hallFrequency)
                                {
                                    if (motorType.StartCurrent == startCurrent)
                                    {
                                        if (motorType.MotorStartupTime == motorStartUpTime)
                                            return motorType;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Fallback when the exact pass found nothing. It returns the first entry in list order
            // whose current limit matches together with either polarity and frequency, or start
            // current. Example: subtype 0x00 with 3600, polarity 1, frequency 999 and start
            // current 8000. Senergy ECO fails on current limit, Senergy BOOST fails both tests,
            // and Senergy BOOST, 8A is returned on its start current.
            foreach (MOTOR_TYPE motorType in motorTypes)
            {
                if (motorType.CurrentLimit == currentLimit)
                {
                    if (motorType.HallPolarity == hallPolarity)
                    {
                        if (motorType.HallFrequency == hallFrequency)
                            return motorType;
                    }
                }
                if (motorType.CurrentLimit == currentLimit)
                {
                    if (motorType.StartCurrent == startCurrent)
                        return motorType;
                }
            }
            return MOTOR_TYPE.UNKNOWN;
        }

        /// <summary>
        /// For AI subtypes an entry matches on NameAi or on Name, checked in that order for each
        /// entry; for other subtypes only Name counts. The comparison is ordinal and
        /// case-sensitive, and the first match in list order wins. If nothing matches, UNKNOWN is
        /// returned.
        /// </summary>
        public static MOTOR_TYPE GetMotorTypeByName(byte subtype, string motorTypeName)
        {
            List<MOTOR_TYPE> motorTypes = ModuleInfo.GetMotorTypes(subtype);
            bool isAI = ModuleInfo.IsAI(subtype);
            foreach (MOTOR_TYPE motorType in motorTypes)
            {
                if (isAI && motorType.NameAi == motorTypeName)
                    return motorType;
                // The 48V entries never set Name, so it is null for them, and a null motorTypeName
                // matches the first of those entries.
                if (motorType.Name == motorTypeName)
                    return motorType;
            }
            return MOTOR_TYPE.UNKNOWN;
        }

        /// <summary>
        /// The base list of three motors. GetMotorTypes returns it for main types that go to no
        /// other list, and its entries are copied into MotorTypes_Ai_Common. For all these fields,
        /// readonly fixes only the reference; the contents of each list can still change.
        /// </summary>
        private static readonly List<MOTOR_TYPE> MotorTypes = new List<MOTOR_TYPE>();
        /// <summary>
        /// The base list plus ECO +. It only serves as the shared start of MotorTypes_Valretro and
        /// MotorTypes_Ai.
        /// </summary>
        private static readonly List<MOTOR_TYPE> MotorTypes_Ai_Common = new List<MOTOR_TYPE>();
        private static readonly List<MOTOR_TYPE> MotorTypes_Valretro = new List<MOTOR_TYPE>();
        private static readonly List<MOTOR_TYPE> MotorTypes_SEW = new List<MOTOR_TYPE>();
        private static readonly List<MOTOR_TYPE> MotorTypes_Ai48V = new List<MOTOR_TYPE>();
        private static readonly List<MOTOR_TYPE> MotorTypes_SEW_48V = new List<MOTOR_TYPE>();
        private static readonly List<MOTOR_TYPE> MotorTypes_Ai = new List<MOTOR_TYPE>();


        /// <summary>
        /// Field initializers run before this body, so every list exists when AddMotorTypes fills
        /// it. The runtime runs this once, before any static method or field of the class is first
        /// used, so lookups always see the filled tables.
        /// </summary>
        static ModuleInfo()
        {
            ModuleInfo.AddMotorTypes();
        }

        /// <summary>
        /// The fill order matters. MotorTypes must be filled before it is copied into
        /// MotorTypes_Ai_Common, and that list must be complete before MotorTypes_Valretro and
        /// MotorTypes_Ai copy it, because AddRange copies only the entries present at that moment.
        /// The copies share the same MOTOR_TYPE objects, so a setter call on one entry shows up in
        /// every list that holds it.
        /// </summary>
        private static void AddMotorTypes()
        {
            ModuleInfo.MotorTypes.Add(new MOTOR_TYPE()
            {
                Name = "Senergy ECO",
                NameAi = "Senergy-Ai ECO",
                CurrentLimit = 2800,
                HallPolarity = 1,
                HallFrequency = 483,
                StartCurrent = 3000,
                TempLimit = 105,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes.Add(new MOTOR_TYPE()
            {
                Name = "Senergy BOOST",
                NameAi = "Senergy-Ai BOOST",
                CurrentLimit = 3600,
                HallPolarity = 1,
                HallFrequency = 350,
                StartCurrent = 5000,
                TempLimit = 105,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes.Add(new MOTOR_TYPE()
            {
                Name = "Senergy BOOST, 8A",
                NameAi = "Senergy-Ai BOOST, 8A",
                CurrentLimit = 3600,
                HallPolarity = 1,
                HallFrequency = 350,
                StartCurrent = 8000,
                TempLimit = 105,
                MotorStartupTime = 0
            });
            // Copies the three base entries as references; ECO + is then added to this list only.
            ModuleInfo.MotorTypes_Ai_Common.AddRange(ModuleInfo.MotorTypes);
            ModuleInfo.MotorTypes_Ai_Common.Add(new MOTOR_TYPE()
            {
                Name = "Senergy ECO +",
                NameAi = "Senergy-Ai ECO +",
                CurrentLimit = 4100,
                HallPolarity = 1,
                HallFrequency = 483,
                StartCurrent = 4100,
                TempLimit = 105,
                MotorStartupTime = 29
            });
            ModuleInfo.MotorTypes_SEW.Add(new MOTOR_TYPE()
            {
                Name = "3 A",
                NameAi = "3 A",
                CurrentLimit = 3000,
                HallPolarity = 1,
                HallFrequency = 483,
                StartCurrent = 3500,
                TempLimit = 105,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_SEW.Add(new MOTOR_TYPE()
            {
                Name = "5 A",
                NameAi = "5 A",
                CurrentLimit = 5000,
                HallPolarity = 1,
                HallFrequency = 483,
                StartCurrent = 7000,
                TempLimit = 105,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_SEW.Add(new MOTOR_TYPE()
            {
                Name = "7 A",
                NameAi = "7 A",
                CurrentLimit = 7200,
                HallPolarity = 1,
                HallFrequency = 483,
                StartCurrent = 9000,
                TempLimit = 105,
                MotorStartupTime = 0
            });
            // The 48V entries set only NameAi, leaving Name null, and their TempLimit is 0. Their
            // current limits run from 95 to 205, far below the 2800 and up used in the other
            // lists.
            ModuleInfo.MotorTypes_Ai48V.Add(new MOTOR_TYPE()
            {
                NameAi = "Senergy-Ai48 1.7 A",
                CurrentLimit = 95,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 5000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_Ai48V.Add(new MOTOR_TYPE()
            {
                NameAi = "Senergy-Ai48 2 A",
                CurrentLimit = 109,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 5000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_Ai48V.Add(new MOTOR_TYPE()
            {
                NameAi = "Senergy-Ai48 2.5 A",
                CurrentLimit = 133,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 5000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_Ai48V.Add(new MOTOR_TYPE()
            {
                NameAi = "Senergy-Ai48 3.5 A",
                CurrentLimit = 180,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 7000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_Ai48V.Add(new MOTOR_TYPE()
            {
                NameAi = "Senergy-Ai48 4 A",
                CurrentLimit = 205,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 7000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            // Max Torque matches the 4 A entry on every compared value except start current (12000
            // against 7000), and that difference is what tells them apart in the matching methods.
            ModuleInfo.MotorTypes_Ai48V.Add(new MOTOR_TYPE()
            {
                NameAi = "Senergy-Ai48 Max Torque",
                CurrentLimit = 205,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 12000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            // The SEW 48V list repeats the first five Ai48V values under shorter names and has no
            // Max Torque entry.
            ModuleInfo.MotorTypes_SEW_48V.Add(new MOTOR_TYPE()
            {
                NameAi = "1.7 A",
                CurrentLimit = 95,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 5000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_SEW_48V.Add(new MOTOR_TYPE()
            {
                NameAi = "2 A",
                CurrentLimit = 109,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 5000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_SEW_48V.Add(new MOTOR_TYPE()
            {
                NameAi = "2.5 A",
                CurrentLimit = 133,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 5000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_SEW_48V.Add(new MOTOR_TYPE()
            {
                NameAi = "3.5 A",
                CurrentLimit = 180,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 7000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            ModuleInfo.MotorTypes_SEW_48V.Add(new MOTOR_TYPE()
            {
                NameAi = "4 A",
                CurrentLimit = 205,
                HallPolarity = 1,
                HallFrequency = 583,
                StartCurrent = 7000,
                TempLimit = 0,
                MotorStartupTime = 0
            });
            // Built from the four common entries plus two Valretro entries with frequency 535 and
            // startup time 30.
            ModuleInfo.MotorTypes_Valretro.AddRange(ModuleInfo.MotorTypes_Ai_Common);
            ModuleInfo.MotorTypes_Valretro.Add(new MOTOR_TYPE()
            {
                Name = "Senergy Valretro",
                NameAi = "Senergy Valretro",
                CurrentLimit = 3600,
                HallPolarity = 1,
                HallFrequency = 535,
                StartCurrent = 5000,
                TempLimit = 105,
                MotorStartupTime = 30
            });
            ModuleInfo.MotorTypes_Valretro.Add(new MOTOR_TYPE()
            {
                Name = "Senergy Valretro BOOST",
                NameAi = "Senergy Valretro BOOST",
                CurrentLimit = 3600,
                HallPolarity = 1,
                HallFrequency = 535,
                StartCurrent = 8000,
                TempLimit = 105,
                MotorStartupTime = 30
            });
            // Built from the same four common entries plus PDU Max. Its compared values equal
            // those of Senergy Valretro BOOST, but the two sit in different lists, so no single
            // lookup sees both.
            ModuleInfo.MotorTypes_Ai.AddRange(ModuleInfo.MotorTypes_Ai_Common);
            ModuleInfo.MotorTypes_Ai.Add(new MOTOR_TYPE()
            {
                Name = "PDU Max",
                NameAi = "PDU Max",
                CurrentLimit = 3600,
                HallPolarity = 1,
                HallFrequency = 535,
                StartCurrent = 8000,
                TempLimit = 105,
                MotorStartupTime = 30
            });
        }
    }
}
