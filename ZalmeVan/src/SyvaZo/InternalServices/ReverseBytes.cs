/*
 * Swaps the byte order of 16- and 32-bit integers. The value's bytes are copied into a new array
 * in reverse and read back. For example, 256 becomes 65536.
 */
using System;
using System.Text;

namespace SyvaZo.InternalServices
{
    internal static class ReverseBytes
    {
        public static Int32 ReverseBytesInt32(this Int32 value)
        {
            var converted = BitConverter.GetBytes(value);
            var reversed = new byte[converted.Length];
            for (var i = 0; i < converted.Length; i++)
            {
                // With 4 bytes, i = 0 takes index 3 and i = 3 takes index 0.
                reversed[i] = converted[(converted.Length - (i+1))];
            }
            int newInt = BitConverter.ToInt32(reversed, 0);
            return newInt;
        }

        public static Int16 ReverseBytesInt16(this Int16 value)
        {
            var converted = BitConverter.GetBytes(value);
            var reversed = new byte[converted.Length];
            for (var i = 0; i < converted.Length; i++)
            {
                reversed[i] = converted[(converted.Length - (i + 1))];
            }
            int newInt = BitConverter.ToInt16(reversed, 0);
            // ToInt16 reads only two bytes, so the cast can't lose data.
            return (Int16)newInt;
        }
    }
}
