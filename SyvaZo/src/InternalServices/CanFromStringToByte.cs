/*
 * Converts a PC suite text command into a CAN frame of up to 8 bytes, for example "BSP[2]=5",
 * which is axis letter, mnemonic, optional [index] and optional =value or ,value. BuildCAN_Message
 * is the entry point. It removes spaces and appends '\r', checks the syntax with
 * CheckMessageValidity, and splits the text into tokens with MessageToTokens. It then looks up the
 * mnemonic's CAN code in the supplied container and packs the frame with BuildCanMessage. Failures
 * are raised as exceptions whose text is "PC Suite: ERR n".
 */
using System;
using SyvaZo.Services;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// For parsing can messages form strings
    /// </summary>
    internal class CanFromStringToByte
    {
        /// <summary>
        /// These are the characters the syntax scanner reacts to. '\r' is the terminator that
        /// BuildCAN_Message always appends, so the scanning loops stop at it.
        /// </summary>
        private const char ASCII_EQUAL_SIGN = '=';
        private const char ASCII_COMMA_SIGN = ',';
        private const char ASCII_LEFT_SQ_PARENTH = '[';
        private const char ASCII_RIGHT_SQ_PARENTH = ']';
        private const char ASCII_END_OF_STR = '\r';

        /// <summary>
        /// The frame buffer is always this size; messageLength reports how many bytes of it are
        /// used.
        /// </summary>
        private const int CAN_MESSAGE_LENGTH = 8;

        /// <summary>
        /// Builds CAN message.
        /// </summary>
        /// <param name="message">Command-line message.</param>
        /// <param name="numberOfAxes">2,3 or total number of axes (12 if not specified).</param>
        /// <param name="dataContainer">Container of the known controller messages.</param>
        /// <param name="verifyBulk">Whether the message must be allowed in bulk.</param>
        /// <param name="canMessageBytes">Resulting message bytes.</param>
        /// <param name="messageLength">Number of bytes (2/6/8).</param>
        /// <exception cref="CanMessageHandler_InvalidMessage_Exception">In case of illegal message.</exception>
        /// <exception cref="CanMessageHandler_UnknownMnemonic_Exception">If mnemonic is unknown.</exception>
        /// <exception cref="CanMessageHandler_InvalidAssignmentValue_Exception">Value is not within range.</exception>
        /// <exception cref="CanMessageHandler_InvalidIndex_Exception">Invalid index.</exception>
        public void BuildCAN_Message(
            string message,
            int numberOfAxes,
            ControllerMessagesContainer dataContainer,
            bool verifyBulk,
            out byte[] canMessageBytes,
            out int messageLength)
        {
            // Rejected here before Replace is called, since Replace would fail on a null string.
            if (string.IsNullOrEmpty(message))
            {
                throw new CanMessageHandler_InvalidMessage_Exception("PC Suite: ERR 4000");
            }

            // A non-positive axis count falls back to 12, so axis letters 'A' to 'L' are accepted.
            if (numberOfAxes <= 0)
            {
                numberOfAxes = 12;
            }

            // Spaces are removed from anywhere in the text, so "B SP = 5" becomes "BSP=5\r". The
            // appended '\r' gives the scanners and MessageToTokens a guaranteed end marker.
            message = message.Replace(" ", "") + '\r';
            // Only a positive result is treated as failure, and its number goes into the exception
            // text.
            short rc = CheckMessageValidity((short)numberOfAxes, message);

            if (rc > 0)
            {
                throw new CanMessageHandler_InvalidMessage_Exception(string.Format("{0} {1}", "PC Suite: ERR", rc));
            }

            short arrayIndex = -1;
            int assignmentValue = -1;
            bool isArray = false;
            bool isAssignment = false;
            byte axisCode;
            string mnemonic;
            // Tokens come from the upper-cased text, so the mnemonic is looked up in upper case.
            MessageToTokens(message.ToUpper(), out axisCode, out mnemonic, ref arrayIndex, ref assignmentValue, ref isArray, ref isAssignment);

            // A null container is reported the same way as an unknown mnemonic, ERR 13.
            if (dataContainer == null || !dataContainer.MnemonicUpToData.ContainsKey(mnemonic))
            {
                throw new CanMessageHandler_UnknownMnemonic_Exception("PC Suite: ERR 13");
            }

            // The bulk restriction applies only to mnemonics listed in MsgTypeHelper.MsgToParams;
            // unlisted mnemonics pass.
            if (verifyBulk && MsgTypeHelper.MsgToParams.ContainsKey(mnemonic) && !MsgTypeHelper.MsgToParams[mnemonic].AllowInBulk)
            {
                throw new CanMessageHandler_InvalidMessage_Exception("PC Suite: ERR 184");
            }

            var msgData = dataContainer.MnemonicUpToData[mnemonic];
            // Only the CAN code from the container's entry is used to build the frame.
            BuildCanMessage(axisCode, msgData.CANCode, arrayIndex, assignmentValue, isArray, isAssignment, out canMessageBytes, out messageLength);
        

        }

        /// <summary>
        /// Checks validity of message.
        /// </summary>	
        /// <param name="numberOfAxes">Either 2,3 or total number of axes.</param> 
        /// <param name="csInputString">Input message.</param> 
        /// <returns> 
        /// -NO_ERR				       no errors. 
        /// -MESSAGE_TOO_LONG		   input message is too long. 
        /// -ILLEGAL_AXIS		       axis is outside legal range. 
        /// -MNEMONIC_TOO_LONG         mnemonic is too long. 
        /// -NON_LEGIT_CHAR            mnemonic contains illegal character. 
        /// -MNEMONIC_TOO_SHORT        input string does not contain mnemonic. 
        /// -CLOSING_BRACKET_EXPECTED  in case expression with "[" is illegal. 
        /// -INDEX_INVALID		       index cannot be converted to number. 
        /// -INDEX_VALUE_OUT_OF_RANGE  index is out of legal range. 
        /// -INVALID_CHARACTER_AFTER_CLOSING_BRACKET : after "]" can be either "\r", "=" or ",". 
        /// -ASSIGNED_VALUE_INVALID    assigned value incorrect. 
        /// -ASSIGNED_VALUE_OUT_OF_32BIT assigned value is out of 32 bit range. 
        /// </returns>	
        private short CheckMessageValidity(short numberOfAxes, string csInputString)
        {
            short t;
            short start;
            short commaIndex;
            // The length limit counts the appended '\r'. Exceeding it is only flagged in rc here
            // and returned once the error codes have been looked up.
            const int maxSizeMessage = 1024;
            const int OK = 0;
            const int notOK = 1;

            t = 0;
            start = 0;
            commaIndex = 0;
            int rc = OK;
            short axesNum;

            if (csInputString.Length > maxSizeMessage)
            {
                rc = notOK;
            }

            // Each error code is looked up by name from ControllerErrorInterpreter on every call.
            // The numeric values therefore come from that interpreter, not from this class.
            short NO_ERROR = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("NO_ERROR");
            short MESSAGE_TOO_LONG = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("MESSAGE_TOO_LONG");
            short ILLEGAL_AXIS = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("ILLEGAL_AXIS");
            short MNEMONIC_TOO_LONG = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("MNEMONIC_TOO_LONG");
            short NON_LEGIT_CHAR = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("NON_LEGIT_CHAR");
            short MNEMONIC_TOO_SHORT = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("MNEMONIC_TOO_SHORT");
            short CLOSING_BRACKET_EXPECTED = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("CLOSING_BRACKET_EXPECTED");
            short INDEX_INVALID = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("INDEX_INVALID");
            short INDEX_VALUE_OUT_OF_RANGE = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("INDEX_VALUE_OUT_OF_RANGE");
            short INVALID_CHARACTER_AFTER_CLOSING_BRACKET = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("INVALID_CHARACTER_AFTER_CLOSING_BRACKET");
            short ASSIGNED_VALUE_INVALID = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("ASSIGNED_VALUE_INVALID");
            short ASSIGNED_VALUE_OUT_OF_32BIT = (short)ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString("ASSIGNED_VALUE_OUT_OF_32BIT");

            axesNum = numberOfAxes;

            if (axesNum <= 0)
            {
                axesNum = 1;
            }

            const short maxLenMnemonic = 14;
            const short minLenMnemonic = 1;
            const byte ASCII_A = 65;
            const byte ASCII_Z = 90;
            const byte ascii_a = 97;
            const byte ascii_z = 122;
            if (rc == notOK)
            {
                return MESSAGE_TOO_LONG;
            }

            // The first character is the axis letter, and 'A' is axis 0.
            char axis = csInputString.ToUpper()[(int)t];

            if (axis < ASCII_A)
            {
                return ILLEGAL_AXIS;
            }

            // Letters below 'A' were rejected above, so this value is never negative. With 12
            // axes, 'A' to 'L' (0-11) pass, and 'P' passes whatever the axis count.
            char convAxis = Convert.ToChar(axis - ASCII_A);

            if (convAxis <= (char)(axesNum - 1) && convAxis >= (char)0 || axis == 'P')
            {
                // Moves t past each letter. t stops on the first character that is not a letter,
                // so t equals 1 plus the mnemonic length. The loop relies on the '\r' terminator
                // to stop.
                while (csInputString[(int)++t] >= ASCII_A
                      && csInputString[(int)t] <= ASCII_Z
                      || csInputString[(int)t] >= ascii_a
                      && csInputString[(int)t] <= ascii_z) { }

                // Because t includes the axis character, this allows mnemonics of at most 13
                // letters.
                if (t > maxLenMnemonic)
                {
                    return MNEMONIC_TOO_LONG;
                }

                bool fCondArray = false;
                bool fCondAssignment = false;

                // The character after the mnemonic selects the form: '=' or ',' is an assignment,
                // '[' is an index, and '\r' is a plain read. Any other character, such as a digit,
                // gives NON_LEGIT_CHAR.
                switch (csInputString[(int)t])
                {
                    case ASCII_EQUAL_SIGN:
                    case ASCII_COMMA_SIGN:
                        {
                            fCondAssignment = true;
                            commaIndex = t;
                            // Jumps into the shared checks below with the assignment flag set.
                            goto case ASCII_END_OF_STR;
                        }
                    case ASCII_LEFT_SQ_PARENTH:
                        {
                            fCondArray = true;
                            start = (short)(t + 1);
                            goto case ASCII_END_OF_STR;
                        }
                    case ASCII_END_OF_STR:
                        {
                            // t - 1 is the mnemonic length, so a message with no letters, such as
                            // "A=5", fails here.
                            if ((short)(t - 1) < minLenMnemonic)
                            {
                                return MNEMONIC_TOO_SHORT;
                            }

                            if (fCondArray)
                            {
                                // Scans from '[' to the closing ']' or to the terminator.
                                while (csInputString[(int)t] != ASCII_RIGHT_SQ_PARENTH
                                    && csInputString[(int)t] != ASCII_END_OF_STR)
                                {
                                    t++;
                                }

                                if (csInputString[(int)t] == ASCII_END_OF_STR)
                                {
                                    return CLOSING_BRACKET_EXPECTED;
                                }

                                int index;
                                // For "BSP[12]\r", start is 4 and t stops at 6, so the text parsed
                                // is "12".
                                if (!int.TryParse(csInputString.Substring(start, t - start), out index))
                                {
                                    return INDEX_INVALID;
                                }

                                // The range 1 to 32767 keeps the index within a short, which
                                // MessageToTokens parses it into.
                                if (index > 32767 || index <= 0)
                                {
                                    return INDEX_VALUE_OUT_OF_RANGE;
                                }

                                // Steps past ']' to check what follows the index.
                                t++;

                                if (csInputString[(int)t] == ASCII_EQUAL_SIGN || csInputString[(int)t] == ASCII_COMMA_SIGN)
                                {
                                    fCondAssignment = true;
                                    commaIndex = t;
                                }
                                else if (csInputString[(int)t] != ASCII_END_OF_STR)
                                {
                                    return INVALID_CHARACTER_AFTER_CLOSING_BRACKET;
                                }
                            }

                            if (fCondAssignment)
                            {
                                long assignedValue;
                                // The value text runs to the end of the string and includes the
                                // trailing '\r'. long.TryParse accepts that '\r' as trailing white
                                // space.
                                if (!long.TryParse(csInputString.Substring(commaIndex + 1, csInputString.Length - (commaIndex + 1)), out assignedValue))
                                {
                                    return ASSIGNED_VALUE_INVALID;
                                }

                                // Only the upper bound is checked here. Values between
                                // Int32.MaxValue + 1 and UInt32.MaxValue pass, but are later
                                // rejected by int.TryParse in MessageToTokens with ERR 8.
                                if (assignedValue > UInt32.MaxValue)
                                {
                                    return ASSIGNED_VALUE_OUT_OF_32BIT;
                                }
                            }
                            return NO_ERROR;
                        }
                    default:
                        {
                            return NON_LEGIT_CHAR;
                        }
                }
            }

            // The axis letter is beyond the axis count and is not 'P'.
            return ILLEGAL_AXIS;
        }

        /// <summary>
        /// Splits input message to tokens.
        /// </summary>
        /// <param name="upperMessage">Input message in upper case.</param>
        /// <param name="axisCode">[0-11] or [X,Y,Z,U] for P command.</param>
        /// <param name="upperMnemonic">Mnemonic in upper case.</param>
        /// <param name="arrayIndex">Type size_t. Index of mnemonic.</param>
        /// <param name="assignmentValue">Assignment value.</param>
        /// <param name="isArray">Whether mnemonic is a variable.</param>
        /// <param name="isAssignment">Whether message contains an assignment.</param>
        private void MessageToTokens(
            string upperMessage,
            out byte axisCode,
            out string upperMnemonic,
            ref short arrayIndex,
            ref int assignmentValue,
            ref bool isArray,
            ref bool isAssignment)
        {
            // The axis code is the letter minus 'A', so 'P' gives 15.
            axisCode = (byte)(upperMessage[0] - 65);
            // The rest of the text starts with the mnemonic.
            upperMessage = upperMessage.Substring(1);
            int indexOfLeftSquareParenth = upperMessage.IndexOf('[');
            int indexOfAssignment = upperMessage.IndexOf('=');
            int indexOfComma = upperMessage.IndexOf(',');
            int indexOfCR = upperMessage.IndexOf('\r');
            int indexOfEndOfToken = 0;

            // Determining end of mnemonic:
            if (indexOfLeftSquareParenth < 0)
            {
                // The mnemonic ends at '[' if present, otherwise at '=', then at ',', and finally
                // at '\r'.
                if (indexOfAssignment < 0 && indexOfComma < 0)
                {
                    indexOfEndOfToken = indexOfCR;
                }
                else if (indexOfAssignment >= 0)
                {
                    indexOfEndOfToken = indexOfAssignment;
                }
                else if (indexOfComma >= 0)
                {
                    indexOfEndOfToken = indexOfComma;
                }
            }
            else
            {
                indexOfEndOfToken = indexOfLeftSquareParenth;
            }

            // For "BSP[2]=5\r", the remaining text is "SP[2]=5\r" and the mnemonic is "SP".
            upperMnemonic = upperMessage.Substring(0, indexOfEndOfToken);

            // Extracting array index
            if (indexOfLeftSquareParenth >= 0)
            {
                isArray = true;
                string indexExpression = upperMessage.Substring(indexOfLeftSquareParenth + 1);
                int indexOfRightSquareParenth = indexExpression.IndexOf(']');
                // The text between '[' and ']' was already checked by CheckMessageValidity to be 1
                // to 32767.
                if (!short.TryParse(indexExpression.Substring(0, indexOfRightSquareParenth), out arrayIndex))
                {
                    throw new CanMessageHandler_InvalidIndex_Exception("PC Suite: ERR 6");
                }
            }

            // Extracting assignment value
            if (indexOfAssignment >= 0)
            {
                isAssignment = true;
                indexOfAssignment++;
                // The value is the text after '=' up to the '\r', not including it, so "5" in the
                // example.
                if (!int.TryParse(upperMessage.Substring(indexOfAssignment, indexOfCR - indexOfAssignment), out assignmentValue))
                {
                    throw new CanMessageHandler_InvalidAssignmentValue_Exception("PC Suite: ERR 8");
                }
            }
            else if (indexOfComma >= 0)
            {
                isAssignment = true;
                indexOfComma++;
                // A comma is handled exactly like '=' as an assignment separator.
                if (!int.TryParse(upperMessage.Substring(indexOfComma, indexOfCR - indexOfComma), out assignmentValue))
                {
                    throw new CanMessageHandler_InvalidAssignmentValue_Exception("PC Suite: ERR 8");
                }
            }
        }

        /// <summary>
        /// Builds 8 byte CAN message.
        /// </summary>
        /// <param name="axisCode">[0-11] or [X,Y,Z,U] for P command.</param>
        /// <param name="canCode">10-bit. CAN code of the mnemonic.</param>
        /// <param name="arrayIndex">Part of the message. Type size_t. Index in a case of an array.</param>
        /// <param name="assignmentValue">Value of assignment.</param>
        /// <param name="isArray">Whether mnemonic is a variable.</param>
        /// <param name="isAssignment">Whether message contains an assignment.</param>
        /// <param name="byteMessage">Resulting CAN message.</param>
        /// <param name="messageLength">Number of bytes (2/6/8).</param>
        private void BuildCanMessage(
            byte axisCode,
            int canCode,
            short arrayIndex,
            int assignmentValue,
            bool isArray,
            bool isAssignment,
            out byte[] byteMessage,
            out int messageLength)
        {
            // Bytes that are not filled stay zero.
            byteMessage = new byte[CAN_MESSAGE_LENGTH];
            // b1-5 of the byte message 
            messageLength = 2;
            // Byte 0 holds the axis code in bits 2-7 and bits 8-9 of the 10-bit CAN code in bits
            // 0-1. Byte 1 holds the low 8 bits. For example, axis 1 and code 0x1A5 give byte 0 = 4
            // + 1 = 5 and byte 1 = 0xA5.
            axisCode <<= 2;
            byteMessage[0] += (byte)(255 & axisCode);

            // first command byte
            short temp;
            temp = (short)(canCode & 0x300);
            byteMessage[0] += (byte)(temp >> 8);

            // second command byte
            temp = (byte)(canCode & 255);
            byteMessage[1] = (byte)temp;
            // Optional fields follow in a fixed order: 2 index bytes, then 4 value bytes. This
            // gives lengths 2, 4, 6 or 8.
            int messageIndex = 2;

            // in case if mnemonic is an array
            if (isArray)
            {
                messageLength += 2;

                // The index bytes are reversed before copying, so on a little-endian host index 3
                // is written as 00 03.
                byte[] byteIndex = BitConverter.GetBytes( ReverseBytesInt16 (arrayIndex));
                byteMessage[messageIndex++] = byteIndex[0];
                byteMessage[messageIndex++] = byteIndex[1];
            }

            // in case if message contains assignment
            if (isAssignment)
            {
                messageLength += 4;
                // The value bytes are reversed the same way. With no index, the value fills bytes
                // 2-5 and messageLength is 6.
                byte[] byteAssignmentValue = BitConverter.GetBytes(ReverseBytesInt32(assignmentValue));
                byteMessage[messageIndex++] = byteAssignmentValue[0];
                byteMessage[messageIndex++] = byteAssignmentValue[1];
                byteMessage[messageIndex++] = byteAssignmentValue[2];
                byteMessage[messageIndex] = byteAssignmentValue[3];
            }
        }

        #region Reverse bytes methods
        /// <summary>
        /// Reverses the byte order of a value: GetBytes, then copy the bytes backwards, then
        /// convert back. It does the same job as the ReverseBytes extension methods.
        /// </summary>
        private Int32 ReverseBytesInt32(Int32 value)
        {
            Byte[] intBytes = BitConverter.GetBytes(value);
            Byte[] reversedBytes = new Byte[intBytes.Length];
            for (Int32 i = 0; i < intBytes.Length; i++)
            {
                reversedBytes[i] = intBytes[intBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt32(reversedBytes, 0);
        }
        private Int16 ReverseBytesInt16(Int16 value)
        {
            Byte[] intBytes = BitConverter.GetBytes(value);
            Byte[] reversedBytes = new Byte[intBytes.Length];
            for (Int16 i = 0; i < intBytes.Length; i++)
            {
                reversedBytes[i] = intBytes[intBytes.Length - (i + 1)];
            }
            return BitConverter.ToInt16(reversedBytes, 0);
        }
        #endregion


    }

}
