/*
 * Parses a text command (axis character, mnemonic, optional [index], optional =value) into a
 * binary frame. MsgToTokens removes spaces, upper-cases the text and splits it into mnemonic,
 * index and value in one pass. It then looks the mnemonic up in the messages container and checks
 * the index and value against that entry's type flags and limits. BuildCanMessage packs the code
 * word from CommCommons.BuildCCC and the value bytes into an 8- or 12-byte buffer. The two entry
 * points differ in where the axis count and container come from. The UU variant also applies
 * user-unit scaling, the bulk check and a length limit for CAN channels.
 */
using System;
using System.Linq;
using System.Text;
using static SyvaZo.Services.AACommAxisHelper;

namespace SyvaZo.InternalServices
{
    internal class CAN_StringToByte
    {
        /// <summary>
        /// Buffer sizes: 8 bytes hold a 4-byte header plus a 32-bit value, and 12 bytes hold it
        /// plus a 64-bit value.
        /// </summary>
        private const byte CAN_32_MESSAGE_LENGTH = 8;
        private const byte CAN_64_MESSAGE_LENGTH = 12;

        /// <summary>
        /// Parser error codes are raised through CanMessageHandler_Exception; the codes from 4000
        /// upward come from CommCommons.
        /// </summary>
        private const short MESSAGE_TOO_LONG = 1;
        private const short ILLEGAL_AXIS = 2;
        private const short MNEMONIC_TOO_SHORT = 4;
        private const short CLOSING_BRACKET_EXPECTED = 5;
        private const short INDEX_INVALID = 6;
        private const short ASSIGNED_VALUE_INVALID = 8;
        private const short ASSIGNED_VALUE_OUT_OF_32BIT = 9;
        private const short MNEMONIC_NOT_FOUND = 13;
        private const short ASSIGNED_VALUE_OUT_OF_RANGE = 14;
        internal const short INDEX_VALUE_OUT_OF_RANGE = 20;
        private const short MNEMONIC_IS_READONLY = 23;
        private const short MNEMONIC_IS_ARRAY = 24;
        private const short MNEMONIC_NOT_ARRAY = 25;
        private const short MNEMONIC_REQUIRES_PARAMETER = 50;
        private const short MNEMONIC_NOT_REQUIRE_PARAMETER = 51;
        private const short NOT_SUPPORTED_IN_BULK = 184;

        /// <summary>
        /// Takes the axis count and container directly and passes no CommAPI, so user-unit scaling
        /// never applies on this path.
        /// </summary>
        internal void BuildCAN_Message(string message, int numberOfAxes, Services.ControllerMessagesContainer dataContainer,
                                       bool allowZeroIndex, out byte[] canMessageBytes, out int messageLength)
        {
            var msgData = MsgToTokens(message, null, numberOfAxes, dataContainer, allowZeroIndex, out byte axisIdx, out ushort? arrayIndex, out int? assVal32, out long? assVal64);
            BuildCanMessage(axisIdx, msgData.CANCode, arrayIndex, assVal32, assVal64, out canMessageBytes, out messageLength);
        }

        /// <summary>
        /// Takes the axis count and container from api, so the active connection's identity and
        /// messages drive validation.
        /// </summary>
        internal void BuildCAN_MessageUU(string message, CommAPI api, bool verifyBulk, bool allowZeroIndex,
                                          out byte[] canMessageBytes, out int messageLength)
        {
            var msgData = MsgToTokens(message, api, api.IdentityContainer.NumberOfAxes, api.MessagesContainer, allowZeroIndex,
                                      out byte axisIdx, out ushort? arrayIndex, out int? assVal32, out long? assVal64);

            // Only strict bulk packets set verifyBulk; mnemonics flagged NotAllowedInBulk are then
            // refused before any bytes are built.
            if (verifyBulk && msgData.NotAllowedInBulk)
                throw new CanMessageHandler_Exception(NOT_SUPPORTED_IN_BULK);

            BuildCanMessage(axisIdx, msgData.CANCode, arrayIndex, assVal32, assVal64, out canMessageBytes, out messageLength);

            // Frames over 8 bytes, which means any frame with a 64-bit value (10 or 12 bytes), are
            // refused when the channel is CAN.
            if (messageLength > 8 && api.CurrentConnectionData.CommChannelType == Shared.ChannelType.CAN)
                throw new Exception($"PC Suite: ERR 304");
        }

        /// <summary>
        /// Validates the command and returns the container entry for its mnemonic, with the axis,
        /// index and the value in bit form through out parameters; at most one of assVal32 and
        /// assVal64 is set.
        /// </summary>
        private Services.MessageData MsgToTokens(string message, CommAPI api, int numOfAxes, Services.ControllerMessagesContainer dataContainer,
                                                 bool allowZeroIndex, out byte axisIdx, out ushort? arrayIndex,
                                                 out int? assVal32, out long? assVal64)
        {
            assVal32 = null;
            assVal64 = null;

            // This check runs before spaces are removed, so an all-space message gets past it and
            // then fails below as too short.
            if (string.IsNullOrEmpty(message))
                throw new CanMessageHandler_Exception(CommCommons.EMPTY_MESSAGE);

            // After this step "x sp = 100" and "XSP=100" parse the same way.
            message = message.Replace(" ", "").ToUpper();

            // The command needs at least an axis character and one more character.
            if (message.Length < 2)
                throw new CanMessageHandler_Exception(MNEMONIC_TOO_SHORT);

            if (message.Length > 1024)
                throw new CanMessageHandler_Exception(MESSAGE_TOO_LONG);

            // A non-positive axis count falls back to 12.
            if (numOfAxes <= 0)
                numOfAxes = 12;

            // The first character is always the axis and never becomes part of the mnemonic.
            char axisChar = message[0];
            axisIdx = axisChar.ToAxisIdx();

            // Axis character 'P' is exempt from the axis-count limit.
            if (axisIdx < 0 || (axisIdx >= numOfAxes && axisChar != 'P'))
                throw new CanMessageHandler_Exception(ILLEGAL_AXIS);

            StringBuilder sbMnemonic = new StringBuilder();
            StringBuilder sbIndex = null;
            StringBuilder sbValue = null;

            // Becomes true at ']' and stays true, so no further '[' or ']' is accepted afterwards.
            bool closingFound = false;

            // Routes each character: '[' opens the index, ']' closes it, '=' or ',' opens the
            // value, and anything else goes to the open part or else to the mnemonic. For example,
            // "XPA[2]=5" gives mnemonic "PA", index "2" and value "5".
            for (int i = 1; i < message.Length; i++)
            {
                char newChar = message[i];

                if (newChar == '[')
                {
                    if ((sbIndex != null) | closingFound)
                        throw new CanMessageHandler_Exception(INDEX_INVALID);

                    sbIndex = new StringBuilder();
                }

                else if (newChar == ']')
                {
                    if ((sbIndex == null) | closingFound)
                        throw new CanMessageHandler_Exception(INDEX_INVALID);

                    closingFound = true;
                }

                else if (newChar == '=' || newChar == ',')
                {
                    // Only one separator is allowed, so "XSP=1=2" or a comma inside the value is
                    // refused.
                    if (sbValue != null)
                        throw new CanMessageHandler_Exception(ASSIGNED_VALUE_INVALID);

                    sbValue = new StringBuilder();
                }

                else if (sbIndex != null && !closingFound)
                {
                    sbIndex.Append(newChar);
                }

                else if (sbValue != null)
                {
                    sbValue.Append(newChar);
                }

                else
                {
                    // Characters after ']' but before '=' also join the mnemonic, so "XAB[2]C"
                    // looks up "ABC".
                    sbMnemonic.Append(newChar);
                }
            }

            if (sbIndex != null && !closingFound)
                throw new CanMessageHandler_Exception(CLOSING_BRACKET_EXPECTED);

            // The lookup happens only after the whole string is scanned, so the checks below can
            // use the entry's flags.
            var msgData = dataContainer.GetDataFromMnemonic(sbMnemonic.ToString());
            if (msgData == null)
                throw new CanMessageHandler_Exception(MNEMONIC_NOT_FOUND);

            arrayIndex = null;

            if (sbIndex != null)
            {
                if (!msgData.IsArray)
                    throw new CanMessageHandler_Exception(MNEMONIC_NOT_ARRAY);

                if (!int.TryParse(sbIndex.ToString(), out int cIdx))
                    throw new CanMessageHandler_Exception(INDEX_INVALID);

                // The allowed range is 1..MaxArrayIndex, or 0..MaxArrayIndex with allowZeroIndex;
                // with MaxArrayIndex 10, "[0]" fails unless allowed and "[11]" always fails.
                if (cIdx < 0 || ((cIdx == 0 && !allowZeroIndex) || cIdx > msgData.MaxArrayIndex))
                    throw new CanMessageHandler_Exception(INDEX_VALUE_OUT_OF_RANGE);

                arrayIndex = (ushort)cIdx;
            }
            else if (msgData.IsArray)
            {
                throw new CanMessageHandler_Exception(MNEMONIC_IS_ARRAY);
            }

            if (sbValue != null)
            {
                if (msgData.ReadOnly)
                    throw new CanMessageHandler_Exception(MNEMONIC_IS_READONLY);

                // A command accepts a value only when ParamWithFunc is set.
                if (msgData.IsCommand && !msgData.ParamWithFunc)
                    throw new CanMessageHandler_Exception(MNEMONIC_NOT_REQUIRE_PARAMETER);

                // Invariant culture makes '.' the decimal separator on every locale, and
                // NumberStyles.Float accepts exponents such as "1E3".
                if (!double.TryParse(sbValue.ToString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double val))
                    throw new CanMessageHandler_Exception(ASSIGNED_VALUE_INVALID);

                // Scaling happens before the range checks, so the limits apply to the scaled
                // value; a factor of 1000 turns 2.5 into 2500.
                if (api?.ApplyUserUnits == true)
                {
                    var userUnitAxis = api.MessagesContainer.TryGetUserUnitAxis(axisChar, msgData.CANCode);
                    if(userUnitAxis != null)
                    {
                        val *= userUnitAxis.Factor;
                    }
                }

                // The flags are tested in this order, so float wins over the others. A value
                // matching none of the four leaves both outputs null, and the frame then carries
                // no value bytes.
                if (msgData.IsFloat)
                {
                    if (double.IsNaN(val) || val < float.MinValue || val > float.MaxValue)
                        throw new CanMessageHandler_Exception(ASSIGNED_VALUE_OUT_OF_32BIT);

                    ValidateMinMax(msgData, val);

                    // The float's IEEE bit pattern, not its numeric value, becomes the 32-bit
                    // payload.
                    assVal32 = CommCommons.FloatToInt((float)val);

                }
                else if (msgData.IsDouble)
                {
                    if (double.IsInfinity(val))
                        throw new CanMessageHandler_Exception(CommCommons.ASSIGNED_VALUE_OUT_OF_64BIT);

                    ValidateMinMax(msgData, val);

                    // The double's IEEE bit pattern becomes the 64-bit payload.
                    assVal64 = CommCommons.DoubleToLong(val);

                }
                else if (msgData.IsLong)
                {
                    if (val < long.MinValue || val > long.MaxValue)
                        throw new CanMessageHandler_Exception(CommCommons.ASSIGNED_VALUE_OUT_OF_64BIT);

                    assVal64 = (long)val;

                    // Casting back rejects fractions: 2.5 becomes 2, which differs from 2.5, so
                    // the value is refused.
                    if ((double?)assVal64 != val)
                        throw new CanMessageHandler_Exception(ASSIGNED_VALUE_INVALID);

                    ValidateMinMax(msgData, val);

                }
                else if (msgData.IsInt)
                {
                    if(val < int.MinValue || val > int.MaxValue)
                        throw new CanMessageHandler_Exception(ASSIGNED_VALUE_OUT_OF_32BIT);

                    assVal32 = (int)val;

                    // As with long, a fractional value such as 7.5 fails this round-trip
                    // comparison.
                    if ((double?)assVal32 != val)
                        throw new CanMessageHandler_Exception(ASSIGNED_VALUE_INVALID);

                    ValidateMinMax(msgData, val);
                }
            }
            else if (msgData.IsCommand && msgData.ParamWithFunc)
            {
                throw new CanMessageHandler_Exception(MNEMONIC_REQUIRES_PARAMETER);
            }

            return msgData;
        }

        /// <summary>
        /// Entries flagged IsDynamicPtr skip the limit check; every other value must lie within
        /// MinValue..MaxValue inclusive.
        /// </summary>
        private static void ValidateMinMax(Services.MessageData d, double val)
        {
            if (d.IsDynamicPtr)
                return;

            if (val < d.MinValue || val > d.MaxValue)
                throw new CanMessageHandler_Exception(ASSIGNED_VALUE_OUT_OF_RANGE);
        }

        /// <summary>
        /// Writes a 2-byte header, or 4 bytes with an index, followed by 4 or 8 value bytes; msgLen
        /// counts only the bytes actually written.
        /// </summary>
        private void BuildCanMessage(byte axisCode, int canCode, ushort? arrayIndex,
                            int? assVal32, long? assVal64, out byte[] bytes, out int msgLen)
        {
            // The buffer is sized by the value width alone, so a frame without an index leaves
            // trailing bytes unused.
            bytes = new byte[assVal64.HasValue ? CAN_64_MESSAGE_LENGTH : CAN_32_MESSAGE_LENGTH];

            int ccc = CommCommons.BuildCCC(axisCode, canCode, arrayIndex);

            // On a little-endian host the low 16 bits are written high byte first: canCode 5, axis
            // 1 and index 3 give 0x00030405, and the first four bytes are 04 05 00 03.
            msgLen = 2;
            byte b = (byte)(ccc & 0xFF);
            byte a = (byte)((ccc & 0xFF00) >> 8);

            bytes[0] = BitConverter.IsLittleEndian ? a : b;
            bytes[1] = BitConverter.IsLittleEndian ? b : a;

            // The upper 16 bits, which carry the index, are written only when an index was given.
            if (arrayIndex != null)
            {
                byte d = (byte)((ccc & 0xFF0000) >> 16);
                byte c = (byte)((ccc & 4278190080) >> 24);

                bytes[2] = BitConverter.IsLittleEndian ? c : d;
                bytes[3] = BitConverter.IsLittleEndian ? d : c;

                msgLen = 4;
            }

            byte[] valBytes = null;

            if (assVal32 != null)
                valBytes = BitConverter.GetBytes((int)assVal32);

            else if (assVal64 != null)
                valBytes = BitConverter.GetBytes((long)assVal64);

            // On little-endian hosts the bytes are reversed so the most significant byte comes
            // first. The value 7 after a 4-byte header gives 00 00 00 07 and msgLen 8; a 64-bit
            // value after a 2-byte header gives msgLen 10.
            if (valBytes != null)
            {
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(valBytes);

                Array.Copy(valBytes, 0, bytes, msgLen, valBytes.Length);

                msgLen += valBytes.Length;
            }
        }
    }
}
