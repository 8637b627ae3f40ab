/*
 * Turns command text made of an axis letter, a mnemonic, an optional [index] and an optional
 * =value into a TokenResult, and turns that into CAN bytes. ParseInternal splits the text and
 * looks the mnemonic up in a ControllerMessagesContainer. It then checks the index and, when
 * asked, the assigned value against the message's type and limits. BuildMessage and BuildMessageUU
 * call Parse and then BuildCanBytes, which writes the code header and the value into a byte array;
 * BuildMessageUU also adds user units and channel checks. ResolveMnemonic uses the same parser but
 * skips all assignment checks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Services.UserUnits;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Holds result of parsing the CAN (index related) data
    /// </summary>
    internal readonly struct TokenResult
    {
        internal byte AxisCode { get; }
        internal MessageData MsgData { get; }
        /// <summary>
        /// Null when the message has no index.
        /// </summary>
        internal ushort? ArrayIndex { get; }
        /// <summary>
        /// The parser sets at most one of AssVal32 and AssVal64: the 32-bit one for int and float
        /// messages, the 64-bit one for long and double; both stay null when there is no
        /// assignment.
        /// </summary>
        internal int? AssVal32 { get; }
        internal long? AssVal64 { get; }
        internal CanParseError Error { get; }
        internal bool IsError { get { return Error != CanParseError.None; } }
        /// <summary>
        /// Combined code for axis, CAN code and index, built by CommCommons.BuildCCC; it is zero
        /// for an error result, whose MsgData is default.
        /// </summary>
        internal int CCC { get { return IsError ? default : 
            CommCommons.BuildCCC(AxisCode, MsgData.CANCode, ArrayIndex); } }

        internal TokenResult(CanParseError error) {
            Error = error;
            AxisCode = default;
            MsgData = default;
            ArrayIndex = default;
            AssVal32 = default;
            AssVal64 = default;
        }

        internal TokenResult(byte axisCode, MessageData msgData, ushort? arrayIndex, int? assVal32, long? assVal64) {
            Error = CanParseError.None;
            AxisCode = axisCode;
            MsgData = msgData;
            ArrayIndex = arrayIndex;
            AssVal32 = assVal32;
            AssVal64 = assVal64;
        }
    }
    
    
    /// <summary>
    /// Holds result of building CAN message
    /// </summary>
    internal readonly struct CanMessageResult
    {
        /// <summary>
        /// Bytes can be longer than Length, because the array is sized for a full message while
        /// Length counts only the bytes written; Bytes is null for an error result.
        /// </summary>
        internal byte[] Bytes { get; }
        internal int Length { get; }
        internal CanParseError Error { get; }
        internal bool IsError { get { return Error != CanParseError.None; } }

        internal CanMessageResult(CanParseError error) {
            Error = error;
            Bytes = default;
            Length = default;
        }

        internal CanMessageResult(byte[] bytes, int length) {
            Error = CanParseError.None;
            Bytes = bytes;
            Length = length;
        }
    }
    
    /// <summary>
    /// Parses CAN messages to sequence of bytes (and other way around)
    /// </summary>
    internal static class CanMessageParser
    {
        #region [Consts]

        /// <summary>
        /// Byte-array sizes used by BuildCanBytes: 8 holds a 4-byte header and a 4-byte value, and
        /// 12 holds a 4-byte header and an 8-byte value.
        /// </summary>
        private const byte CAN_32_MESSAGE_LENGTH = 8;   // 16-bit CCC + 32-bit data
        private const byte CAN_64_MESSAGE_LENGTH = 12;  // 16-bit CCC + 64-bit data
        
        #endregion
        

        /// <summary>
        /// Parses mnemonic part of the input CAN message
        /// </summary>
        internal static TokenResult ResolveMnemonic(string message, int numOfAxes, ControllerMessagesContainer dataContainer,
                                                    bool allowZeroIndex) {
            // Passes no api and turns assignment checks off, so any =value text is split off but
            // neither checked nor stored, and user units never apply.
            return ParseInternal(message, null, numOfAxes, dataContainer, allowZeroIndex, false);
        }

        internal static TokenResult Parse(string message, CommAPI api, int numOfAxes, ControllerMessagesContainer dataContainer,
                                          bool allowZeroIndex)
        {
            // With a null api the value is still validated, but user-unit scaling is skipped.
            return ParseInternal(message, api, numOfAxes, dataContainer, allowZeroIndex, true);
        }

        /// <summary>
        /// Parses message text as CAN command
        /// </summary>
        /// <param name="message"></param>
        /// <param name="api"></param>
        /// <param name="numOfAxes"></param>
        /// <param name="dataContainer"></param>
        /// <param name="allowZeroIndex"></param>
        /// <param name="validateAssignment">Set 'false' when parsing non-assignment condition - e.g. "EXIT = 1"</param>
        /// <returns></returns>
        private static TokenResult ParseInternal(string message, CommAPI api, int numOfAxes, ControllerMessagesContainer dataContainer,
                                                 bool allowZeroIndex, bool validateAssignment)
        {
            int? assVal32 = null;
            long? assVal64 = null; 
            
            if (string.IsNullOrEmpty(message)) {
                return new TokenResult(CanParseError.MessageIsEmpty);
            }
            
            // To uppercase and remove whitespaces
            message = message.Replace(" ", "").ToUpper();

            if (message.Length < 2) {
                return new TokenResult(CanParseError.MessageTooShort);
            }

            if (message.Length > 1024) { // Check CAN message against max. allowed Sim command limit i.e. ~1000 bytes
                return new TokenResult(CanParseError.MessageTooLong);
            }
            
            // Default number of axes
            if (numOfAxes <= 0) {
                numOfAxes = 12;
            }
            char axisChar = message[0];
            byte axisCode = AACommAxisHelper.ToAxisIdx(axisChar);
            
            // Check if first character represents valid axis
            if (axisCode < 0 || (axisCode >= numOfAxes && axisChar != 'P')) {
                return new TokenResult(CanParseError.WrongAxisCode);
            }

            StringBuilder msgSb = new StringBuilder();
            StringBuilder idxSb = null;
            StringBuilder valSb = null;

            bool closeBracket = false;
            // Single pass from the second character. '[' and ']' open and close the index, and '='
            // or ',' starts the value. Any other character goes to the index while it is open,
            // else to the value once started, else to the mnemonic. For "APX[3]=5" this gives
            // mnemonic PX, index 3 and value 5. A second '[', a stray ']' or a second '=' or ','
            // is an error.
            for (int i = 1; i < message.Length; i++) {
                char ch = message[i];
                if (ch == '[') {
                    if (idxSb != null || closeBracket) {
                        return new TokenResult(CanParseError.IndexParseError);
                    }
                    idxSb = new StringBuilder();
                }
                else if (ch == ']') {
                    if (idxSb == null || closeBracket) {
                        return new TokenResult(CanParseError.IndexParseError);
                    }
                    closeBracket = true;
                }
                else if (ch == '=' || ch == ',') {
                    // Because ',' also starts the value, "AX=1,000" fails here and never reaches
                    // the number parse.
                    if (valSb != null) {
                        return new TokenResult(CanParseError.AssignmentParseError);
                    }
                    valSb = new StringBuilder();
                }
                else {
                    if (idxSb != null && !closeBracket) {
                        idxSb.Append(ch);   // Array index
                        continue;
                    }
                    if (valSb != null) {
                        valSb.Append(ch);   // Value to assign
                        continue;
                    }
                    msgSb.Append(ch);       // Rest is mnemonic
                }
            }

            // An index opened with '[' but never closed is rejected before the mnemonic lookup.
            if (idxSb != null && !closeBracket) {
                return new TokenResult(CanParseError.IndexMissingCloseBracket);
            }

            // The mnemonic excludes the axis letter and any index or value text.
            var data = dataContainer.GetDataFromMnemonic(msgSb.ToString());
            if (data == null) {
                return new TokenResult(CanParseError.UnresolvedMnemonic);
            }

            ushort? arrayIndex = null;
            if (idxSb != null) {
                if (!data.IsArray) {
                    return new TokenResult(CanParseError.MessageIsNotArray);
                }
                // Parse index
                if (!int.TryParse(idxSb.ToString(), out int iTmp)) {
                    return new TokenResult(CanParseError.IndexParseError);
                }
                // Check index < 0 || (index == 0 && 0 is not allowed index) || index > max. allowed index
                if (iTmp < 0 || (iTmp == 0 && !allowZeroIndex) || iTmp > data.MaxArrayIndex) {
                    return new TokenResult(CanParseError.IndexOutOfRange);
                }
                arrayIndex = (ushort)iTmp;
            }
            else if (data.IsArray) {
                return new TokenResult(CanParseError.MessageIsWithIndex);
            }

            // Verification for assignment flow
            if (validateAssignment) {
                // Assignment attempt
                if (valSb != null) {
                    // Rejection order: read-only messages first, then commands that take no
                    // parameter, then values that are not numbers.
                    if (data.ReadOnly) {
                        return new TokenResult(CanParseError.MessageIsReadOnly);
                    }
                    if (data.IsCommand && !data.ParamWithFunc) {
                        return new TokenResult(CanParseError.MessageIsNotParameter);
                    }
                    // Invariant culture, so the decimal point is '.' whatever the host locale is.
                    if (!double.TryParse(valSb.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double cVal)) {
                        return new TokenResult(CanParseError.AssignmentParseError);
                    }
                    
                    // User defined units (use normalized value)
                    if (api?.ApplyUserUnits == true) {
                        UserUnitAxis userAxis = api.MessagesContainer.TryGetUserUnitAxis(axisChar, data.CANCode);
                        if (userAxis != null) {
                            cVal *= userAxis.Factor;
                        }
                    }

                    // Floating point parameter should be converted to binary (32-bit int)
                    if (data.IsFloat) {
                        // Value out of range check as C# "lets you" assign any double value to float field?!? (it won't fit...)
                        if (double.IsNaN(cVal) || cVal < float.MinValue || cVal > float.MaxValue) {
                            return new TokenResult(CanParseError.AssignedValueOutOfRange);
                        }

                        CanParseError valMinMaxErr = ValidateMinMax(data, cVal);
                        if (valMinMaxErr != CanParseError.None) {
                            return new TokenResult(valMinMaxErr);
                        }
                        assVal32 = ((float)cVal).FloatToInt();
                    }
                    else if (data.IsDouble) {
                        // Double messages only need a finite number; their 64-bit value comes from
                        // DoubleToLong.
                        if (double.IsInfinity(cVal) || double.IsNaN(cVal)) {
                            return new TokenResult(CanParseError.AssignedValueOutOfI64Range);
                        }
                        CanParseError valMinMaxErr = ValidateMinMax(data, cVal);
                        if (valMinMaxErr != CanParseError.None) {
                            return new TokenResult(valMinMaxErr);
                        }
                        assVal64 = cVal.DoubleToLong();
                    }
                    else {
                        // A message that is none of float, double, long or int passes without
                        // storing any value, so the token carries no assignment.
                        if (data.IsLong) {
                            if (cVal < long.MinValue || cVal > long.MaxValue) {
                                return new TokenResult(CanParseError.AssignedValueOutOfI64Range);
                            }
                            // The round-trip comparison rejects fractions: 2.5 casts to 2, differs
                            // from 2.5 and fails as a parse error, while 3.0 passes.
                            assVal64 = (long)cVal;
                            if (assVal64 != cVal) {
                                return new TokenResult(CanParseError.AssignmentParseError);
                            }
                            CanParseError valMinMaxErr = ValidateMinMax(data, cVal);
                            if (valMinMaxErr != CanParseError.None) {
                                return new TokenResult(valMinMaxErr);
                            }
                        }
                        else if (data.IsInt) {
                            // Same range and whole-number tests as the long case, but within int
                            // bounds, with the result stored in AssVal32.
                            if (cVal < int.MinValue || cVal > int.MaxValue) {
                                return new TokenResult(CanParseError.AssignedValueOutOfRange);
                            }
                            // Only INT (32-bit) and above are allowed for AAComm assignment scenario
                            assVal32 = (int)cVal;
                            if (assVal32 != cVal) {
                                return new TokenResult(CanParseError.AssignmentParseError);
                            }
                            CanParseError valMinMaxErr = ValidateMinMax(data, cVal);
                            if (valMinMaxErr != CanParseError.None) {
                                return new TokenResult(valMinMaxErr);
                            }
                        }
                    }
                }
                else if (data.IsCommand && data.ParamWithFunc) {
                    return new TokenResult(CanParseError.MessageIsCommand);
                }
            }
            return new TokenResult(axisCode, data, arrayIndex, assVal32, assVal64);
        }
        
        /// <summary>
        /// Transforms mnemonic message (string) to bytes representing CAN message
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        internal static CanMessageResult BuildMessage(string message, int numOfAxes, ControllerMessagesContainer dataContainer, bool allowZeroIndex) {
            // Parses without an api, so values are validated but never scaled by user units.
            TokenResult tokenRes = Parse(message, null, numOfAxes, dataContainer, allowZeroIndex);
            if (tokenRes.IsError) {
                return new CanMessageResult(tokenRes.Error);
            }
            return BuildCanBytes(tokenRes.AxisCode, tokenRes.MsgData.CANCode, tokenRes.ArrayIndex, tokenRes.AssVal32, tokenRes.AssVal64);
        }
        
        /// <summary>
        /// Transforms mnemonic message (AAComm string) to bytes representing CAN message
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        internal static CanMessageResult BuildMessageUU(string message, CommAPI api, bool verifyBulk, bool allowZeroIndex) {
            // The axis count and message table come from the api, and user units apply when the
            // api turns them on.
            TokenResult tokenRes = Parse(message, api, api.IdentityContainer.NumberOfAxes, api.MessagesContainer, allowZeroIndex);
            if (tokenRes.IsError) {
                return new CanMessageResult(tokenRes.Error);
            }
            // The bulk check runs after parsing, so parse errors take precedence.
            if (verifyBulk && tokenRes.MsgData.NotAllowedInBulk) {
                return new CanMessageResult(CanParseError.BulkNotAllowed);
            }
            CanMessageResult res = BuildCanBytes(tokenRes.AxisCode, tokenRes.MsgData.CANCode, tokenRes.ArrayIndex, tokenRes.AssVal32, tokenRes.AssVal64);
            if (res.IsError) {
                return res;
            }
            // Only a 64-bit value makes Length exceed 8 (10 or 12 bytes), and such messages are
            // refused on a plain CAN channel.
            if (res.Length > CAN_32_MESSAGE_LENGTH && 
                api.CurrentConnectionData.CommChannelType == ChannelType.CAN) {
                return new CanMessageResult(CanParseError.OutboundCANv2OnlyMessage);
            }
            return res;
        }
        
        private static CanMessageResult BuildCanBytes(byte axisCode, int canCode, ushort? arrayIndex, int? assVal32, long? assVal64) {
            // The array is sized by value width alone; without a value or an index fewer bytes are
            // used, and Length reports how many.
            byte[] canBytes = new byte[(assVal64 != null) ? CAN_64_MESSAGE_LENGTH : CAN_32_MESSAGE_LENGTH];
            
            // Gather CAN code
            int messageHeader = CommCommons.BuildCCC(axisCode, canCode, arrayIndex);

            int currIdx = 2; // CAN code is always 2 bytes
            byte b1 = (byte)(messageHeader & 255);
            byte b2 = (byte)((messageHeader & 65280) >> 8);
            // On little-endian hosts the high byte of each 16-bit half goes first.
            canBytes[0] = (BitConverter.IsLittleEndian) ? b2 : b1;
            canBytes[1] = (BitConverter.IsLittleEndian) ? b1 : b2;

            if (arrayIndex != null) {
                byte b3 = (byte)((messageHeader & 16711680) >> 16);
                byte b4 = (byte)((messageHeader & 4278190080) >> 24);
                canBytes[2] = (BitConverter.IsLittleEndian) ? b4 : b3;
                canBytes[3] = (BitConverter.IsLittleEndian) ? b3 : b4;
                currIdx = 4;
            }

            // The 32-bit value wins if both are set, though the parser sets at most one.
            byte[] destLe = null;
            if (assVal32.HasValue) {
                destLe = BitConverter.GetBytes(assVal32.Value);
            }
            else if (assVal64.HasValue) {
                destLe = BitConverter.GetBytes(assVal64.Value);
            }
            if (destLe != null) {
                // On little-endian hosts the reversal writes the value most significant byte
                // first, e.g. 1 becomes 00 00 00 01.
                if (BitConverter.IsLittleEndian) {
                    Array.Reverse(destLe);
                }
                Array.Copy(destLe, 0, canBytes, currIdx, destLe.Length);
                currIdx += destLe.Length;
            }
            // Example: an indexed message with a 32-bit value fills all 8 bytes, while one with no
            // index and no value has Length 2.
            return new CanMessageResult(canBytes, currIdx);
        }


        private static CanParseError ValidateMinMax(MessageData d, double val)
        {
            // Do not validate against pointers
            if (!d.IsDynamicPtr) {
                if (val < d.MinValue || val > d.MaxValue) {
                    return CanParseError.AssignedValueOutOfRange;
                }
            }
            return CanParseError.None;
        }
    }
}
