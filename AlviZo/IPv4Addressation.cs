/*
 * Stores an IPv4 address, mask and gateway as three uints and converts them to and from dotted
 * strings, byte arrays and IPAddress. Each value lives once in its plain dword property. The
 * LEndian properties convert through SwapEndianness on every access, and the string and array
 * properties read and write through that LEndian form.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

using Torvitor;

namespace AlviZo
{
    public class IPv4Addressation
    {
        /// <summary>
        /// These three dwords are the only stored state, and a zero means unset.
        /// </summary>
        public uint IPAddrDword { get; set; } = 0;
        public uint MaskDword { get; set; } = 0;
        public uint GatewayDword { get; set; } = 0;

        public uint IPAddrDwordLEndian
        {
            get => IPAddrDword.SwapEndianness();
            set => IPAddrDword = value.SwapEndianness();
        }

        public uint MaskDwordLEndian
        {
            get => MaskDword.SwapEndianness();
            set => MaskDword = value.SwapEndianness();
        }

        public uint GatewayDwordLEndian
        {
            get => GatewayDword.SwapEndianness();
            set => GatewayDword = value.SwapEndianness();
        }

        public uint SubnetDwordLEndian => SubnetDword.SwapEndianness();

        //string -> LEndian dword
        private static uint StrAddrToDwordLEndian(string address)
        {
            // Null, blank or unparsable text gives 0 without an exception, so it prints back as
            // 0.0.0.0.
            if (string.IsNullOrWhiteSpace(address) || !IPAddress.TryParse(address, out var addr))
                return 0;//ignore silently

            byte[] bytes = addr.GetAddressBytes();

            return (uint) (bytes[3] << 24) | (uint) (bytes[2] << 16) | (uint) (bytes[1] << 8) | bytes[0];
        }

        public string StrIP
        {
            get => string.Join(".", ArrIP);
            set => IPAddrDwordLEndian = StrAddrToDwordLEndian(value);
        }

        /// <summary>
        /// BitConverter writes bytes in host order, so on a little-endian host 0x0A01A8C0 yields
        /// {192,168,1,10}.
        /// </summary>
        public byte[] ArrIP => BitConverter.GetBytes(IPAddrDwordLEndian);


        public string StrMask
        {
            get => string.Join(".", ArrMask);
            set => MaskDwordLEndian = StrAddrToDwordLEndian(value);
        }

        public byte[] ArrMask => BitConverter.GetBytes(MaskDwordLEndian);

        public string StrGateway
        {
            get => string.Join(".", ArrGateway);
            set => GatewayDwordLEndian = StrAddrToDwordLEndian(value);
        }

        public byte[] ArrGateway => BitConverter.GetBytes(GatewayDwordLEndian);

        /// <summary>
        /// Keeps a fixed 24-bit prefix and ignores MaskDword.
        /// </summary>
        public uint SubnetDword => IPAddrDword & 0xffffff00;

        public string StrSubnet => string.Join(".", ArrIP.Take(3));

        public string StrSubnetXX => string.Join(".", ArrIP.Take(3)) + ".xx";
        /// <summary>
        /// A plain dword of 0x12345678 gives HIWord 0x1234 and LOWord 0x5678.
        /// </summary>
        public ushort HIWord => (ushort) ((IPAddrDword & 0xffff0000) >> 16);

        public ushort LOWord => (ushort) (IPAddrDword & 0xffff);

        /// <summary>
        /// IPAddress(long) reads the lowest byte as the first octet, which matches the LEndian
        /// form.
        /// </summary>
        public IPAddress IPAddr => new IPAddress(IPAddrDwordLEndian);

        public IPv4Addressation() { }

        public IPv4Addressation(string strIP) => StrIP = strIP;

        /// <summary>
        /// Empty mask or gateway strings parse to 0. A call with only an IP string binds to the
        /// one-argument constructor.
        /// </summary>
        public IPv4Addressation(string strIP, string strMask = "", string strGW = "")
        {
            StrIP = strIP;
            StrMask = strMask;
            StrGateway = strGW;
        }

        public IPv4Addressation(IPv4Addressation other)
        {
            IPAddrDword = other.IPAddrDword;
            MaskDword = other.MaskDword;
            GatewayDword = other.GatewayDword;
        }

        public IPv4Addressation(UnicastIPAddressInformation ipInformation)
        {
            // ToUInt32 reads the first four bytes in host order, which on a little-endian host
            // matches what StrAddrToDwordLEndian builds.
            IPAddrDwordLEndian = BitConverter.ToUInt32(ipInformation.Address.GetAddressBytes(), 0);
            MaskDwordLEndian = BitConverter.ToUInt32(ipInformation.IPv4Mask.GetAddressBytes(), 0);
            // The unicast address information holds no gateway, so none is set.
            GatewayDwordLEndian = 0;
        }

        public IPv4Addressation(IPAddress ipAddr)
        {
            IPAddrDwordLEndian = BitConverter.ToUInt32(ipAddr.GetAddressBytes(), 0);
        }

        /// <summary>
        /// FromBigEndian takes plain dwords, while FromLittleEndian takes LEndian values, so the
        /// same address needs different arguments.
        /// </summary>
        public static IPv4Addressation FromBigEndian(uint ipv4dword, uint maskdword = 0, uint gwdword = 0) =>
            new IPv4Addressation {IPAddrDword = ipv4dword, MaskDword = maskdword, GatewayDword = gwdword};

        public static IPv4Addressation FromLittleEndian(uint ipv4dword, uint maskdword = 0, uint gwdword = 0) =>
            new IPv4Addressation
                {IPAddrDwordLEndian = ipv4dword, MaskDwordLEndian = maskdword, GatewayDwordLEndian = gwdword};

        public void CopyFrom(IPv4Addressation other)
        {
            IPAddrDword = other.IPAddrDword;
            MaskDword = other.MaskDword;
            GatewayDword = other.GatewayDword;
        }

        public bool IsConnectableTo(IPv4Addressation other) =>
            (IPAddrDword & MaskDword) == (other.IPAddrDword & MaskDword) &&
            (IPAddrDword & other.MaskDword) == (other.IPAddrDword & other.MaskDword);

        public byte[] AsArrayForSetPackage()
        {
            var data = new byte[12];
            Array.Copy(BitConverter.GetBytes(IPAddrDwordLEndian), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(MaskDwordLEndian), 0, data, 4, 4);
            Array.Copy(BitConverter.GetBytes(GatewayDwordLEndian), 0, data, 8, 4);
            return data;
        }

        public IPv4Addressation Copy() => new IPv4Addressation(this);
        public override string ToString() => $"\"{StrIP}\",\"{StrMask}\",\"{StrGateway}\"";

        public string ToStringIPMask() => $"IP \"{StrIP}\" & Mask \"{StrMask}\"";
    }
}
