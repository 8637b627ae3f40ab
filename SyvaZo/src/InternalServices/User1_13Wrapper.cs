/*
 * Packs a text command into a fixed 21-byte frame encoded as Base64, and checks and decodes a
 * Base64 reply frame back into reply text ending in ">\r". A static byte counter ties each reply
 * to its request: Wrap stamps the current value, and Unwrap checks the reply against it and then
 * advances it. So each Wrap must be followed by the Unwrap of its reply before the next Wrap. Both
 * frames end in an 8-bit sum of all the bytes before it, and all state is static and shared by
 * every caller.
 */
using System;
using System.Text;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
	internal static class User1_13Wrapper
	{
		internal static string Wrap(string message, int numOfAxes, ControllerMessagesContainer messagesContainer)
		{
			const int MAX_PAYLOAD = 120;
			const int packetSize = 21;
			const int packet_5_hdr = 90; // Z
			const int packet_5_scope = 48; // 0
			const int packet_5_tx_category = 19; // 19
			const int numOfHeaderSendBytes = 4;
			const int numOfOpMsgBytes = 1;

			byte[] userPayload;
			int lenOfPayload;

			// Lays out the frame as bytes 0 to 2 for the fixed header, 3 for the counter, 4 for
			// the payload length, 5 onward for the payload and 20 for the checksum. Unused bytes
			// stay 0.
			var buffToWrap = new byte[packetSize];
			buffToWrap[0] = packet_5_hdr;
			buffToWrap[1] = packet_5_scope;
			buffToWrap[2] = packet_5_tx_category;
			buffToWrap[3] = _COMCounter;
			// CAN_StringToByte builds the payload bytes and their length from the text, and the
			// length is checked against 120 next.
			_CanMessageConvert.BuildCAN_Message(message, numOfAxes, messagesContainer, false, out userPayload, out lenOfPayload);

			if (lenOfPayload > MAX_PAYLOAD)
				throw new ArgumentException($"ERR 667_0: Invalid message length: {lenOfPayload} bytes ({MAX_PAYLOAD})");

			buffToWrap[numOfHeaderSendBytes] = (byte)lenOfPayload;

			for (int i = 0; i < lenOfPayload; i++)
			{
				buffToWrap[numOfHeaderSendBytes + numOfOpMsgBytes + i] = userPayload[i];
			}

			// Sums bytes 0 to 19 into byte 20, which starts at 0. Byte addition wraps, so a total
			// of 300 stores 44.
			for (int i = 0; i < buffToWrap.Length - 1; i++)
			{
				buffToWrap[buffToWrap.Length - 1] += buffToWrap[i];
			}

			var result = Convert.ToBase64String(buffToWrap);
			return result;
		}

		internal static string Unwrap(string reply)
		{
			const int packet_5_hdr = 90; // Z
			const int packet_5_scope = 71; // G
			const int numOfHeaderSendBytes = 4;
			const int lenOfPayloadIdx = 3;
			const int numOfChecksumBytes = 1;

			// Reads the counter before incrementing it, and the increment wraps from 255 to 0.
			int txCount = _COMCounter;
			_COMCounter += 1;
			var replyBytes = Convert.FromBase64String(reply);
			// A reply has 4 header bytes, the payload and 1 checksum byte, so 5 to 125 bytes cover
			// payloads up to 120. Its layout differs from the request: the counter is at byte 2,
			// the length at byte 3 and the payload from byte 4.
			if (replyBytes.Length < 5 || replyBytes.Length > 125)
				throw new ArgumentException($"ERR 667_1: Invalid reply length: {replyBytes.Length} bytes ({5 + 120})");
			if (replyBytes[0] != packet_5_hdr || replyBytes[1] != packet_5_scope)
				throw new ArgumentException($"ERR 667_2: Invalid reply header: '{(char)replyBytes[0]}{(char)replyBytes[1]}' ('ZG')");
			if (replyBytes[2] != txCount)
				throw new ArgumentException($"ERR 667_3: Invalid reply counter: '{replyBytes[2]}' ({txCount})");

			int lenOfPayload = replyBytes[lenOfPayloadIdx];
			if (lenOfPayload == 0)
				throw new ArgumentException($"ERR 667_4: Invalid reply length: {lenOfPayload}");
			int lenOfOpMsg = numOfHeaderSendBytes + lenOfPayload + numOfChecksumBytes;
			if (lenOfOpMsg != replyBytes.Length)
				throw new ArgumentException($"ERR 667_5: Reply length mismatch: expected: {lenOfOpMsg} ({replyBytes.Length})");

			var chksum = replyBytes[replyBytes.Length - 1];
			byte chksum2 = 0;

			for (int i = 0; i < replyBytes.Length - 1; i++)
			{
				chksum2 += replyBytes[i];
			}
			if (chksum2 != chksum)
				throw new ArgumentException($"ERR 667_6: Invalid checksum: {chksum2} ({chksum})");

			const int numOfBytesInDataMsg = 5;
			// Reads payloads longer than 5 bytes that are a multiple of 5 as 5-byte records whose
			// first 4 bytes hold a value. For example, a 10-byte payload gives "v1,v2>\r". A
			// 5-byte payload falls through to RxTxHelper.
			if (lenOfPayload > numOfBytesInDataMsg && lenOfPayload % numOfBytesInDataMsg == 0)
			{
				var sbRes = new StringBuilder();
				for (int i = 0; i < lenOfPayload; i += numOfBytesInDataMsg)
				{
					var lastIntInPayload = BitConverter.ToInt32(replyBytes, numOfHeaderSendBytes + i);
					lastIntInPayload = CommCommons.ReverseBytesInt32(lastIntInPayload);
					sbRes.Append(lastIntInPayload);
					if (numOfBytesInDataMsg + i < lenOfPayload)
						sbRes.Append(',');
				}
				sbRes.Append(">\r");
				return sbRes.ToString();
			}
			var payload = new byte[lenOfPayload];
			Array.Copy(replyBytes, numOfHeaderSendBytes, payload, 0, lenOfPayload);
			var res = new StringBuilder();
			// RxTxHelper returns false for a reply continued in a later chunk, which one frame
			// cannot carry, so this throws.
			if (!_CanToString.ConvertRxToAACommMsg(payload, payload.Length, res))
				throw new ArgumentException($"ERR 667_7: Continuous message not supported!!: {res}");
			return res.Append(">\r").ToString();
		}

		private static byte _COMCounter;
		private static readonly CAN_StringToByte _CanMessageConvert = new CAN_StringToByte();
		private static readonly RxTxHelper _CanToString = new RxTxHelper();
	}
}
