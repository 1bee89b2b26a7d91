/*
 * Reverses byte order, e.g. 0x1234 becomes 0x3412 and 0x11223344 becomes 0x44332211.
 */
namespace TpmOrdinals.Utils
{
    /// <summary>Byte-order swaps.</summary>
    public static class Swap
    {
        public static ushort SwapUnsignedInt16(ushort value)
        {
            return (ushort)((value >> 8) | (value << 8));
        }

        public static uint SwapUnsignedInt32(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0x0000FF00) | ((value << 8) & 0x00FF0000) | (value << 24);
        }
    }
}
