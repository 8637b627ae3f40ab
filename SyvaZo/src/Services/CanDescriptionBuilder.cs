/*
 * Translates between parameter text and the packed integer code that identifies a controller
 * parameter on the bus, and maps parse failures to readable messages. A packed code combines an
 * axis index, a CAN code and an optional array index through CommCommons. Mnemonic lookup goes
 * through CanMessageParser using the ControllerMessagesContainer table. The IDE variants read the
 * connection state from CommAPI to decide whether an array index of zero is accepted.
 */
using System;
using SyvaZo.Shared;
using SyvaZo.InternalServices;

namespace SyvaZo.Services
{
    public static class CanDescriptionBuilder
    {
        /// <summary>
        /// The array index is passed to BuildCCC only for array parameters; otherwise null is
        /// passed.
        /// </summary>
        public static int GetCanDescription(string axis, int CANCode, bool isArray, int index)
        {
            byte axisIdx = AACommAxisHelper.ToAxisIdx(axis);
            return CommCommons.BuildCCC(axisIdx, CANCode, isArray ? (ushort?) index : null);
        }

        public static int GetCanDescriptionFromParameter(string parameter, int numOfAxes, ControllerMessagesContainer dataContainer)
        {
            return GetCanDescriptionFromParameter(parameter, numOfAxes, dataContainer, false);
        }

        public static int GetCanDescriptionFromParameterIDE(string parameter, CommAPI api, ControllerMessagesContainer dataContainer)
        {
            // An index of zero is allowed while offline, or when the connected controller reports
            // dynamic array indexing.
            bool allowZero = !api.IsConnected || api.IdentityContainer.Features_01.DynamicArrayIndexing;
            return GetCanDescriptionFromParameter(parameter, api.NumberOfAxes, dataContainer, allowZero);
        }

        /// <summary>
        /// Falls back to the code's decimal text when there is no table or the CAN code is unknown.
        /// Otherwise it returns axis text, then the mnemonic, then the bracketed index for arrays
        /// only; e.g. axis X, mnemonic AB and index 3 give XAB[3].
        /// </summary>
        public static string GetParameterFromCanDescription(int complexCanCode, ControllerMessagesContainer dataContainer)
        {
            if (dataContainer?.CanCodeToData == null)
            {
                return complexCanCode.ToString();
            }

            ParseCanDescription(complexCanCode, out int canCode, out string axis, out int arrayIndex);
            if (!dataContainer.CanCodeToData.TryGetValue(canCode, out MessageData parameter))
            {
                return complexCanCode.ToString();
            }

            return $"{axis}{parameter.Mnemonic}{(parameter.IsArray ? $"[{arrayIndex}]" : "")}";
        }


        /// <summary>
        /// Only the error from BuildMessage is returned, cast to short. The built bytes are
        /// discarded, and an index of zero is never allowed here.
        /// </summary>
        public static short TryParseParameter(string message, int numberOfAxes, ControllerMessagesContainer dataContainer)
        {
            CanMessageResult r = CanMessageParser.BuildMessage(message, numberOfAxes, dataContainer, false);
            return (short)r.Error;
        }

        /// <summary>
        /// Returns the parse error as a short and passes back the built bytes and length through
        /// the out parameters. It uses the same zero-index rule as
        /// GetCanDescriptionFromParameterIDE.
        /// </summary>
        public static short GetCanMessageFromMessageIDE(string message, CommAPI api, ControllerMessagesContainer dataContainer, out byte[] canMessageBytes, out int messageLength)
        {
            bool allowZero = !api.IsConnected || api.IdentityContainer.Features_01.DynamicArrayIndexing;
            CanMessageResult r = CanMessageParser.BuildMessage(message, api.NumberOfAxes, dataContainer, allowZero);
            canMessageBytes = r.Bytes;
            messageLength = r.Length;
            return (short)r.Error;
        }

        public static void ParseCanDescription(int canDescription, out int canCode, out string axis, out int arrayIndex)
        {
            // Splits the packed code with CommCommons.ParseCCC, then turns the axis index back
            // into its text through AACommAxisHelper.ToAxis.
            CommCommons.ParseCCC(canDescription, out canCode, out int axisIdx, out arrayIndex);
            axis = AACommAxisHelper.ToAxis(axisIdx).ToString();
        }

        /// <summary>
        /// Returns the packed code on success. Otherwise it throws ArgumentException with a message
        /// chosen by the CanParseError value, and callers of both public overloads receive that
        /// exception.
        /// </summary>
        private static int GetCanDescriptionFromParameter(string parameter, int numOfAxes, ControllerMessagesContainer dataContainer, bool allowZeroIndex)
        {
            TokenResult r = CanMessageParser.ResolveMnemonic(parameter, numOfAxes, dataContainer, allowZeroIndex);
            if (r.IsError)
            {
                string msg;
                switch (r.Error)
                {
                    case CanParseError.MnemonicNotFound:
                        msg = "Unrecognized keyword: '" + parameter
                            + "'. If #define - verify case. If controller keyword - verify Axis";
                        break;
                    case CanParseError.IllegalAxis:
                        // The first character of the parameter is quoted as the axis; an empty
                        // parameter gives empty quotes.
                        msg = "Axis '" + (parameter.Length > 0 ? parameter[0].ToString() : "") + "' isn't supported";
                        break;
                    case CanParseError.MnemonicNotArray:
                        msg = "Mnemonic is not an array";
                        break;
                    case CanParseError.MnemonicIsArray:
                        msg = "Mnemonic is an array";
                        break;
                    case CanParseError.IndexValueOutOfRange:
                        msg = "Array index is out of range";
                        break;
                    default:
                        msg = $"Parse error: {r.Error}";
                        break;
                }

                throw new ArgumentException(msg);
            }

            return r.CCC;
        }
    }
}
