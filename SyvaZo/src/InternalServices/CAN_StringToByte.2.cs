/*
 * Turns one ASCII controller command into the bytes of a CAN message; the command is an axis
 * letter, a mnemonic, an optional [index] and an optional =value or ,value. BuildCAN_Message
 * drives it: it strips spaces and appends '\r', runs CheckMessageValidity for syntax, and splits
 * the upper-case text with MessageToTokens. It then looks up the mnemonic's CAN code in the given
 * container and hands the parts to BuildCanMessage. Rejections are thrown as
 * CanMessageHandler_Exception carrying one of the numeric codes declared in the class.
 */
using System;
using System.Text;

#pragma warning disable 1591

namespace SyvaZo.InternalServices
{
	internal class CanMessageHandler_Exception : Exception
	{
		/// <summary>
		/// The text is "PC Suite: ERR" followed by the code, e.g. "PC Suite: ERR 13" when the
		/// mnemonic is not found.
		/// </summary>
		public CanMessageHandler_Exception(int error) : base(string.Format("{0} {1}", "PC Suite: ERR", error)) { }
	}

	internal class CAN_StringToByte
	{
		private const char ASCII_EQUAL_SIGN = '=';
		private const char ASCII_COMMA_SIGN = ',';
		private const char ASCII_LEFT_SQ_PARENTH = '[';
		private const char ASCII_RIGHT_SQ_PARENTH = ']';
		private const char ASCII_END_OF_STR = '\r';
		private const int CAN_MESSAGE_LENGTH = 8;
		private const short NO_ERROR = 0;
		private const short MESSAGE_TOO_LONG = 1;
		private const short ILLEGAL_AXIS = 2;
		private const short MNEMONIC_TOO_SHORT = 4;
		private const short CLOSING_BRACKET_EXPECTED = 5;
		private const short INDEX_INVALID = 6;
		private const short INDEX_VALUE_OUT_OF_RANGE = 7;
		private const short ASSIGNED_VALUE_INVALID = 8;
		private const short ASSIGNED_VALUE_OUT_OF_32BIT = 9;
		private const short INVALID_CHARACTER_AFTER_CLOSING_BRACKET = 10;
		private const short NON_LEGIT_CHAR = 11;
		private const short MNEMONIC_TOO_LONG = 12;
		private const short MNEMONIC_NOT_FOUND = 13;
		private const short NOT_SUPPORTED_IN_BULK = 184;
		private const short EMPTY_MESSAGE = 4000;


		public void BuildCAN_Message(string message, int numberOfAxes, Services.ControllerMessagesContainer dataContainer, bool verifyBulk, bool allowZeroIndex, out byte[] canMessageBytes, out int messageLength)
		{
			if (string.IsNullOrEmpty(message))
				throw new CanMessageHandler_Exception(EMPTY_MESSAGE);
			// A zero or negative axis count falls back to 12 axes, letters A to L.
			if (numberOfAxes <= 0)
				numberOfAxes = 12;

			// The appended '\r' is the terminator that the scans in CheckMessageValidity and
			// MessageToTokens stop on; without it their loops would run past the end of the
			// string.
			message = message.Replace(" ", "") + "\r";
			var checkResult = CheckMessageValidity((short)numberOfAxes, message, allowZeroIndex);
			if (checkResult > NO_ERROR)
				throw new CanMessageHandler_Exception(checkResult);
			byte axisCode;
			string upperMnemonic;
			ushort arrayIndex;
			int assignmentValue;
			bool isArray, isAssignment;
			MessageToTokens(message.ToUpper(), out axisCode, out upperMnemonic, out arrayIndex, out assignmentValue, out isArray, out isAssignment);
			// The lookup uses the mnemonic without the axis letter, e.g. "AMO=1" looks up "MO".
			if (dataContainer == null || !dataContainer.MnemonicToData.ContainsKey(upperMnemonic))
				throw new CanMessageHandler_Exception(MNEMONIC_NOT_FOUND);

			// Only mnemonics listed in MsgTypeHelper.MsgToParams can be refused for bulk; unlisted
			// ones pass this check.
			if (verifyBulk && MsgTypeHelper.MsgToParams.ContainsKey(upperMnemonic) && !MsgTypeHelper.MsgToParams[upperMnemonic].AllowInBulk)
				throw new CanMessageHandler_Exception(NOT_SUPPORTED_IN_BULK);

			var currMessageData = dataContainer.MnemonicToData[upperMnemonic];
			BuildCanMessage(axisCode, currMessageData.CANCode, arrayIndex, assignmentValue, isArray, isAssignment, out canMessageBytes, out messageLength);
		}

		/// <summary>
		/// Returns NO_ERROR (0) or the first error code found, checking length, axis letter,
		/// mnemonic, index and value in that order.
		/// </summary>
		private short CheckMessageValidity(short numberOfAxes, string csInputString, bool allowZeroIndex)
		{
			short nIndex = 0;
			short nBraketBegin = 0;
			short nequalPos = 0;
			int nMaxStringLength = 1024;
			int nMessageTooLongYN = 0;

			//see if string length is too big
			if (csInputString.Length > nMaxStringLength)
				nMessageTooLongYN = 1; //message is too long

			//number of implemented axes, at least one ('P' is always legal)
			short iNbrImplementedAxes = numberOfAxes;
			if (iNbrImplementedAxes <= 0)
				iNbrImplementedAxes = 1;

			//make sure that there's no message longer than 13 characters
			short nMnemonicMaxSize = (short)(13 + 1); //remember to add one to zero based string
			short nMinSize = 1;

			//ascii characters for Changing to upper case
			byte chA = System.Convert.ToByte('A');
			byte chZ = System.Convert.ToByte('Z');
			byte cha = System.Convert.ToByte('a');
			byte chz = System.Convert.ToByte('z');

			//check to see if string is longer than 1k
			if (nMessageTooLongYN == 1)
			{
				return MESSAGE_TOO_LONG; //message is too long
			}

			// The axis letter must be within the implemented axes or be 'P': with 12 axes, A to L
			// and P pass, while M or a character below 'A' returns ILLEGAL_AXIS.
			char chAxis = csInputString.ToUpper()[nIndex];
			if (chAxis < chA)
				return ILLEGAL_AXIS;
			char chAxis2 = System.Convert.ToChar(chAxis - chA);
			if (!(chAxis2 >= 0 && (chAxis2 <= iNbrImplementedAxes - 1 || chAxis == 'P')))
				return ILLEGAL_AXIS; //wrong axis or no axis


			// The letter scan starts at index 0, so the count includes the axis letter: up to 14
			// letters pass, and at least 2 are needed (axis plus a one-letter mnemonic).
			for (nIndex = 0; (csInputString[nIndex] >= chA && csInputString[nIndex] <= chZ) || (csInputString[nIndex] >= cha && csInputString[nIndex] <= chz); ++nIndex)
				; //will reach string end if legit
			if (nIndex > nMnemonicMaxSize)
			{
				return MNEMONIC_TOO_LONG; //mnemonic is too long
			}
			bool nBraketExist = false;
			bool nEqualExist = false;
			// The character after the letters picks the case: '=' or ',' marks an assignment, '['
			// an index, '\r' a bare command; a digit or any other character returns
			// NON_LEGIT_CHAR. The first two cases jump to the '\r' case so the shared checks run
			// for all three.
			switch (csInputString[nIndex])
			{
				case ASCII_EQUAL_SIGN:
				case ASCII_COMMA_SIGN:
					nEqualExist = true;
					nequalPos = nIndex;
					goto case ASCII_END_OF_STR;
				case ASCII_LEFT_SQ_PARENTH:
					nBraketExist = true;
					nBraketBegin = (short)(nIndex + 1);
					goto case ASCII_END_OF_STR;
				default:
					return NON_LEGIT_CHAR;
				case ASCII_END_OF_STR:
					if ((short)(nIndex - 1) < nMinSize)
					{
						return MNEMONIC_TOO_SHORT;
					}
					if (nBraketExist) //check braket validity if braket exists
					{
						// Example "AMO[2]=5": the scan stops at ']', "2" parses, and the character
						// after ']' is '=', so the value check follows.
						for (; (csInputString[nIndex] != ASCII_RIGHT_SQ_PARENTH && csInputString[nIndex] != ASCII_END_OF_STR); ++nIndex)
							;
						if (csInputString[nIndex] == ASCII_END_OF_STR)
						{
							return CLOSING_BRACKET_EXPECTED;
						}
						int temp;
						if (!int.TryParse(csInputString.Substring(nBraketBegin, nIndex - nBraketBegin), out temp))
							return INDEX_INVALID;
						// The index range is 1 to 65535, or 0 to 65535 when allowZeroIndex is set.
						if (temp < 0 || (temp == 0 && !allowZeroIndex) || temp > 0xffff)
							return INDEX_VALUE_OUT_OF_RANGE;
						nIndex++;
						if (csInputString[nIndex] == ASCII_EQUAL_SIGN || csInputString[nIndex] == ASCII_COMMA_SIGN)
						{
							nEqualExist = true;
							nequalPos = nIndex;
						}
						else if (csInputString[nIndex] != ASCII_END_OF_STR)
						{
							return INVALID_CHARACTER_AFTER_CLOSING_BRACKET;
						}
					}
					if (nEqualExist)
					{
						long tempLong;
						// The substring keeps the trailing '\r'; long.TryParse with default styles
						// accepts trailing white space, so "5\r" parses as 5. Negative values
						// pass; only values above 0xffffffff are refused.
						if (!long.TryParse(csInputString.Substring(nequalPos + 1, csInputString.Length - (nequalPos + 1)), out tempLong))
						{
							return ASSIGNED_VALUE_INVALID;//assigned value is not valid
						}
						if (tempLong > 0xffffffff)
						{
							return ASSIGNED_VALUE_OUT_OF_32BIT;
						}
					}
					break;
			}


			return NO_ERROR;
		}


		/// <summary>
		/// The axis code is the letter's offset from 'A', e.g. 'B' gives 1 and 'P' gives 15. The
		/// mnemonic ends at '[' if present, else at '=', else at ',', else at '\r'; for the value,
		/// '=' is checked before ','.
		/// </summary>
		private void MessageToTokens(string upperMessage, out byte axisCode, out string upperMnemonic, out ushort arrayIndex, out int assignmentValue, out bool isArray, out bool isAssignment)
		{
			axisCode = (byte)(upperMessage[0] - 'A');
			upperMessage = upperMessage.Substring(1);
			arrayIndex = 0;
			assignmentValue = 0;
			isArray = false;
			isAssignment = false;
			var iBrakPos = upperMessage.IndexOf('[');
			var iEqualPos = upperMessage.IndexOf('=');
			var iCommaPos = upperMessage.IndexOf(',');
			var iEndPos = upperMessage.IndexOf('\r');
			var iMnemonicEnd = 0;
			if (iBrakPos < 0)
			{
				if (iEqualPos < 0 && iCommaPos < 0)
					iMnemonicEnd = iEndPos;
				else if (iEqualPos >= 0)
					iMnemonicEnd = iEqualPos;
				else if (iCommaPos >= 0)
					iMnemonicEnd = iCommaPos;
			}
			else
			{
				iMnemonicEnd = iBrakPos;
			}
			upperMnemonic = upperMessage.Substring(0, iMnemonicEnd);

			if (iBrakPos >= 0)
			{
				isArray = true;
				var parsedMessage = upperMessage.Substring(iBrakPos + 1);
				var indexTerminator = parsedMessage.IndexOf(']');
				// ushort.TryParse rejects an index that does not fit in 16 bits.
				if(!ushort.TryParse(parsedMessage.Substring(0, indexTerminator), out arrayIndex))
					throw new CanMessageHandler_Exception(INDEX_INVALID);
			}
			if (iEqualPos >= 0)
			{
				isAssignment = true;
				iEqualPos++;
				// The value runs from after the separator up to but not including '\r', and it
				// must fit an int.
				if(!int.TryParse(upperMessage.Substring(iEqualPos, iEndPos - iEqualPos), out assignmentValue))
					throw new CanMessageHandler_Exception(ASSIGNED_VALUE_INVALID);
			}
			else if (iCommaPos >= 0)
			{
				isAssignment = true;
				iCommaPos++;
				if(!int.TryParse(upperMessage.Substring(iCommaPos, iEndPos - iCommaPos), out assignmentValue))
					throw new CanMessageHandler_Exception(ASSIGNED_VALUE_INVALID);
			}
		}

		/// <summary>
		/// The output is 2 bytes for the command code, plus 2 for an index, plus 4 for a value, so
		/// msgLen is 2, 4, 6 or 8 within the 8-byte buffer.
		/// </summary>
		private void BuildCanMessage(byte axisCode, int canCode, ushort arrayIndex, int assignmentValue, bool isArray, bool isAssignment, out byte[] bytes, out int msgLen)
		{
			bytes = new byte[8];
			const ushort MASK_LOWBYTE = 0x00ff;
			const ushort MASK_HIGHBYTE = 0xff00;
			const int MASK_THIRD_BYTE = 0x00ff0000;
			const int MASK_FOURTH_BYTE = unchecked((int)0xff000000);


			var data = axisCode;
			// BuildCCC packs the CAN code in bits 0-9, the axis from bit 10 and the index from bit
			// 16. Example: CAN code 5, axis B, index 2 gives 5 + (1<<10) + (2<<16) = 0x00020405.
			var ccc = CommCommons.BuildCCC(data, canCode, isArray ? (ushort?)arrayIndex : null);

			msgLen = 2;
			var bytePtr = (byte)(ccc & MASK_LOWBYTE);
			var msbPtr = (byte)((ccc & MASK_HIGHBYTE) >> 8);
			// On a little-endian host the high byte goes first: 0x00020405 gives bytes 0x04, 0x05,
			// and with an index 0x00, 0x02.
			bytes[0] = BitConverter.IsLittleEndian ? msbPtr : bytePtr;
			bytes[1] = BitConverter.IsLittleEndian ? bytePtr : msbPtr;

			if (isArray)
			{
				var nextByte = (byte)((ccc & MASK_THIRD_BYTE) >> 2 * 8);
				var last = (byte)((ccc & MASK_FOURTH_BYTE) >> 3 * 8);
				bytes[2] = BitConverter.IsLittleEndian ? last : nextByte;
				bytes[3] = BitConverter.IsLittleEndian ? nextByte : last;
				msgLen = 4;
			}

			if (isAssignment)
			{
				// On a little-endian host, value 5 becomes 00 00 00 05 after the reversal and is
				// copied in right after the code or index bytes.
				var assignmentInBytes = BitConverter.GetBytes(assignmentValue);
				{
					if (BitConverter.IsLittleEndian) //turns value to big endian 
						Array.Reverse(assignmentInBytes);
				}

				Array.Copy(assignmentInBytes, 0, bytes, msgLen, assignmentInBytes.Length);
				msgLen += assignmentInBytes.Length;
			}
		}
	}
}
