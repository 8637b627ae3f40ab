/*
 * Converts between text parameters (an axis letter, a mnemonic and an optional array index) and
 * the integer code that CommCommons builds from an axis number, a CAN code and an index. Text is
 * checked against the mnemonic table in a ControllerMessagesContainer, which gives each mnemonic's
 * code, whether it is an array and its largest index. The reverse direction looks the code up in
 * the same container's CanCodeToData. The IDE variants differ only in allowing index 0 when the
 * API isn't connected or the controller reports dynamic array indexing. Whole messages are handed
 * to one shared CAN_StringToByte instance.
 */
using System;
using System.IO.Ports;
using System.Linq;
using SyvaZo.InternalServices;
using SyvaZo.Shared;
using JetBrains.Annotations;

namespace SyvaZo.Services
{
    public class CanDescriptionBuilder
    {
        private readonly CAN_StringToByte _CAN_FromString = new CAN_StringToByte();

        /// <summary>
        /// The letter becomes its offset from 'A' (65), so "b" gives 1. The index is passed only
        /// for arrays; otherwise null is passed.
        /// </summary>
        public int GetCanDescription(string axisLetter, int CANCode, bool isArray, int index)
        {
            byte axisNum = (byte) (((int) axisLetter.ToUpper()[0]) - 65);
            return CommCommons.BuildCCC(axisNum, CANCode, isArray ? (ushort?)index : null);
        }


        public int GetCanDescriptionFromParameter(string parameter, int numOfAxes, ControllerMessagesContainer dataContainer)
        {
            return GetCanDescriptionFromParameter(parameter, numOfAxes, dataContainer, false);
        }


        public int GetCanDescriptionFromParameterIDE(string parameter, CommAPI api, ControllerMessagesContainer dataContainer)
        {
            // Because of the short-circuit, IdentityContainer is read only when the API is
            // connected.
            bool allowZeroIndex = !api.IsConnected || api.IdentityContainer.DynamicArrayIndexing;
            return GetCanDescriptionFromParameter(parameter, api.NumberOfAxes, dataContainer, allowZeroIndex);
        }

        /// <summary>
        /// Use this API only when connected to a controller!
        /// </summary>
        /// <param name="complexCanCode"></param>
        /// <param name="dataContainer"></param>
        /// <returns></returns>
        public string GetParameterFromCanDescription(int complexCanCode, ControllerMessagesContainer dataContainer)
        {
            //In case the structs weren't loaded yet - simply return the parameter mnemonic
            if (dataContainer?.CanCodeToData == null)
            {
                return complexCanCode.ToString();
            }

            // The table is keyed by the plain CAN code, without the axis or index.
            ParseCanDescription(complexCanCode, out int canCode, out string axis, out int arrayIndex);
            if (!dataContainer.CanCodeToData.ContainsKey(canCode))
            {
                // An unknown code falls back to the number as text, just as when the table isn't
                // loaded.
                return complexCanCode.ToString();
            }
            var parsedMcdParam = dataContainer.CanCodeToData[canCode];
            // Example: axis 1, an array mnemonic and index 2 give "B", then the mnemonic, then
            // "[2]".
            return axis + parsedMcdParam.Mnemonic + (parsedMcdParam.IsArray ? string.Format("[{0}]", arrayIndex) : "");
        }

        public void GetCanMessageFromMessage(string message, int numberOfAxes, ControllerMessagesContainer dataContainer, out byte[] canMessageBytes, out int messageLength)
        {
            _CAN_FromString.BuildCAN_Message(message, numberOfAxes, dataContainer, false, false, out canMessageBytes, out messageLength);
        }

        public void GetCanMessageFromMessageIDE(string message, CommAPI api, ControllerMessagesContainer dataContainer, out byte[] canMessageBytes, out int messageLength)
        {
            bool allowZeroIndex = !api.IsConnected || api.IdentityContainer.DynamicArrayIndexing;
            _CAN_FromString.BuildCAN_Message(message, api.NumberOfAxes, dataContainer, false, allowZeroIndex, out canMessageBytes, out messageLength);
        }

        /// <summary>
        /// Convert from: CCC =  Axis * 1e5 + CmdAxis * 1e3 + CmdNum;  
        /// </summary>
        /// <param name="canDescription"></param>
        /// <param name="canCode"></param>
        /// <param name="axis"></param>
        /// <param name="arrayIndex"></param>
        public void ParseCanDescription(int canDescription, out int canCode, out string axis, out int arrayIndex)
        {
            CommCommons.ParseCCC(canDescription, out canCode, out int axisNum, out arrayIndex);
            // Reverses the letter-to-number step: axis 0 gives "A".
            axis = "" + (char) (axisNum + 65);
        }

        /// <summary>
        /// Checks run in this order: index format, known mnemonic, supported axis, whether the
        /// mnemonic is an array, index range. The first failure throws ArgumentException. Example:
        /// "bXYZ[2]", with XYZ a known array mnemonic and 2 axes, gives axis "B" (1), index 2 and
        /// lookup key "XYZ", then the code for axis 1 with index 2.
        /// </summary>
        private int GetCanDescriptionFromParameter(string parameter, int numOfAxes, ControllerMessagesContainer dataContainer, bool allowZeroIndex)
        {
            if (string.IsNullOrEmpty(parameter))
            {
                throw new ArgumentException("Invalid Parameter (null or empty)");
            }

            char axisChar = parameter[0];
            string axisString = axisChar.ToString().ToUpper();
            parameter = parameter.Substring(1);
            int arrayIdx = -1;
            int arrayOpenParenthesis = parameter.IndexOf('[');
            // A '[' directly after the axis letter is at position 0 and isn't treated as an index,
            // so the whole remainder then fails the mnemonic lookup.
            if (arrayOpenParenthesis > 0)
            {
                int arrayCloseParenthesis = parameter.IndexOf(']');
                // Also catches a missing ']', since IndexOf then returns -1.
                if (arrayCloseParenthesis < arrayOpenParenthesis)
                {
                    throw new ArgumentException("Invalid array index format: " + parameter);
                }

                // The index must end the string; any trailing text is rejected.
                if (arrayCloseParenthesis != parameter.Length - 1)
                {
                    throw new ArgumentException("Invalid mnemonic format: " + parameter);
                }

                string arrayIdxStr = parameter.Substring(arrayOpenParenthesis + 1,
                    arrayCloseParenthesis - arrayOpenParenthesis - 1);
                // Rejects non-numeric and negative indexes, and 0 unless allowZeroIndex is set.
                if (!int.TryParse(arrayIdxStr, out arrayIdx) || arrayIdx < 0 || (arrayIdx == 0 && !allowZeroIndex))
                {
                    throw new ArgumentException("Invalid array index: " + arrayIdxStr);
                }

                parameter = parameter.Substring(0, arrayOpenParenthesis);
            }

            string paramUpperCase = parameter.ToUpper();
            // The lookup uses upper case, but the error message shows the text as typed.
            if (!dataContainer.MnemonicToData.ContainsKey(paramUpperCase))
            {
                throw new ArgumentException(string.Format(
                    "Unrecognized keyword: '{0}{1}'. If #define - verify case. If controller keyword - verify Axis", axisChar, parameter));
            }

            int axisNum = axisString[0] - 65;
            // The P axis passes whatever the axis count. Other letters must fall between 'A' and
            // the letter for numOfAxes - 1; characters below 'A' give a negative number and are
            // rejected.
            if (axisNum < 0 || (axisNum >= numOfAxes && axisString[0] != SyvaZoMessage.PAxis))
            {
                throw new ArgumentException(string.Format("Axis '{0}' isn't supported ('A' to '{1}')", axisString,
                    (char)(65 + numOfAxes - 1)));
            }
            var mcdData = dataContainer.MnemonicToData[paramUpperCase];
            if (arrayIdx >= 0 && !mcdData.IsArray)
            {
                throw new ArgumentException("Mnemonic '" + parameter + "' is not an array");
            }
            if (arrayIdx < 0 && mcdData.IsArray)
            {
                throw new ArgumentException("Mnemonic '" + parameter + "' is an array");
            }

            // The upper bound is inclusive: an index equal to MaxArrayIndex is accepted.
            if (arrayIdx > mcdData.MaxArrayIndex)
            {
                throw new ArgumentException(string.Format("Array index {0} is out of range, max index is {1}", arrayIdx, mcdData.MaxArrayIndex));
            }

            return GetCanDescription(axisString, mcdData.CANCode, mcdData.IsArray, arrayIdx);
        }

    }
}
