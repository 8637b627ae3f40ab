/*
 * Shared constants and helpers for the text protocol between CommHandler and the local relay
 * server. A frame is four fields joined by CommMsgSprtr (connection data, a SocketMessageType, a
 * timeout in milliseconds and the payload) and ended by ReplyEnd. The payload prefixes all begin
 * with CommCANPrefix and tell the relay how to treat what follows. The numbered error codes end up
 * in exception text of the form "PC Suite: ERR 4000". The extensions reverse byte order or
 * reinterpret bits between integer and floating types. BuildCCC and ParseCCC pack and unpack a
 * command code, axis and array index in one int.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Hold/share commonly used data & functionality within AAComm assembly
    /// </summary>
    internal static class CommCommons
    {
        #region [Constants]

        /// <summary>
        /// Used as the second field of each frame; CommHandler sends Open when connecting, Close
        /// when ending a session, Message for each command, and one of the two shutdown values when
        /// shutting down.
        /// </summary>
        public enum SocketMessageType
        {
            Open,
            Close,
            Message,
            ShutDown,
            ShutDownForce
        }

        internal const char RS232ReplyEndChar = '>';
        internal const char CR_Char = '\r';
        internal const string ReplyEnd = ">\r";
        /// <summary>
        /// Separates the frame fields, so none of the first three fields may contain this sequence.
        /// </summary>
        internal const string CommMsgSprtr = "#@#";
        internal const string CommCANPrefix = "@#";

        internal const string ASCIIP = "EA:";
        internal const string InternalAACSP = "IA:";
        internal const string BulkP = "BM:";
        internal const string BulkIgnoreP = "BMI:";
        internal const string SBulkP = "SBC:";
        internal const string SBulkBP = "SBCB:";
        internal const string BulkCncP = "BMC:";
        internal const string BulkCncBP = "BMCB:";

        /// <summary>
        /// Each prefix is "@#" plus its short tag, so "@#BM:" marks a strict bulk and "@#BMI:" a
        /// bulk that keeps going past failing commands.
        /// </summary>
        internal const string ASCIIPrefix = "@#"+ASCIIP;
        internal const string InternalPrefix = "@#" + InternalAACSP;
        internal const string BulkPrefix = "@#"+BulkP; 
        internal const string BulkIgnorePrefix = "@#"+BulkIgnoreP;
        internal const string SpecialBulkPrefix = "@#"+SBulkP;
        internal const string SpecialBulkBPrefix = "@#"+SBulkBP;
        internal const string BulkCNCPrefix = "@#"+BulkCncP;
        internal const string BulkCNCBPrefix = "@#"+BulkCncBP;
        internal const string ContPrefix = "@#CT:";
        internal const string FirmwarePrefix = "@#FW:";
        internal const string UserProgramPrefix = "@#UP:";
        internal const string UserProgramBinPrefix = "@#BUP:";
        internal const string PushMessagePrefix = "@#PUSH:";

        internal const string OpenEndedStr = "OpenEnded";
        internal const string IsSingleChannelUser = "IsSingleChannelUser";
        internal const string StartExclusiveComms = "StartExclusiveComms";
        internal const string StopExclusiveComms = "StopExclusiveComms";

        internal const string NonSingleErr =
            "Other AAComm user(s) are connected to the Controller.\n" +
            "Operation is not possible.\n" +
            "Please disconnect/close other AAComm users and retry.";
        /// <summary>
        /// OpenCommHandler strips this text and the trailing "&gt;\r" from a failed open reply and
        /// parses the rest as a ConnectResult name.
        /// </summary>
        internal const string CommFatalErr = "!@#FATAL: ";


        internal const string BootPrefix = "BOOT";
        internal const string ErrPrefix = "ERR";
        internal const string ReplyOK = "OK";
        internal const string PasswordCmd = "PASSWORD:";

        internal const string DocsAppFolder = "PCSuite";

        /// <summary>
        /// Name of AACommServer process (on Windows)
        /// </summary>
        internal const string AACSPrcName = "AACommServer";

        /// <summary>
        /// Name of AACommServer NetConsole process (on Linux)
        /// </summary>
        internal const string AACSNetConsolePrcName = "AACommServerNetConsole";

        /// <summary>
        /// Name of AACommServer NetAvalonia process (on Linux)
        /// </summary>
        internal const string AACSNetAvaloniaPrcName = "AACommServerNetAvalonia";

        /// <summary>
        /// Codes 4000 to 4019 are consecutive; CommHandler appends them after ErrPrefix and a space
        /// in its exception messages.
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

        #endregion

        #region [Extensions]

        /// <summary>
        /// Reverses every byte whatever the machine's own order is, so 0x0102030405060708 becomes
        /// 0x0807060504030201 and a second call restores the value.
        /// </summary>
        internal static long ReverseBytesInt64(this long value) {
            byte[] intAsBytes = BitConverter.GetBytes(value);
            byte[] reversedAsBytes = new byte[intAsBytes.Length];
            for (int i = 0; i < intAsBytes.Length; i++) {
                reversedAsBytes[i] = intAsBytes[intAsBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt64(reversedAsBytes, 0);
        }

        internal static int ReverseBytesInt32(this int value) {
            byte[] intAsBytes = BitConverter.GetBytes(value);
            byte[] reversedAsBytes = new byte[intAsBytes.Length];
            for (int i = 0; i < intAsBytes.Length; i++) {
                reversedAsBytes[i] = intAsBytes[intAsBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt32(reversedAsBytes, 0);
        }

        internal static short ReverseBytesInt16(this short value) {
            byte[] intAsBytes = BitConverter.GetBytes(value);
            byte[] reversedAsBytes = new byte[intAsBytes.Length];
            for (int i = 0; i < intAsBytes.Length; i++) {
                reversedAsBytes[i] = intAsBytes[intAsBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt16(reversedAsBytes, 0);
        }

        /// <summary>
        /// Copies the IEEE 754 bits unchanged, with no rounding, so 1.0f gives 0x3F800000 and
        /// IntToFloat turns that back into 1.0f.
        /// </summary>
        internal static int FloatToInt(this float src) {
            return BitConverter.ToInt32(BitConverter.GetBytes(src), 0);
        }

        internal static float IntToFloat(this int src) {
            return BitConverter.ToSingle(BitConverter.GetBytes(src), 0);
        }

        /// <summary>
        /// Same bit-for-bit reinterpretation on 64 bits, paired with LongToDouble below.
        /// </summary>
        internal static long DoubleToLong(this double src) {
            return BitConverter.ToInt64(BitConverter.GetBytes(src), 0);
        }

        internal static double LongToDouble(this long src) {
            return BitConverter.ToDouble(BitConverter.GetBytes(src), 0);
        }


        #endregion


        /// <summary>
        /// The fields stay separate only while canCode is below 0x400 and axisIdx below 32, because
        /// they are added, not masked. For example, canCode 5, axis 2 and index 3 give 5 + 0x800 +
        /// 0x30000 = 0x30805. An index of 0x8000 or more sets the sign bit, so the result is
        /// negative.
        /// </summary>
        internal static int BuildCCC(byte axisIdx, int canCode, ushort? arrayIndex) {
            int ccc = canCode;
            // Axis part has 5 bits - 32 options exist 
            ccc += axisIdx << 10;
            // Array index has 16 bits - 65535 options
            if (arrayIndex.HasValue) {
                // With no index the top 16 bits stay zero, which ParseCCC reads back as index 0.
                ccc += arrayIndex.Value << 16;
            }
            return ccc;
        }

        /// <summary>
        /// Reverses BuildCCC: 0x30805 gives canCode 5, axis 2 and index 3. The last mask is a long,
        /// so ccc is widened before the AND and the index is always in the range 0 to 65535, even
        /// for a negative ccc.
        /// </summary>
        internal static void ParseCCC(int ccc, out int canCode, out int axisIdx, out int arrayIndex) {
            // Mask CAN code (10 bits)
            canCode = ccc & Convert.ToInt32("0000001111111111", 2);
            // Mask axis index (5 bits)
            axisIdx = (ccc & Convert.ToInt32("0111110000000000", 2)) >> 10;
            // Mask array index (16 bits)
            arrayIndex = (int)((ccc & Convert.ToInt64("11111111111111110000000000000000", 2)) >> 16);
        }

        internal static readonly char[] BulkTxSplit = new[] { ';' };
        /// <summary>
        /// Splits a reply into answers on '&gt;', the character that ends each controller answer.
        /// </summary>
        internal static readonly char[] BulkRxSplit = new[] { RS232ReplyEndChar };
        /// <summary>
        /// Host name to establish AAComm socket channel
        /// </summary>
        internal static IPAddress SocketIP { get; } = IPAddress.Loopback;

        /// <summary>
        /// Both the relay and its clients must choose the same port on the same platform, because
        /// the endpoint is fixed to loopback plus this value.
        /// </summary>
        internal static int GetOS_SpecificSocketPort() {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                return 1024;
            }
            return 399;
        }
    }
}
