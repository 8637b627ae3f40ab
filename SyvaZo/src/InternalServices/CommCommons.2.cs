/*
 * Holds the constants and helpers shared by the framing code: reply terminators, the field
 * separator and channel prefixes for relay frames, error codes, the relay's loopback address and
 * port, and bit-level conversions. CAN_StringToByte uses BuildCCC and the float and double bit
 * reinterpretation to pack values. CommHandler uses the prefixes, separator and socket message
 * types to build the text it sends.
 */
using System;
using System.Net;

namespace SyvaZo.InternalServices
{

    internal static class CommCommons
    {
        internal const string SyvaZoVersion = "10.0.0";

        /// <summary>
        /// Each reply ends with '&gt;' and a CR, which together form ReplyEnd; in bulk replies
        /// '&gt;' also separates the answers of the individual commands.
        /// </summary>
        internal const char RS232ReplyEndChar = '>';
        internal const char CR_Char = '\r';

        internal const string ReplyEnd = ">\r";

        /// <summary>
        /// Separates the four fields of every socket frame: connection data, message type, timeout
        /// and payload.
        /// </summary>
        internal const string CommMsgSprtr = "#@#";
        /// <summary>
        /// Every channel prefix is "@#" followed by a short tag and a colon; for example,
        /// BulkPrefix is "@#BM:".
        /// </summary>
        internal const string CommCANPrefix = "@#";

        internal const string ASCIIP = "EA:";
        internal const string InternalAACSP = "IA:";
        internal const string BulkP = "BM:";
        internal const string BulkIgnoreP = "BMI:";
        internal const string SBulkP = "SBC:";
        internal const string SBulkBP = "SBCB:";
        internal const string BulkCncP = "BMC:";
        internal const string BulkCncBP = "BMCB:";

        internal const string ASCIIPrefix = CommCANPrefix + ASCIIP;
        internal const string InternalPrefix = CommCANPrefix + InternalAACSP;
        internal const string BulkPrefix = CommCANPrefix + BulkP;
        internal const string BulkIgnorePrefix = CommCANPrefix + BulkIgnoreP;
        internal const string SpecialBulkPrefix = CommCANPrefix + SBulkP;
        internal const string SpecialBulkBPrefix = CommCANPrefix + SBulkBP;
        internal const string BulkCNCPrefix = CommCANPrefix + BulkCncP;
        internal const string BulkCNCBPrefix = CommCANPrefix + BulkCncBP;
        internal const string ContPrefix = CommCANPrefix + "CT:";
        internal const string FirmwarePrefix = CommCANPrefix + "FW:";
        internal const string UserProgramPrefix = CommCANPrefix + "UP:";
        internal const string UserProgramBinPrefix = CommCANPrefix + "BUP:";

        /// <summary>
        /// Marks a successful open reply; CommHandler reads the server version from the text after
        /// it.
        /// </summary>
        internal const string OpenEndedStr = "OpenEnded";
        internal const string IsSingleChannelUser = "IsSingleChannelUser";

        internal const string StartExclusiveComms = "StartExclusiveComms";
        internal const string StopExclusiveComms = "StopExclusiveComms";
        internal const string NonSingleErr = "Other SyvaZo user(s) are connected to the Controller.\nOperation is not possible.\nPlease disconnect/close other SyvaZo users and retry.";

        /// <summary>
        /// Marks a failed open; the text after it is parsed as the name of a ConnectResult.
        /// </summary>
        internal const string CommFatalErr = "!@#FATAL: ";

        internal const string BootPrefix = "BOOT";
        internal const string ErrPrefix = "ERR";
        internal const string ReplyOK = "OK";

        internal const string PasswordCmd = "PASSWORD:";

        internal const string DocsAppFolder = "PCSuite";

        internal const string AACSPrcName = "SyvaZoServer";
        internal const string AACSNetConsolePrcName = "SyvaZoServerNetConsole";
        internal const string AACSNetAvaloniaPrcName = "SyvaZoServerNetAvalonia";

        /// <summary>
        /// The port depends only on the platform: 399 on Windows NT and 1024 everywhere else.
        /// </summary>
        internal static int GetOS_SpecificSocketPort()
        {
            const int LINUX_SOCKET_PORT = 1024;
            const int WINDOWS_SOCKET_PORT = 399;

            return Environment.OSVersion.Platform == PlatformID.Win32NT ? WINDOWS_SOCKET_PORT : LINUX_SOCKET_PORT;
        }

        /// <summary>
        /// The relay is reached on the loopback address, so it runs on the same machine.
        /// </summary>
        internal static IPAddress SocketIP { get; } = IPAddress.Loopback;

        /// <summary>
        /// Each value is written by name into the second field of a frame, for example "Open" or
        /// "ShutDownForce".
        /// </summary>
        internal enum SocketMessageType
        {
            Open,
            Close,
            Message,
            ShutDown,
            ShutDownForce
        }

        /// <summary>
        /// Library codes start at 4000, above the parser codes, and appear in exception text after
        /// "ERR ".
        /// </summary>
        internal const short EMPTY_MESSAGE = 4000;
        internal const short BULK_MESSAGE_TOO_LONG = 4001;
        internal const short BULK_INVALID_RX_FORMAT = 4002;
        internal const short INVALID_MESSAGE_TYPE = 4003;
        internal const short MESSAGE_ETHERNET_ONLY = 4004;
        internal const short UNRESOLVED_ERROR_CODE = 4005;
        internal const short ASSIGNED_VALUE_OUT_OF_64BIT = 4006;
        internal const short CHANNEL_ALREADY_EXCLUSIVE = 4007;
        internal const short CHANNEL_NOT_EXCLUSIVE = 4008;
        internal const short INVALID_EXCLUSIVE_STOP = 4009;
        internal const short CHANNEL_IS_EXCLUSIVE = 4010;
        internal const short ETHERNET_SOCKET_ERROR = 4011;
        internal const short SIM_NO_PARAMS_FILE = 4012;
        internal const short SIM_INVALID_PARAM_VAL = 4013;
        internal const short SIM_INVALID_PARAM_LINE = 4014;
        internal const short SIM_UNRESOLVED_PARAM = 4015;
        internal const short SIM_INVALID_INDEX = 4016;
        internal const short SIM_PARAM_IS_COMMAND = 4017;
        internal const short SIM_INVALID_ASSIGN_VAL = 4018;
        internal const short SIM_UNRESOLVED_INPUT = 4019;

        /// <summary>
        /// ';' separates commands in a bulk request, and '&gt;' separates answers in its reply.
        /// </summary>
        internal static readonly char[] BulkTxSplit = new[] { ';' };
        internal static readonly char[] BulkRxSplit = new[] { RS232ReplyEndChar };

        /// <summary>
        /// Always swaps byte order whatever the host's endianness: 0x0102030405060708 becomes
        /// 0x0807060504030201.
        /// </summary>
        internal static long ReverseBytesInt64(this long value)
        {
            byte[] valBytes = BitConverter.GetBytes(value);
            byte[] intAsBytes = new byte[valBytes.Length];

            for (int i = 0; i < valBytes.Length; i++)
            {
                intAsBytes[i] = valBytes[valBytes.Length - (i + 1)];
            }

            return BitConverter.ToInt64(intAsBytes, 0);
        }

        /// <summary>
        /// Swaps byte order: 0x01020304 becomes 0x04030201.
        /// </summary>
        internal static int ReverseBytesInt32(this int value)
        {
            byte[] valBytes = BitConverter.GetBytes(value);
            byte[] intAsBytes = new byte[valBytes.Length];

            for (int i = 0; i < valBytes.Length; i++)
            {
                intAsBytes[i] = valBytes[valBytes.Length - (i + 1)];
            }

            return BitConverter.ToInt32(intAsBytes, 0);
        }

        /// <summary>
        /// Swaps byte order: 0x0102 becomes 0x0201.
        /// </summary>
        internal static short ReverseBytesInt16(this short value)
        {
            byte[] valBytes = BitConverter.GetBytes(value);
            byte[] intAsBytes = new byte[valBytes.Length];

            for (int i = 0; i < valBytes.Length; i++)
            {
                intAsBytes[i] = valBytes[valBytes.Length - (i + 1)];
            }

            return BitConverter.ToInt16(intAsBytes, 0);
        }

        /// <summary>
        /// Reinterprets the bits without converting the value, so 1.0f gives 0x3F800000; IntToFloat
        /// reverses it.
        /// </summary>
        internal static int FloatToInt(this float src)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(src), 0);
        }

        internal static float IntToFloat(this int src)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(src), 0);
        }

        /// <summary>
        /// Reinterprets the bits, so 1.0 gives 0x3FF0000000000000; LongToDouble reverses it.
        /// </summary>
        internal static long DoubleToLong(this double src)
        {
            return BitConverter.ToInt64(BitConverter.GetBytes(src), 0);
        }

        internal static double LongToDouble(this long src)
        {
            return BitConverter.ToDouble(BitConverter.GetBytes(src), 0);
        }

        /// <summary>
        /// canCode 5, axis 1 and index 3 give 5 + 1024 + 196608 = 0x00030405. ParseCCC recovers
        /// these fields when canCode fits in 10 bits and axisIdx in 5.
        /// </summary>
        internal static int BuildCCC(byte axisIdx, int canCode, ushort? arrayIndex)
        {
            int ccc = canCode;

            ccc += (axisIdx) << 10;

            if (arrayIndex != null)
                ccc += (arrayIndex.Value << 16);

            return ccc;
        }

        /// <summary>
        /// Reverses BuildCCC: the low 10 bits are the code, bits 10 to 14 the axis and the upper 16
        /// bits the index, so 0x00030405 yields 5, 1 and 3.
        /// </summary>
        internal static void ParseCCC(int ccc, out int canCode, out int axisIdx, out int arrayIndex)
        {
            canCode = ccc & 0x3FF;
            axisIdx = (ccc & 0x7C00) >> 10;
            arrayIndex = (int)((ccc & 0xffff0000) >> 16);
        }
    }
}
