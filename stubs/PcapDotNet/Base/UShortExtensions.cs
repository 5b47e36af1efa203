// Stand-in for the PcapDotNet capture library (not served here): the members of its Base
// assembly that MelneTra calls.
namespace PcapDotNet.Base
{
    public static class UShortExtensions
    {
        /// <summary>Swaps the two bytes, e.g. a network-order port read on a little-endian host.</summary>
        public static ushort ReverseEndianity(this ushort value) => (ushort)((value >> 8) | (value << 8));
    }
}
