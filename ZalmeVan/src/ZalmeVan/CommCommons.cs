/*
 * Holds the protocol prefixes and terminators shared by the server and channel code, plus byte
 * helpers. GetBytes and GetString map each char to one byte and back, so binary payloads can
 * travel inside strings. For byte values 0 to 255, GetBytes(GetString(b)) returns b.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZalmeVan
{
    internal static class CommCommons
    {
        public static readonly char[] splitter = { ',' };
        public static readonly char[] byteSplitter = { '-' };

        public const char RS232ReplyEndChar = '>';
        public static readonly string RS232ReplyEndStr = RS232ReplyEndChar.ToString();

        public const char CR_Char = '\r';

        public const string ReplyEnd = ">\r";

        public const string CANSpecialPrefix = "@#";
        public const string BootPrefix = "BOOT";
        public const string ErrPrefix = "ERR";

        /// <summary>
        /// Replies that start with this prefix end the channel. Both AACommServerModel and
        /// ChannelHandler test for it with StartsWith.
        /// </summary>
        public const string CommFatalErr = "!@#FATAL: ";

        public const string ContinuousStr        = "@#CT:";  //mdl
        public const string FirmwareStr          = "@#FW:";  //mdl
        public const string UserProgramStr       = "@#UP:";  //mdl
        public const string UserProgramBinStr    = "@#BUP:"; //bootloader => Original implementation (RS232-binary and/or USB)
        public const string EthernetASCII        = "@#EA:";  //bootloader ASCII => For Evo bootloader firmware with Tx Buffer crash issue            
        public const string BulkMessage          = "@#BM:";  //This is a SINGLE HW channel, and the BM tunneling does not interfer with actual commands.
        public const string SpecialBulkStr = "@#SBC:";
        public const string BulkMessageCNC = "@#BMC:"; //General commands that start with @#BMC: and are FOLLOWED by the raw command (IMPORTANT: There is NO preceeding ##)!. THIS RAW COMMAND IS NOT TUNNELED!     

        private static readonly Version _AssemblyVersion = Assembly.GetEntryAssembly().GetName().Version;
        public static string OpenEndedStr => $"OpenEnded_{_AssemblyVersion}{ReplyEnd}";

        /// <summary>
        /// Parses each string as an int and writes it as 4 big-endian bytes, whatever the machine's
        /// byte order. "1" becomes 00 00 00 01 and "-1" becomes FF FF FF FF. int.Parse throws on
        /// text that is not a number.
        /// </summary>
        public static byte[] GetBytesFrom32BitStringArray(this string[] str)
        {
            byte[] data = new byte[str.Length * 4];

            for (var i = 0; i < str.Length; ++i)
            {
                byte[] tmpData = BitConverter.GetBytes(int.Parse(str[i]));
                if (BitConverter.IsLittleEndian)
                {
                    data[i * 4] = tmpData[3];
                    data[(i * 4) + 1] = tmpData[2];
                    data[(i * 4) + 2] = tmpData[1];
                    data[(i * 4) + 3] = tmpData[0];
                }
                else
                {
                    data[i * 4] = tmpData[0];
                    data[(i * 4) + 1] = tmpData[1];
                    data[(i * 4) + 2] = tmpData[2];
                    data[(i * 4) + 3] = tmpData[3];
                }
            }

            return data;
        }

        public static byte[] GetBytes(this string str)
        {
            var bytes = new byte[str.Length];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = (byte) str[i];
            return bytes;
        }

        public static string GetString(this byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length);
            for (var i = 0; i < bytes.Length; i++)
                builder.Append((char) bytes[i]);
            return builder.ToString();
        }

        /// <summary>
        /// Concatenates the arrays in the order given, so {1,2} and {3} give {1,2,3}.
        /// </summary>
        public static byte[] Combine(params byte[][] arrays)
        {
            byte[] ret = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] data in arrays)
            {
                System.Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                offset += data.Length;
            }
            return ret;
        }

        /// <summary>
        /// Reverses the byte order, so 0x01020304 becomes 0x04030201.
        /// </summary>
        public static int ReverseBytesInt32(this int value)
        {
            var bytes = BitConverter.GetBytes(value);
            var reversed = new byte[bytes.Length];
            for (var i=0; i < bytes.Length; i++)
                reversed[i] = bytes[bytes.Length - (i+1)];
            return BitConverter.ToInt32(reversed, 0);
        }

        /// <summary>
        /// Reverses the two bytes, so 0x0102 becomes 0x0201.
        /// </summary>
        public static short ReverseBytesInt16(this short value)
        {
            var bytes = BitConverter.GetBytes(value);
            var reversed = new byte[bytes.Length];
            for (var i=0; i < bytes.Length; i++)
                reversed[i] = bytes[bytes.Length - (i+1)];
            return BitConverter.ToInt16(reversed, 0);
        }
    }
}
