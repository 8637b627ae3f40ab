/*
 * Converts between parameter text, made of an axis letter, a mnemonic and an optional [index], and
 * the packed integer code used for bus messages. Parsing checks the text against a
 * ControllerMessagesContainer and the axis count. It then packs the axis index, CAN code and
 * optional array index through CommCommons.BuildCCC. The reverse path unpacks the code with
 * ParseCCC and rebuilds the text. The IDE variants take the axis count and zero-index permission
 * from a CommAPI, and whole messages go to a shared CAN_StringToByte instance.
 */
using System;
using SyvaZo.InternalServices;

namespace SyvaZo.Services {
    public class CanDescriptionBuilder
    {
        public int GetCanDescription(string axis, int CANCode, bool isArray, int index) {
            var targetAxisIdx = SyvaZoAxisHelper.ToAxisIdx(axis);
            int canCode = CANCode;
            // Non-array parameters pack no index. For arrays, the validating caller passes only
            // indexes of 0 or more, so the ushort cast keeps the value.
            ushort? arrayIndex = isArray == false ? (ushort?)null : (ushort)index;

            return CommCommons.BuildCCC(targetAxisIdx, canCode, arrayIndex);
        }

        public int GetCanDescriptionFromParameter(string parameter, int numOfAxes, ControllerMessagesContainer dataContainer) {
            return GetCanDescriptionFromParameter(parameter, numOfAxes, dataContainer, false);
        }

        public int GetCanDescriptionFromParameterIDE(string parameter, CommAPI api, ControllerMessagesContainer dataContainer) {
            // Index 0 is accepted while disconnected, or when the connected controller reports
            // DynamicArrayIndexing. Otherwise array indexes start at 1.
            bool allowZeroIndex = (api.IsConnected == false || api.IdentityContainer.Features_01.DynamicArrayIndexing);
            return GetCanDescriptionFromParameter(parameter, api.NumberOfAxes, dataContainer, allowZeroIndex);
        }

        public string GetParameterFromCanDescription(int complexCanCode, ControllerMessagesContainer dataContainer) {
            // Without a container, or for a code the container does not know, the numeric code is
            // returned as text.
            if (dataContainer?.CanCodeToData == null) {
                return complexCanCode.ToString();
            }
            ParseCanDescription(complexCanCode, out int canCode, out string axis, out int arrayIndex);
            if (dataContainer.CanCodeToData.ContainsKey(canCode) == false) {
                return complexCanCode.ToString();
            }

            MessageData data = dataContainer.CanCodeToData[canCode];
            // For example, axis A, mnemonic XY and array index 3 give "AXY[3]", and non-array
            // mnemonics get no brackets.
            return axis + data.Mnemonic + (data.IsArray ? $"[{arrayIndex}]" : "");
        }

        public void GetCanMessageFromMessage(string message, int numberOfAxes, ControllerMessagesContainer dataContainer,
            out byte[] canMessageBytes, out int messageLength) {
            _CAN_FromString.BuildCAN_Message(message, numberOfAxes, dataContainer, false,
                out canMessageBytes, out messageLength);
        }

        public void GetCanMessageFromMessageIDE(string message, CommAPI api, ControllerMessagesContainer dataContainer,
            out byte[] canMessageBytes, out int messageLength) {
            bool allowZeroIndex = (api.IsConnected == false || api.IdentityContainer.Features_01.DynamicArrayIndexing);
            _CAN_FromString.BuildCAN_Message(message, api.NumberOfAxes, dataContainer, allowZeroIndex,
                out canMessageBytes, out messageLength);
        }

        public void ParseCanDescription(int canDescription, out int canCode, out string axis, out int arrayIndex) {
            CommCommons.ParseCCC(canDescription, out canCode, out int axisIdx, out arrayIndex);
            axis = SyvaZoAxisHelper.ToAxis(axisIdx).ToString();
        }

        private int GetCanDescriptionFromParameter(string parameter, int numOfAxes, ControllerMessagesContainer dataContainer, bool allowZeroIndex) {
            if (string.IsNullOrEmpty(parameter)) {
                throw new ArgumentException("Invalid Parameter (null or empty)");
            }
            // The first character is always taken as the axis and upper-cased, and the rest is the
            // mnemonic. For example, "aXY[2]" gives axis "A", mnemonic "XY" and index 2.
            char axis = parameter[0];
            string axisStr = axis.ToString().ToUpper();
            parameter = parameter.Substring(1);

            int arrayIndex = -1;
            int bracketIdx = parameter.IndexOf('[');
            // A bracket at position 0 of the remainder is not read as an index and stays part of
            // the mnemonic lookup.
            if (bracketIdx > 0) {
                // A missing ']' gives -1, which fails the check below, and ']' must also be the
                // last character.
                var closeBracketIdx = parameter.IndexOf(']');
                if(closeBracketIdx < bracketIdx)
                    throw new ArgumentException("Invalid array index format: " + parameter);
                if (closeBracketIdx != (parameter.Length - 1))
                    throw new ArgumentException("Invalid mnemonic format: " + parameter);
                string arrayIndexStr = parameter.Substring(bracketIdx + 1, closeBracketIdx - bracketIdx - 1);
                if(int.TryParse(arrayIndexStr, out arrayIndex) == false || arrayIndex < 0 || (arrayIndex == 0 && allowZeroIndex == false))
                    throw new ArgumentException("Invalid array index: " + arrayIndexStr);
                parameter = parameter.Substring(0, bracketIdx);
            }


            // The mnemonic is looked up before the axis is checked, so an unknown keyword is
            // reported first.
            MessageData data = dataContainer.GetDataFromMnemonic(parameter);
            if (data == null) {
                throw new ArgumentException($"Unrecognized keyword: '{axis}{parameter}'. If #define - verify case. If controller keyword - verify Axis");
            }

            var targetAxisIdx = SyvaZoAxisHelper.ToAxisIdx(axisStr);
            // Axis indexes from 0 to numOfAxes - 1 are accepted, plus the index of 'P' whatever
            // the axis count.
            if (targetAxisIdx < 0 || (targetAxisIdx >= numOfAxes && targetAxisIdx != SyvaZoAxisHelper.ToAxisIdx('P'))) {
                throw new ArgumentException($"Axis '{axisStr}' isn't supported ('{'A'}' to '{SyvaZoAxisHelper.ToAxis(numOfAxes-1)}' + '{'P'}')");
            }

            if (arrayIndex >= 0 && !data.IsArray) {
                throw new ArgumentException("Mnemonic '" + parameter + "' is not an array");
            }
            if (arrayIndex < 0 && data.IsArray) {
                throw new ArgumentException("Mnemonic '" + parameter + "' is an array");
            }
            // MaxArrayIndex is inclusive, and the -1 of a parameter given without an index passes
            // this check.
            if (arrayIndex > data.MaxArrayIndex) {
                throw new ArgumentException($"Array index {arrayIndex} is out of range, max index is {data.MaxArrayIndex}");
            }

            return GetCanDescription(axisStr, data.CANCode, data.IsArray, arrayIndex);
        }

        /// <summary>
        /// One converter is shared by both message builders of this instance.
        /// </summary>
        readonly CAN_StringToByte _CAN_FromString = new CAN_StringToByte();
    }
}
