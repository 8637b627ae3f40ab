/*
 * Extension methods that reverse the byte order of 32- and 16-bit integers. They convert between
 * the host byte order and its opposite, so on a little-endian host 0x00000102 becomes 0x02010000.
 * CAN reply values are passed through these after BitConverter reads them.
 */
using System;

namespace SyvaZo.InternalServices
{
    internal static class ReverseBytes
    {
        public static int ReverseBytesInt32(this int value)
        {
            Byte[] intBytes = BitConverter.GetBytes(value);
            Byte[] reversedBytes = new Byte[intBytes.Length];
            for (Int32 i = 0; i < intBytes.Length; i++)
            {
                reversedBytes[i] = intBytes[intBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt32(reversedBytes, 0);
        }

        public static short ReverseBytesInt16(this short value)
        {
            Byte[] intBytes = BitConverter.GetBytes(value);
            Byte[] reversedBytes = new Byte[intBytes.Length];
            for (Int16 i = 0; i < intBytes.Length; i++)
            {
                reversedBytes[i] = intBytes[intBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt16(reversedBytes, 0);
        }
    }
}
