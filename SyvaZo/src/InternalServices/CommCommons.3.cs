using SyvaZo.Shared;
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace SyvaZo.InternalServices
{
	/// <summary>
	/// General shared communication definitions based on Communication configurations.
	/// </summary>
	internal static class CommCommons
	{
		internal enum SocketMessageType
		{
			Open, Close, Message, ShutDown, ShutDownForce
        }

        internal const char RS232ReplyEndChar = '>';
		internal const char CR_Char = '\r';
		internal const string ReplyEnd = (">\r");
		internal static readonly char[] BulkTxSplit = new char[] { ';' };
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

		internal const string OpenEndedStr = "OpenEnded";
		internal const string IsSingleChannelUser = "IsSingleChannelUser";
		internal const string NonSingleErr = "Other SyvaZo user(s) are connected to the Controller.\nOperation is not possible.\nPlease disconnect/close other SyvaZo users and retry.";
		internal const string CommFatalErr = @"!" + CommCANPrefix + "FATAL: ";

		internal const string BootPrefix = @"BOOT";
		internal const string ErrPrefix = @"ERR";

		internal const string DocsAppFolder = @"PCSuite";

		internal const string User1Timeout = "User1Timeout";
		internal const string SyvaZoVersion = "6.6.5";

		internal const int MaxUdpPayloadLen = 120;


		internal static System.Net.IPAddress SocketIP { get; } = IPAddress.Loopback;

		/// <summary>
		/// Receives sending port selection based on OS.
		/// </summary>
		internal static int GetOS_SpecificSocketPort()
		{
			// On Windows NT the port is 399, and on other platforms it is 1024.
			return (Environment.OSVersion.Platform == PlatformID.Win32NT)	
				? 399
				: 1024;
		}

		/// <summary>
		/// Reverses Int32 endianness.
		/// </summary>
		/// <param name="value">Value to use</param>
		/// <returns></returns>
		internal static int ReverseBytesInt32(this Int32 value)
		{
			var bytes = BitConverter.GetBytes(value);
			Byte[] newByte = new Byte[bytes.Length];
			for (int i = 0; i < bytes.Length; i++)
			{
				newByte[i] = bytes[bytes.Length - (i + 1)];
			}
			return BitConverter.ToInt32(newByte, 0);
		}

        /// <summary>
        /// Reverses Int16 endianness.
        /// </summary>
        /// <param name="value">Value to use</param>
        /// <returns></returns>
        internal static short ReverseBytesInt16(this Int16 value)
		{
			var bytes = BitConverter.GetBytes(value);
			Byte[] newByte = new Byte[bytes.Length];
			for (int i = 0; i < bytes.Length; i++)
			{
				newByte[i] = bytes[bytes.Length - (i + 1)];
			}
			return BitConverter.ToInt16(newByte, 0);
		}

		/// <summary>
		/// Builds the CCC (Commands Code Container).
		/// The first 10 bits will hold the CAN code of the called command.
		/// The next 5 bits will contain the axis ID.
		/// If the commands has an index, the rest of the INT32 will contain it.
		/// </summary>
		/// <param name="axisCode">The axis ID.</param>
		/// <param name="canCode">The CAN code.</param>
		/// <param name="arrayIndex">Message array index (int16).</param>
		/// <returns></returns>
		internal static Int32 BuildCCC(byte axisCode, int canCode, ushort? arrayIndex)
		{
			int	ccc = canCode;
			// This uses addition, not OR, so a canCode of 0x400 or more, or an axis above 31,
			// spills into the next field. For example, canCode 5, axis 2 and index 3 give 5 +
			// 0x800 + 0x30000 = 0x30805.
			ccc += (axisCode<<10); 
			if (arrayIndex.HasValue)
				ccc += (arrayIndex.Value << 16);
			return ccc;
		}

		/// <summary>
		/// Parses the CCC (Commands Code Container).
		/// The first 10 bits will hold the CAN code of the called command.
		/// The next 5 bits will contain the axis ID.
		/// If the commands has an index, the rest of the INT32 will contain it.
		/// </summary>
		/// <param name="ccc">UInt32 CCC info.</param>
		/// <param name="canCode">The CAN code.</param>
		/// <param name="axisIdx">The axis index.</param>
		/// <param name="arrayIndex">Message array index.</param>
		/// <returns></returns>
		internal static void ParseCCC(Int32 ccc, out int canCode, out int axisIdx, out int arrayIndex)
		{
			canCode = ccc & 0x3FF;
			axisIdx = (ccc & 0x7c00)>>10;
			// The masked value is shifted before the cast to int, so the index keeps its
			// unsigned 16-bit value.
			arrayIndex = (Int32)((ccc & 0xffff0000) >> 16);
		}
	}
}
