/*
 * Converts between AAComm text and raw bytes. One method parses a comma-separated text message
 * into bytes, and the other turns a raw reply into text chosen by its length and marker
 * characters. User1_13Wrapper uses the second on unwrapped reply payloads.
 */
using AAComm.DiagnosticTools;
using System;
using System.Linq;
using System.Text;

namespace SyvaZo.InternalServices
{
	internal class RxTxHelper
	{
		public static readonly char[] S_Comma = { ',' };
		public static readonly char[] S_Dash = { '-' };

		/// <summary>
		/// With four fields the dash-separated byte list is field 2 and the count is field 3;
		/// otherwise they are fields 1 and 2. For example, "a,b,1-2-3,3" yields {1,2,3}. A count
		/// above the number of listed bytes throws, and a smaller count drops the rest.
		/// </summary>
		public byte[] ConvertAACommMsgToTx(string message)
		{
			var split = message.Split(S_Comma, StringSplitOptions.RemoveEmptyEntries);
			int ofs = (split.Length == 4 ? 2 : 1);
			var byteArr = split[ofs].Split(S_Dash, StringSplitOptions.RemoveEmptyEntries);
			int byteCount = int.Parse(split[ofs + 1]);
			var bytes = new byte[byteCount];
			for (int i = 0; i < byteCount; i++)
			{
				bytes[i] = byte.Parse(byteArr[i]);
			}
			return bytes;
		}

		public void AppendErrString(byte[] rx, int startIdx, StringBuilder aacBuff)
		{
			aacBuff.Append("ERR").Append(' ').Append(CommCommons.ReverseBytesInt16(BitConverter.ToInt16(rx, startIdx)));
		}

		/// <summary>
		/// Returns false when the reply continues in a later chunk: a 5-byte value ending in ',' or
		/// 8 bytes without '&gt;'. Lengths not listed, and unmatched markers, append nothing and
		/// return true.
		/// </summary>
		public bool ConvertRxToAACommMsg(byte[] rx, int rxLen, StringBuilder aacBuff)
		{
			switch (rxLen)
			{
				case 1:
					if (Convert.ToChar(rx[0]) == '>')
					{
						aacBuff.Append("OK");
					}
					else if (Convert.ToChar(rx[0]) == '?')
					{
						aacBuff.Append("PASSWORD:");
					}
					break;
				case 2:
					if (Convert.ToChar(rx[0]) == '!' && Convert.ToChar(rx[1]) == '>')
					{
						aacBuff.Append("BOOT OK");
					}
					break;
				case 3:
					AppendErrString(rx, 0, aacBuff);
					break;
				case 4:
					if (Convert.ToChar(rx[0]) == '!')
					{
						aacBuff.Append("BOOT ").Append("ERR").Append(' ').Append(
							CommCommons.ReverseBytesInt16(BitConverter.ToInt16(rx, 1)));
					}
					break;
				case 5:
					// Bytes 0 to 3 hold the value, which is passed through
					// CommCommons.ReverseBytesInt32 before being formatted.
					if (Convert.ToChar(rx[4]) == '>')
					{
						aacBuff.Append(CommCommons.ReverseBytesInt32(BitConverter.ToInt32(rx, 0)));
					}
					else if (Convert.ToChar(rx[4]) == ',')
					{
						aacBuff.Append(CommCommons.ReverseBytesInt32(BitConverter.ToInt32(rx, 0))).Append(',');
						return false;
					}
					break;
				case 6:
					if (Convert.ToChar(rx[4]) == '!' && Convert.ToChar(rx[5]) == '>')
					{
						aacBuff.Append(CommCommons.ReverseBytesInt32(BitConverter.ToInt32(rx, 0))).Append("BOOT");
					}
					break;
				// Copies characters up to the first '>', which ends the message and returns true.
				case 8:
					foreach (byte b in rx)
					{
						char c = Convert.ToChar(b);
						if (c == '>')
						{
							return true;
						}
						aacBuff.Append(c);
					}
					return false;
			}
			return true;
		}
	}
}
