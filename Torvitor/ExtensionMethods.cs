/*
 * Byte-level helpers: they split a 16-bit value into its high and low bytes, reverse the byte
 * order of 16- and 32-bit values and of ushort arrays, and format bytes as a quoted hex list.
 */
using System.Linq;
namespace Torvitor {
    public static class ExtensionMethods{
        public static byte HIBYTE(this ushort a) => (byte)((a & 0xFF00) >> 8);
        public static byte LOBYTE(this ushort a) => (byte)((a & 0x00FF) >> 0);

        /// <summary>
        /// Each byte moves to its mirrored position, e.g. 0x12345678 becomes 0x78563412.
        /// </summary>
        public static uint SwapEndianness(this uint value) => (value >> 24) |
                                                              ((value >> 8) & 0x0000FF00) |
                                                              ((value << 8) & 0x00FF0000) |
                                                              (value << 24);
        public static ushort SwapEndianness(this ushort value) => (ushort)((value >> 8) |
                                                                           (value << 8));

        public static ushort[] SwapEndianness(this ushort[] array){
            var temp = new ushort[array.Length];
            for (var i = 0; i < array.Length; i++) temp[i] = SwapEndianness(array[i]);
            return temp;
        }

        /// <summary>
        /// For {0x0A, 0xFF} this yields "0A, FF" with the quote characters included in the string.
        /// </summary>
        public static string ToStringHex(this byte[] array) => "\"" + string.Join(", ", array.Select(b => b.ToString("X2"))) + "\"";
    }
}
