/*
 * Builds the raw UDP request buffers sent to nodes and wraps them in UdpRequest objects that carry
 * a session ID and an operation. Three framings coexist. BuildBufferData writes the older layout:
 * opcode in byte 0, payload length in byte 3 and a 32-bit session in bytes 4–7.
 * _BuildUDPTagRequest writes a tag layout that goes to CLOGIX_CFG_TAGS_PORT. In the newer layout,
 * InputISInfoInto stamps a two-byte marker, a 16-bit session, the target serial and a
 * version/length word. Each public builder takes the next ID from a SessionMaker counter, hands it
 * to a private buffer builder and returns null whenever that builder does.
 */
using AlviZo.Nodes;
using System;
using System.Linq;

namespace AlviZo
{
    /// <summary>
    /// Static holder for ports, fixed request templates, the request builders and the session
    /// counters; keeps no per-node state apart from the SessionMaker counters.
    /// </summary>
    public static class ISMessages
    {

        /// <summary>
        /// Serves both as the full size of header-only new-protocol requests and as the offset
        /// where their payload starts. BuildBufferData also uses it as the byte count of the
        /// address-block copy, which fills bytes 12–23.
        /// </summary>
        internal const int MIN_PACKET_LEN_IS_PROTOCOL = 12;
        /// <summary>
        /// InputISInfoInto writes this value and IS_PROTOCOL_RQUEST_BYTE2 as bytes 0 and 1 of every
        /// new-protocol request.
        /// </summary>
        internal const byte IS_PROTOCOL_BYTE1 = 18;
        internal const byte IS_PROTOCOL_RQUEST_BYTE2 = 83;
        internal const byte IS_PROTOCOL_ANSWER_BYTE2 = 84;

        /// <summary>
        /// Порт для коммуникаций
        /// </summary>
        public const int IS_MSG_PORT = 55555;

        /// <summary>
        /// Порт Flash
        /// </summary>
        public const int FLASH_REGISTERS_NODE_PORT = 55557;

        /// <summary>
        /// Порт ClogixConfigTags
        /// </summary>
        public const int CLOGIX_CFG_TAGS_PORT = 55559;

        /// <summary>
        /// Порт Пакетов Debug UDP
        /// </summary>
        public const int UDP_DEBUG_PORT = 55550;

        /// <summary>
        /// Уникальное имя приложения, которое передается при каждой команде
        /// </summary>
        internal static readonly byte[] MSG_IS_RAW_PAYLOAD = new byte[] { 0x49, 0x6E, 0x64, 0x53, 0x6F, 0x66, 0x74, 0xA0, 0x42, 0x47, 
            0, 0, 0, 0, 0, 0, 0, 0, 0, };

        /// <summary>
        /// Пакет Запроса топологии
        /// </summary>
        internal static readonly byte[] MSG_TopologyPacket = new byte[]
        {
            0x00, 0x00, 0xcc, 0x08, 0x01, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x80
        };

        /// <summary>
        /// Пакет Запроса перехода в режим Загрузки
        /// </summary>
        internal static readonly byte[] MSG_GoUpgradePacket = new byte[]
        {
            0xB0, 0x00, 0x01, 0x08, 0x11, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x40
        };

        /// <summary>
        /// Пакет Запроса на Ресет
        /// </summary>
        internal static readonly byte[] MSG_ResetPacket = new byte[]
        {
            0xB0, 0x00, 0xcc, 0x08, 0x01, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x80
        };

        /// <summary>
        /// Пакет Запроса на Установку блокировки PLC (Блокировка задачи на запись по буспротоколу) (для ERSC)
        /// </summary>
        internal static readonly byte[] MSG_PLCLock = new byte[]
        {
            0x70, 0x00, 0x00, 0x08, 0x44, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x01
        };

        /// <summary>
        /// Пакет Запроса на ГетФункции + потом по GetProcessData (нужно только для электронных расходомеров)
        /// </summary>
        internal static readonly byte[] MAGICSTRING_GetFunctions = new byte[] { 0x43, 0x49, 0x43, 0x49 }; // 'C' 'I' 'C' 'I' - Get functions

        /// <summary>
        /// Пакет за MAC
        /// </summary>
        internal static readonly byte[] MAGICSTRING_GetMAC = new byte[] { 0x5F, 0x4D, 0x41, 0x43 }; // '_MAC' - GetMAC

        /// <summary>
        /// Casting the byte to UDP_OPERATION never throws, so any value reaches the switch,
        /// including values that have no enum member. Only the listed response codes return true;
        /// all other values fall through to the default and return false.
        /// </summary>
        public static bool IsKnownResponceByOperCode(byte packetCode)
        {
            switch ((UDP_OPERATION)packetCode)
            {
                case UDP_OPERATION.PACKET_PING_RESPONSE:
                case UDP_OPERATION.PACKET_SET_RESPONSE:
                case UDP_OPERATION.PACKET_SET_FIRST_LAST_RESP:
                case UDP_OPERATION.PACKET_DISCOVER_ON_LEFT_RESP:
                case UDP_OPERATION.PACKET_DISCOVER_ON_RIGHT_RESP:
                case UDP_OPERATION.PACKET_GET_TOPOLOGY_RESP:
                case UDP_OPERATION.PACKET_GET_FUNCTIONS_RESP:
                case UDP_OPERATION.PACKET_LOCK_PLC_MODE_RESPONSE:
                case UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE_OLD:
                case UDP_OPERATION.PACKET_READ_LOCK_BITS_RESPONSE:
                case UDP_OPERATION.PACKET_SET_CLEAR_DHCP_RESP:
                case UDP_OPERATION.PACKET_GET_NEIGHBORS_RESP:
                case UDP_OPERATION.PACKET_UDP_AUTO_CONFIG_RESP:
                case UDP_OPERATION.PACKET_UDP_REPLACE_RESP:
                case UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT_RESP:
                case UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA_RESP:
                case UDP_OPERATION.PACKET_UDP_GET_PROFINET_NAME_RESP:
                case UDP_OPERATION.PACKET_UDP_GET_SOURCE_MAC_RESP:
                case UDP_OPERATION.PACKET_GRAPH_RESPONSE:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a PACKET_SET_IP_SERIAL buffer, which already holds the node's current address
        /// block, and then overlays the parts of the new address that are set.
        /// </summary>
        internal static UdpRequest BuildSetIPUdpRequest(ISNode node, IPv4Addressation address)
        {
            // Null when node is null, because BuildBufferData logs and returns null for this
            // operation; the overrides are then skipped and null is returned.
            var msg = BuildUDPRequest(UDP_OPERATION.PACKET_SET_IP_SERIAL, node);

            if (msg != null)
            {
                // A zero dword means "keep the node's value". Only non-zero parts overwrite the
                // block: IP at 12–15, mask at 16–19, gateway at 20–23. For example, a new IP with
                // mask and gateway both 0 changes only bytes 12–15.
                if (address.IPAddrDword != 0)
                {
                    Array.Copy(address.ArrIP, 0, msg.Data, MIN_PACKET_LEN_IS_PROTOCOL, 4);
                }
                if (address.MaskDword != 0)
                {
                    Array.Copy(address.ArrMask, 0, msg.Data, 16, 4);
                }
                if (address.GatewayDword != 0)
                {
                    Array.Copy(address.ArrGateway, 0, msg.Data, 20, 4);
                }
            }
            return msg;
        }

        /// <summary>
        /// Формирует запрос для всех
        /// </summary>
        internal static UdpRequest? BuildUDPRequest(UDP_OPERATION operation, IISNode module = null)
        {
            // Uses the 32-bit counter for old-layout requests. Most operations write this ID into
            // bytes 4–7 of the buffer, and it is always handed to the UdpRequest, including for
            // templates that do not embed it.
            var sessionID = SessionMaker.GetSessionID();

            return _BuildUDPRequest(operation, sessionID, module);
        }

        /// <summary>
        /// Формирует запрос TAGS для всех
        /// </summary>
        internal static UdpRequest? BuildUDPTagRequest(UDP_OPERATION operation, IISNode module, ushort address, ushort length, ushort bitNo = 0, int value = 0)
        {
            // Tag requests use their own 16-bit counter, so their IDs advance independently of the
            // old-layout and new-protocol IDs.
            var sessionID = SessionMaker.GetTagsSessionID();

            return _BuildUDPTagRequest(operation, module, sessionID, address, length, bitNo, value);
        }

        private static UdpRequest? _BuildUDPRequest(UDP_OPERATION operation, uint sessionID, IISNode module = null)
        {
            var data = BuildBufferData(operation, sessionID, module);
            if (data == null)
            {
                return null;
            }

            // The UdpRequest receives the same sessionID that BuildBufferData used for the buffer.
            return new UdpRequest(data, sessionID, operation);
        }

        /// <summary>
        /// Tag layout: bytes 0–1 hold the session, byte 2 the opcode, byte 4 the length of the
        /// section from byte 8, bytes 8–9 the address and bytes 10–11 the count or bit number. Any
        /// write value starts at byte 12.
        /// </summary>
        private static UdpRequest? _BuildUDPTagRequest(UDP_OPERATION operation, IISNode module, ushort sessionID, ushort address, ushort length, ushort bitNo = 0, int value = 0)
        {
            // Only the first two bytes of this array are used; they are in BitConverter's byte
            // order.
            var baSession = BitConverter.GetBytes(sessionID);
            // module only gates the request here: it must be non-null, but none of its fields are
            // written into the buffer.
            if (module == null)
            {
                return null;
            }

            // Only a write carries a payload, of length bytes after the 12-byte header; reads and
            // bit operations are exactly 12 bytes. Example: a write with length 2 gives a 14-byte
            // buffer whose byte 4 is 6.
            int dataLength = operation == UDP_OPERATION.PACKET_CFG_WRITE_TAG ? length : 0;
            var data = new byte[12 + dataLength];
            Array.Copy(baSession, 0, data, 0, 2);
            data[2] = (byte)operation;
            data[3] = 0;
            // Counts the four bytes at 8–11 plus any payload bytes.
            data[4] = (byte)(4 + dataLength);
            Array.Copy(BitConverter.GetBytes(address), 0, data, 8, 2);
            // Bytes 10–11 hold the tag count for reads and writes, and the bit number for set-bit
            // and clear-bit requests.
            if (operation == UDP_OPERATION.PACKET_CFG_READ_TAGS)
            {
                // Чтение
                Array.Copy(BitConverter.GetBytes(length), 0, data, 10, 2);
            }
            else if (operation is UDP_OPERATION.PACKET_CFG_SET_BIT or UDP_OPERATION.PACKET_CFG_CLEAR_BIT)
            {
                // УстановитьБит и сбросить бит
                Array.Copy(BitConverter.GetBytes(bitNo), 0, data, 10, 2);
            }
            else
            {
                // Запись
                Array.Copy(BitConverter.GetBytes(length), 0, data, 10, 2);
                // Copies the first length bytes of value in BitConverter order. On a little-endian
                // host, length 2 and value 0x1234 place 0x34 at byte 12 and 0x12 at byte 13.
                Array.Copy(BitConverter.GetBytes(value), 0, data, 12, length);
            }

            // In this class, only tag requests set DstPort.
            var request = new UdpRequest(data, sessionID, operation)
            {
                DstPort = CLOGIX_CFG_TAGS_PORT, // Порт для тегов
            };

            return request;
        }


        /// <summary>
        /// Заполняет буфер в соответсвии с операцией и параметрами 
        /// </summary>
        private static byte[] BuildBufferData(UDP_OPERATION operation, uint sessionID, IISNode module)
        {

            // Old-layout branches copy all four session bytes to offsets 4–7; the fixed templates
            // for reset, read-lock and ERSC lock are returned without them.
            var baSession = BitConverter.GetBytes(sessionID);
            // Ping-all is an 8-byte header with no node-specific part, so it needs no module.
            if (operation == UDP_OPERATION.PACKET_PING_ALL_REQUEST)
            {
                return new byte[] {
                    (byte)operation, 0, 0xCC, 0,
                    baSession[0], baSession[1], baSession[2], baSession[3]
                };
            }

            if (operation == UDP_OPERATION.PACKET_GO_RESET)
            {
                // The copy leaves the static template unchanged. No session is written, so this
                // request's ID exists only in the UdpRequest.
                return MSG_ResetPacket.ToArray();
            }

            if (operation == UDP_OPERATION.PACKET_SET_FIRST_LAST)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // 28-byte layout. Byte 3 is 20, the length after the 8-byte header. The serial is
                // at 8–11 and the 12-byte address block at 12–23. Byte 24 stays 0 in this branch,
                // and bytes 25–27 hold the subtype and firmware major and minor.
                byte[] data = new byte[28];
                data[0] = (byte)operation;
                data[3] = 20;

                Array.Copy(baSession, 0, data, 4, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, 8, 4);
                // Reverses BitConverter's order, so on a little-endian host the serial goes out
                // most significant byte first. Every old-layout branch that writes a serial does
                // this; the new protocol does not.
                Array.Reverse(data, 8, 4);

                // AsArrayForSetPackage must return at least 12 bytes, otherwise Array.Copy throws
                // ArgumentException.
                Array.Copy(module.IPv4Address.AsArrayForSetPackage(), 0, data, MIN_PACKET_LEN_IS_PROTOCOL, MIN_PACKET_LEN_IS_PROTOCOL);

                data[25] = module.NodeSubtype;
                data[26] = module.NodeFWVersion.Major;
                data[27] = module.NodeFWVersion.Minor;

                return data;
            }

            if (operation == UDP_OPERATION.PACKET_SET_IP_SERIAL)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                byte[] data = new byte[28];
                data[0] = (byte)operation;
                data[3] = 20;

                Array.Copy(baSession, 0, data, 4, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, 8, 4);
                Array.Reverse(data, 8, 4);

                Array.Copy(module.IPv4Address.AsArrayForSetPackage(), 0, data, MIN_PACKET_LEN_IS_PROTOCOL, MIN_PACKET_LEN_IS_PROTOCOL);

                // This is the only difference from the PACKET_SET_FIRST_LAST layout: byte 24
                // carries FirstLastFlag.
                data[24] = module.FirstLastFlag;
                data[25] = module.NodeSubtype;
                data[26] = module.NodeFWVersion.Major;
                data[27] = module.NodeFWVersion.Minor;

                return data;
            }

            if (operation == UDP_OPERATION.PACKET_SET_CLEAR_DHCP)
            {
                // Copies the DHCP template and keeps all of its bytes except 4–7, which get the
                // session.
                var data = new byte[MSG_SetDHCP.Length];
                Array.Copy(MSG_SetDHCP, 0, data, 0, MSG_SetDHCP.Length);
                Array.Copy(baSession, 0, data, 4, 4);
                return data;
            }

            // ToArray returns a new array, so later edits to the request data cannot change the
            // static template. Both read-lock templates go out without a session ID.
            if (operation == UDP_OPERATION.PACKET_READ_LOCK_BITS)
                return MSG_ReadLock.ToArray();
            if (operation == UDP_OPERATION.PACKET_READ_LOCK_BITS_OLD)
                return MSG_ReadLockOLD.ToArray();

            if (operation == UDP_OPERATION.PACKET_LOCK_PLC_MODE)
            {
                var data = new byte[MSG_PLCLock.Length];
                // Copies the template for the same reason as ToArray: the static array must stay
                // unchanged.
                Array.Copy(MSG_PLCLock, data, MSG_PLCLock.Length);
                return data;
            }
            if (operation is UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA or
                UDP_OPERATION.PACKET_UDP_GET_PROFINET_NAME or
                UDP_OPERATION.PACKET_GET_FUNCTIONS_REQT)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // The buffer is 20 bytes only for process data when the high nibble of the subtype
                // is 0x80; for example, subtype 0x83 gives 20 bytes and 0x73 gives 16. The extra
                // four bytes stay zero. Byte 3 then becomes 12 or 8.
                var data = (operation == UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA && (module.NodeSubtype & 0xF0) == 0x80)
                    ? new byte[20]
                    : new byte[16];

                data[0] = (byte)operation;
                data[3] = (byte)(data.Length - 8);

                Array.Copy(baSession, 0, data, 4, 4);
                // The 4-byte magic chosen by the operation goes to 8–11, and the reversed serial
                // follows at 12–15.
                if (operation == UDP_OPERATION.PACKET_UDP_GET_PROCESS_DATA)
                    Array.Copy(MAGICSTRING_ProcessData, 0, data, 8, 4);
                else if (operation == UDP_OPERATION.PACKET_GET_FUNCTIONS_REQT)
                    Array.Copy(MAGICSTRING_GetFunctions, 0, data, 8, 4);
                else
                    Array.Copy(MAGICSTRING_ProfinetName, 0, data, 8, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, MIN_PACKET_LEN_IS_PROTOCOL, 4);
                Array.Reverse(data, MIN_PACKET_LEN_IS_PROTOCOL, 4);

                return data;
            }
            if (operation == UDP_OPERATION.PACKET_CFG_READ_TAGS)
            {
                // Чтение


                if (module == null)
                {
                    return null;
                }

                // Header-only, 12 bytes: the low two session bytes at 0–1, the opcode at 2 and 4
                // at byte 4, with no address or length filled in. A null module returns null
                // without logging, unlike the other branches.
                byte[] data = new byte[12];
                Array.Copy(baSession, 0, data, 0, 2);
                data[2] = (byte)operation;
                data[3] = 0;
                data[4] = 4;

                return data;
            }
            if (operation == UDP_OPERATION.PACKET_LOCK_ERSC)
                return MSG_LockERSC.ToArray();

            if (operation is UDP_OPERATION.PACKET_GET_TOPOLOGY or UDP_OPERATION.PACKET_GET_NEIGHBORS)
            {
                // One template serves both operations: byte 0 is replaced with the opcode, the
                // last byte (index 15) becomes 0x20 and the session goes to 4–7.
                var msg = MSG_TopologyPacket.ToArray();
                msg[0] = (byte)operation;
                msg[msg.Length - 1] = 0x20;

                Array.Copy(baSession, 0, msg, 4, 4);
                return msg;
            }

            if (operation == UDP_OPERATION.PACKET_ALL_GO_ROUTING_NEW)
            {
                // Same 8-byte header as ping-all, except that byte 2 is 0 instead of 0xCC.
                return new byte[] {
                    (byte)operation, 0, 0, 0,
                    baSession[0], baSession[1], baSession[2], baSession[3]
                };
            }

            if (operation is UDP_OPERATION.PACKET_GO_NORMAL or
                UDP_OPERATION.PACKET_DISCOVER_ON_LEFT or
                UDP_OPERATION.PACKET_DISCOVER_ON_RIGHT)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // 16 bytes with byte 3 set to 8. The reversed serial is at 8–11 and the node's
                // current IP, taken from ArrIP, at 12–15.
                byte[] data = new byte[16];
                data[0] = (byte)operation;
                data[3] = 8;

                Array.Copy(baSession, 0, data, 4, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, 8, 4);
                Array.Reverse(data, 8, 4);

                Array.Copy(module.IPv4Address.ArrIP, 0, data, MIN_PACKET_LEN_IS_PROTOCOL, 4);
                return data;
            }

            if (operation is UDP_OPERATION.PACKET_UDP_REPLACE or
                UDP_OPERATION.PACKET_UDP_FACTORY_DEFAULT)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // The magic comes first at 8–11 and the serial at 12–15, unlike GO_NORMAL and
                // DISCOVER, which put the serial at 8.
                byte[] data = new byte[16];
                data[0] = (byte)operation;
                data[3] = 8;

                Array.Copy(baSession, 0, data, 4, 4);
                Array.Copy(operation == UDP_OPERATION.PACKET_UDP_REPLACE ? MAGICSTRING_Replace : MAGICSTRING_Factory, 0, data, 8, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, MIN_PACKET_LEN_IS_PROTOCOL, 4);
                Array.Reverse(data, MIN_PACKET_LEN_IS_PROTOCOL, 4);

                return data;
            }

            if (operation == UDP_OPERATION.PACKET_UDP_AUTO_CONFIG)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // 24 bytes with byte 3 set to 16; bytes 16–23 stay zero.
                byte[] data = new byte[24];
                data[0] = (byte)operation;
                data[3] = 16;

                Array.Copy(baSession, 0, data, 4, 4);
                Array.Copy(MAGICSTRING_Autoconfig, 0, data, 8, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, MIN_PACKET_LEN_IS_PROTOCOL, 4);
                Array.Reverse(data, MIN_PACKET_LEN_IS_PROTOCOL, 4);

                return data;
            }


            if (operation == UDP_OPERATION.PACKET_UDP_GET_SOURCE_MAC)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // Same 16-byte layout as replace and factory default, with the MAC magic.
                byte[] data = new byte[16];
                data[0] = (byte)operation;
                data[3] = 8;

                Array.Copy(baSession, 0, data, 4, 4);
                Array.Copy(MAGICSTRING_GetMAC, 0, data, 8, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, MIN_PACKET_LEN_IS_PROTOCOL, 4);
                Array.Reverse(data, MIN_PACKET_LEN_IS_PROTOCOL, 4);

                return data;
            }


            // ЗАПРОС ГРАФИКА
            if (operation == UDP_OPERATION.PACKET_GRAPH_REQUEST)
            {
                if (module == null)
                {
                    Torvitor.Logger.MainLogger.Error($"PrepareMsgData oper {operation}. Module = null!");
                    return null;
                }

                // 48 bytes with byte 3 set to 40. Only the header and the reversed serial at 8–11
                // are filled; bytes 12–47 stay zero.
                byte[] data = new byte[48];
                data[0] = (byte)operation;
                data[3] = 40;

                Array.Copy(baSession, 0, data, 4, 4);

                Array.Copy(BitConverter.GetBytes(module.NodeSerialNumber), 0, data, 8, 4);
                Array.Reverse(data, 8, 4);
                return data;
            }

            // Any operation without a branch here, including response codes and new-protocol
            // operations, is logged and yields null, which the wrappers pass on.
            Torvitor.Logger.MainLogger.Error($"Error: unknown oper code {operation}");
            return null;
        }


        /// <summary>
        /// Builds a broadcast request: the null module makes the target serial 0xFFFFFFFF. It then
        /// fills bytes 12–21 with the reference serial, the measured serial and the pulse count;
        /// paramValue is already at 22–23 from the buffer builder.
        /// </summary>
        internal static UdpRequest BuildNewMeasurementUdpRequest(ISNode refNode, ISNode measuredNode, int pulsesCount, ushort paramValue)
        {
            UdpRequest request = BuildUdpRequestNewProtocol(UDP_OPERATION.PACKET_NEW_MEASURMENT, null, paramValue);

            if (request == null)
            {
                return request;
            }
            // Serials in the new protocol stay in BitConverter order and are not reversed as in
            // the old layout.
            byte[] refBytes = BitConverter.GetBytes(refNode.NodeSerialNumber); // LSB
            request.Data[12] = refBytes[0];
            request.Data[13] = refBytes[1];
            request.Data[14] = refBytes[2];
            request.Data[15] = refBytes[3];

            byte[] measuredBytes = BitConverter.GetBytes(measuredNode.NodeSerialNumber); // LSB
            request.Data[16] = measuredBytes[0];
            request.Data[17] = measuredBytes[1];
            request.Data[18] = measuredBytes[2];
            request.Data[19] = measuredBytes[3];

            // Only the low 16 bits are sent, low byte first. For example, 300 (0x012C) becomes
            // 0x2C, 0x01; any bits above 65535 are lost.
            request.Data[20] = (byte)(pulsesCount & 0xFF); //Pulses count
            request.Data[21] = (byte)((pulsesCount >> 8) & 0xFF); //Pulses count

            return request;
        }

        /// <summary>
        /// New-protocol requests share the 16-bit word counter with the auto-config-4-zone and PLCA
        /// builders. A null module makes the request broadcast.
        /// </summary>
        internal static UdpRequest BuildUdpRequestNewProtocol(UDP_OPERATION operation, IISNode module = null, ushort paramValue = 0, ushort paramId = 0)
        {
            var sessionID = SessionMaker.GetWordSessionID();

            return _BuildUDPRequestNewProtocol(operation, sessionID, module, paramValue, paramId);
        }

        private static UdpRequest _BuildUDPRequestNewProtocol(UDP_OPERATION operation, ushort sessionID, IISNode module, ushort paramValue = 0, ushort paramId = 0)
        {
            var data = BuildBufferData_NewProtocol(operation, sessionID, module, paramValue, paramId);
            if (data == null)
            {
                return null;
            }

            return new UdpRequest(data, sessionID, operation);
        }

        /// <summary>
        /// Builds the auto-config-4-zone buffer on the word counter and tags the request
        /// PACKET_AUTO_CONFIG_4ZONE.
        /// </summary>
        internal static UdpRequest? BuildUdpRequestAutoConfig4Zone(IISNode module, ushort upstreamIp, ushort downstreamIp, byte flowDirection)
        {
            var sessionID = SessionMaker.GetWordSessionID();

            var data = BuildBufferData_AutoConfig4Zone(sessionID, module, upstreamIp, downstreamIp, flowDirection);
            if (data == null)
            {
                return null;
            }

            return new UdpRequest(data, sessionID, UDP_OPERATION.PACKET_AUTO_CONFIG_4ZONE);
        }

        private static byte[] BuildBufferData_AutoConfig4Zone(ushort sessionID, IISNode module,
            ushort upstreamIp, ushort downstreamIp, byte flowDirection)
        {
            // 17-byte literal. InputISInfoInto later overwrites the placeholders at 0–7 and 10–11.
            // Byte 8 (9) and byte 9 (0) survive because that method does not touch 8–9. Bytes
            // 12–16 are the five payload bytes declared as len 5 below.
            byte[] data = new byte[] {
                0, 0, 0, 0,           // флаг+отступ
                0, 0, 0, 0,           // SerialNumber
                9, 0, 0, 0,           // flags+reserved+flowDirection
                (byte)(upstreamIp & 0xFF), (byte)((upstreamIp >> 8) & 0xFF),     // upstream_ip
                (byte)(downstreamIp & 0xFF), (byte)((downstreamIp >> 8) & 0xFF), // downstream_ip
                flowDirection         // направление потока
            };

            // With version 1 and length 5, the word is 0x0805, so data[10] becomes 0x05 and
            // data[11] becomes 0x08.
            InputISInfoInto(data, sessionID, 1, 5, module);

            return data;
        }


        /// <summary>
        /// Each branch sizes the buffer, sets bytes 8–9 and writes payload from byte 12; the shared
        /// header is stamped once at the end. dataLength is the payload size written into the
        /// length word. An unmatched operation leaves data null, InputISInfoInto returns early and
        /// null comes back.
        /// </summary>
        private static byte[] BuildBufferData_NewProtocol(UDP_OPERATION operation, ushort sessionID, IISNode module, ushort paramValue, ushort paramId)
        {
            byte[] data = null;
            int version = 1;
            int dataLength = 0;

            if (operation == UDP_OPERATION.PACKET_GET_MODULES_FOR_GATEWAY)
            {
                // Only this branch and PACKET_GET_INFO reject a null module; every other branch
                // accepts it and produces a broadcast with serial 0xFFFFFFFF.
                if (module == null)
                    return null;
                data = new byte[MIN_PACKET_LEN_IS_PROTOCOL];
                data[8] = 1;
                data[9] = 1;
            }
            else if (operation == UDP_OPERATION.PACKET_SET_PARAM)      //Запись в параметр
            {
                // paramId is written before paramValue, each low byte first. For example, id
                // 0x0102 with value 0x0304 gives bytes 02 01 04 03 at 12–15.
                data = new byte[16];
                data[8] = 5;
                data[9] = 0;
                dataLength = 4;
                data[12] = (byte)(paramId & 0xFF); //LSB
                data[13] = (byte)((paramId >> 8) & 0xFF); //MSB
                data[14] = (byte)(paramValue & 0xFF); //LSB
                data[15] = (byte)((paramValue >> 8) & 0xFF); //MSB

            }
            else if (operation == UDP_OPERATION.PACKET_GATEWAY_ENABLE_TX)
            {
                data = new byte[MIN_PACKET_LEN_IS_PROTOCOL];
                data[8] = 2;
                data[9] = 0;
            }
            else if (operation == UDP_OPERATION.PACKET_GATEWAY_DISABLE_TX)
            {
                data = new byte[MIN_PACKET_LEN_IS_PROTOCOL];
                data[8] = 1;
                data[9] = 0;
            }
            else if (operation == UDP_OPERATION.PACKET_SELF_CALIBRATE)
            {
                var extendedArgs = module != null && module.NodeSubtype == 0x51;

                data = new byte[extendedArgs ? 15 : 14];
                data[8] = 3;
                data[9] = 0;
                data[12] = (byte)(paramValue & 0xFF); //LSB
                data[13] = (byte)((paramValue >> 8) & 0xFF); //MSB

                // If-Link IoX Unified expects this added
                // to the calibration request, but other nodes
                // expect things their way, so we need to keep
                // sending that way for backwards compatibility.
                if (extendedArgs)
                {
                    data[14] = 0x1;
                }
            }
            else if (operation == UDP_OPERATION.PACKET_NEW_MEASURMENT)
            {
                // 24 bytes. Bytes 12–21 stay zero here so that BuildNewMeasurementUdpRequest can
                // fill them, and paramValue goes to 22–23.
                data = new byte[24];
                data[8] = 4;
                data[9] = 0;
                dataLength = 10;
                data[22] = (byte)(paramValue & 0xFF);
                data[23] = (byte)((paramValue >> 8) & 0xFF);
            }
            else if (operation == UDP_OPERATION.PACKET_GET_INFO) // Получить информацию
            {
                if (module == null)
                    return null;

                data = new byte[MIN_PACKET_LEN_IS_PROTOCOL];
                data[8] = 0;
                data[9] = 6;
            }
            else if (operation == UDP_OPERATION.PACKET_TEST_MESSAGES) // Сбросить PLCA
            {
                data = new byte[MIN_PACKET_LEN_IS_PROTOCOL];
                data[8] = 40;
                data[9] = 0;
            }
            else if (operation == UDP_OPERATION.PLCA_ENABLE_DISABLE) // Включить PLCA
            {
                data = new byte[14];
                data[8] = 41;
                data[9] = 0;
                dataLength = 2;
                data[12] = (byte)(paramValue & 0xFF); //LSB
                data[13] = (byte)((paramValue >> 8) & 0xFF); //MSB
            }
            else if (operation == UDP_OPERATION.PLCA_TOPOLOGY_INFO) // Запросить топологию
            {
                data = new byte[14];
                data[8] = 42;
                data[9] = 0;
                dataLength = 2;
                data[12] = (byte)(paramValue & 0xFF); //LSB
                data[13] = (byte)((paramValue >> 8) & 0xFF); //MSB
            }
            else if (operation == UDP_OPERATION.PLCA_CONFIGURE_TOTMR)
            {
                // 13 bytes: only the low byte of paramValue is sent, so 0x0123 becomes 0x23.
                data = new byte[13];
                data[8] = 43;
                data[9] = 0;
                dataLength = 1;
                data[12] = (byte)(paramValue & 0xFF);
            }
            else if (operation == UDP_OPERATION.PLCA_CONFIGURE_BURST)
            {
                data = new byte[14];
                data[8] = 44;
                data[9] = 0;
                dataLength = 2;
                data[12] = (byte)(paramValue & 0xFF); //LSB
                data[13] = (byte)((paramValue >> 8) & 0xFF); //MSB
            }

            // Runs last, after the branch has fixed the buffer size and dataLength.
            InputISInfoInto(data, sessionID, version, dataLength, module);

            return data;
        }

        /// <summary>
        /// Sends all PLCA settings in a single request, drawing the ID from the word counter.
        /// </summary>
        internal static UdpRequest BuildUdpRequestPLCA(IISNode module, bool enable, byte totmr, byte interFrameGap, ushort burstValue, byte topoPos, byte topoTotal)

        {
            var sessionID = SessionMaker.GetWordSessionID();

            return _BuildUDPRequestPLCA(sessionID, module, enable, totmr, interFrameGap, burstValue, topoPos, topoTotal);
        }

        private static UdpRequest _BuildUDPRequestPLCA(ushort sessionID, IISNode module, bool enable, byte totmr, byte interFrameGap, ushort burstValue, byte topoPos, byte topoTotal)
        {
            var data = BuildBufferData_PLCA(sessionID, module, enable, totmr, interFrameGap, burstValue, topoPos, topoTotal);
            if (data == null)
            {
                return null;
            }

            // The request is tagged PLCA_ENABLE_DISABLE whatever the settings are.
            return new UdpRequest(data, sessionID, UDP_OPERATION.PLCA_ENABLE_DISABLE);
        }
        private static byte[] BuildBufferData_PLCA(ushort sessionID, IISNode module, bool enable, byte totmr, byte interFrameGap, ushort burstValue, byte topoPos, byte topoTotal)
        {
            // 18 bytes: the 12-byte header plus six setting bytes at 12–17, matching dataLength 6.
            // Only the low byte of burstValue is kept, so 0x0150 becomes 0x50.
            byte[] data = new byte[18];
            int version = 1;
            int dataLength = 6; // PLCA определяется размером ISPLCASettings
            data[8] = 42; //id
            data[9] = 0; //v
            data[12] = (byte)(enable ? 1 : 0); //без сдвига, один байт
            data[13] = totmr;
            data[14] = interFrameGap;
            data[15] = topoTotal;
            data[16] = topoPos;
            data[17] = (byte)burstValue;

            InputISInfoInto(data, sessionID, version, dataLength, module);

            return data;
        }

        /// <summary>
        /// Writes every header byte except 8–9, which the callers set, and leaves the payload
        /// alone. data must be at least 12 bytes long.
        /// </summary>
        private static void InputISInfoInto(byte[] data, ushort sessionID, int version, int len, IISNode module)
        {
            if (data == null)
                return;

            var baSession = BitConverter.GetBytes(sessionID); //Индентификатор сессии
            // A null module gives 0xFFFFFFFF; otherwise the node serial is written in BitConverter
            // order.
            var baSerial = BitConverter.GetBytes(module == null ? 0xFFFFFFFF : module.NodeSerialNumber); //0xFFFFFFFF - broadcast

            data[0] = IS_PROTOCOL_BYTE1;
            data[1] = IS_PROTOCOL_RQUEST_BYTE2;
            data[2] = baSession[0];
            data[3] = baSession[1];
            data[4] = baSerial[0];
            data[5] = baSerial[1];
            data[6] = baSerial[2];
            data[7] = baSerial[3];

            // The version sits in bits 11–15 and the length in the low 11 bits, stored low byte
            // first. Version 1 with length 2 gives 0x0802, so bytes 10 and 11 are 0x02 and 0x08;
            // length 0 gives 0x0800.
            var res = (ushort)((version << 11) | len);
            data[10] = (byte)(res & 0xff);
            data[11] = (byte)(res >> 8);
        }

        /// <summary>
        /// BuildBufferData copies this template and replaces bytes 4–7 with the session.
        /// </summary>
        internal static readonly byte[] MSG_SetDHCP = new byte[]
        {
            0x76, 0x00, 0x00, 0x08, 0x44, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Returned as a copy for PACKET_LOCK_ERSC, with no session written.
        /// </summary>
        internal static readonly byte[] MSG_LockERSC = new byte[]
        {
            0xC0, 0x00, 0x01, 0x08, 0x11, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x03
        };
        internal static readonly byte[] MSG_UnlockERSC = new byte[]
        {
            0xC0, 0x00, 0x01, 0x08, 0x11, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Both read-lock templates are 12 bytes and are sent unchanged as copies.
        /// </summary>
        internal static readonly byte[] MSG_ReadLock = new byte[]
{
            0x74, 0x00, 0x00, 0x04, 0x57, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54
};

        internal static readonly byte[] MSG_ReadLockOLD = new byte[]
{
            0x72, 0x00, 0x00, 0x04, 0x57, 0x00, 0x00, 0x80, 0x4d, 0x47, 0x4d, 0x54
};

        /// <summary>
        /// Пакет Широковещательного запроса Flash Нодов
        /// 45 52 47 52 ERGR
        /// </summary>
        public static readonly byte[] MSG_BroadcastGetFlashRequest = new byte[] 
        { 
            0x45, 0x52, 0x47, 0x52 
        };

        /// <summary>
        /// Глобальный счетчик запросов
        /// </summary>
        /// <remarks>
        /// Значения с 0x80000000 (a[3] = 0x80) зарезервированы для запросов полного самотестирования
        /// Значения с 0xC0000000 (a[3] = 0xC0) зарезервированы для запросов ERSC
        /// </remarks>
        internal static class SessionMaker
        {
            /// <summary>
            /// One semaphore guards all three counters, so no two increments interleave and the
            /// synchronous and async getters exclude each other.
            /// </summary>
            private static System.Threading.SemaphoreSlim semaphore = new System.Threading.SemaphoreSlim(1);
            /// <summary>
            /// Starts at 0x80000001, so the first GetSessionID call returns 0x80000002.
            /// </summary>
            private static uint SessionID = 0x80000001;

            /// <summary>
            /// Starts at 0, so the first tag ID returned is 1.
            /// </summary>
            private static ushort TagsSessionID = 0;

            /// <summary>
            /// Shared by the new-protocol, auto-config-4-zone and PLCA builders; the first ID
            /// returned is 1.
            /// </summary>
            private static ushort WordSessionID = 0;

            /// <summary>
            /// Получить следующее значение счетчика запросов
            /// </summary>
            public static uint GetSessionID()
            {
                semaphore.Wait();
                // The increment and read happen under the lock, so each caller gets a distinct
                // value.
                var result = ++SessionID;
                semaphore.Release();

                return result;
            }

            public static ushort GetTagsSessionID()
            {
                semaphore.Wait();
                var result = ++TagsSessionID;
                semaphore.Release();

                return result;
            }

            public static ushort GetWordSessionID()
            {
                semaphore.Wait();
                var result = ++WordSessionID;
                semaphore.Release();

                return result;
            }

            /// <summary>
            /// Получить следующее значение счетчика запросов
            /// </summary>
            public static async System.Threading.Tasks.Task<uint> GetSessionIDAsync()
            {
                // Uses the same semaphore and counter as GetSessionID, but WaitAsync lets callers
                // wait without blocking a thread.
                await semaphore.WaitAsync();
                var result = ++SessionID;
                semaphore.Release();

                return result;
            }

            public static async System.Threading.Tasks.Task<ushort> GetTagsSessionIDAsync()
            {
                await semaphore.WaitAsync();
                var result = ++TagsSessionID;
                semaphore.Release();

                return result;
            }
        }

        /// <summary>
        /// The old-layout builders copy these 4-byte magics to bytes 8–11, ahead of the serial at
        /// 12–15.
        /// </summary>
        internal static readonly byte[] MAGICSTRING_Autoconfig = new byte[] { 0x41, 0x55, 0x54, 0x4F }; // 'A' 'U' 'T' 'O' - Autoconfig
        internal static readonly byte[] MAGICSTRING_Replace = new byte[] { 0x52, 0x45, 0x50, 0x4C }; // 'R' 'E' 'P' 'L' - Replace
        internal static readonly byte[] MAGICSTRING_Factory = new byte[] { 0x46, 0x41, 0x43, 0x54 }; // 'F' 'A' 'C' 'T' - Factory reset
        internal static readonly byte[] MAGICSTRING_ProcessData = new byte[] { 0x44, 0x41, 0x54, 0x41 }; // 'D' 'A' 'T' 'A' - Process data request
        internal static readonly byte[] MAGICSTRING_ProfinetName = new byte[] { 0x4E, 0x41, 0x4D, 0x45 }; // 'N' 'A' 'M' 'E' - ProfinetName
    }
}
