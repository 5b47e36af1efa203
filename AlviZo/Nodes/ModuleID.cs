/*
 * Identifies a module by its IPv4 address and serial number. The address is held in an
 * IPv4Addressation built from a little-endian dword and exposed as a string and as dwords in both
 * byte orders.
 */
namespace AlviZo.Nodes {
    public class ModuleID : IModuleID {

        IPv4Addressation IPv4Address;

        public uint NodeSerialNumber { get; private set; }
        public string StrIPAddr => IPv4Address.StrIP;
        public uint IPAddrDword => IPv4Address.IPAddrDword;
        public uint IPAddrDwordLEndian => IPv4Address.IPAddrDwordLEndian;

        public ModuleID(uint ipAddrDword, uint serialNumber) {
            // The constructor reads the address as little-endian; From passes it in that order too.
            IPv4Address = IPv4Addressation.FromLittleEndian(ipAddrDword);
            NodeSerialNumber = serialNumber;
        }

        /// <summary>
        /// Compares the address dword and the serial number; a null other never matches.
        /// </summary>
        public bool TheSameAs(IModuleID other) =>
            other != null && other.IPAddrDword == this.IPAddrDword && other.NodeSerialNumber == this.NodeSerialNumber;

        public static IModuleID From(IModuleID other) {
            if (other == null) return null;
            return new ModuleID(other.IPAddrDwordLEndian, other.NodeSerialNumber);
        }

    }

}
