/*
 * Turns controller error replies into readable text. GetErrorCode pulls the numeric code out of a
 * reply, and the localized description comes from LocaleProvider. For codes 8, 9 and 14,
 * GetFormattedErrorText also looks up the sent parameter's allowed range in the
 * ControllerMessagesContainer. A single shared instance is created on first access to Instance.
 */
using System;
using SyvaZo.InternalServices;

namespace SyvaZo.Services
{
    public sealed class ControllerErrorInterpreter
    {
        public const string ErrPrefix = "ERR";
        public const string PcSuiteStr = "PC Suite: ";
        public const string PcSuiteErr = PcSuiteStr + ErrPrefix;
        public const string SyncErr = "ERR Sync: ";
        public const string BootErr = "BOOT ERR";

        public static bool IsAssignedValOutOfRange(int errCode)
        {
            return errCode == 8 || errCode == 9 || errCode == 14;
        }

        /* Singleton implementation -------------------------------------------- */
        private static readonly Lazy<ControllerErrorInterpreter> _Lazy
            = new Lazy<ControllerErrorInterpreter>(() => new ControllerErrorInterpreter());
        public static ControllerErrorInterpreter Instance
        {
            get
            {
                return _Lazy.Value;
            }
        }
        private ControllerErrorInterpreter()
        {
        }
        /* ---------------------------------------------------------------------- */

        public string GetFormattedErrorText(AACommEventArgs e, ControllerMessagesContainer messagesContainer)
        {
            int errCode = GetErrorCode(e.MsgReceived);

            string addtoMsg = "";
            if (IsAssignedValOutOfRange(errCode))
            {
                // The mnemonic lies between the first character of the sent message and the first
                // '=', or the first ',' when there is no '=', or the end when there is neither; the
                // first character itself is skipped. StripMnemonic then cleans the text before the table lookup, and no
                // range is added when the lookup returns null.
                int equalsIdx = e.MsgSent.IndexOf('=');
                if (equalsIdx < 0)  //check for '=' failed, try ',' in case this is CAN communication!
                {
                    equalsIdx = e.MsgSent.IndexOf(',');
                }
                string mnemonic = equalsIdx < 0 ? e.MsgSent.Substring(1) : e.MsgSent.Substring(1, equalsIdx - 1);
                mnemonic = MsgTypeHelper.StripMnemonic(mnemonic, 0);
                MessageData messageData = messagesContainer.GetDataFromMnemonic(mnemonic);

                if (null != messageData)
                    addtoMsg = "\nAllowed range: "
                        + (messageData.IsDynamicPtr ? "dynamic (depends on remote unit)" : (messageData.MinValueStr + " to " + messageData.MaxValueStr));
            }
            // Joins the reply, the sent text and the description on separate lines, with the range
            // line last when one was found.
            return e.MsgReceived + "\nSent: " + e.MsgSent + "\nError: " + GetErrorDescriptionByCode(errCode) + addtoMsg;
        }

        public string GetErrorDescriptionByCode(int errorCode)
        {
            return LocaleProvider.Instance.GetError(errorCode);
        }

        public string GetErrorDescriptionBySyvaZoEventArgs(AACommEventArgs e)
        {
            int errorCode = GetErrorCode(e.MsgReceived);
            var prefix = e.MsgReceived + ": ";
            return prefix + LocaleProvider.Instance.GetError(errorCode);
        }

        public int GetErrorCodeFromErrorString(string error)
        {
            return GetErrorCode(error);
        }

        /// <summary>
        /// Example: "ERR Sync: ERR 12" loses its sync prefix, ERR is found at 0, and parsing starts
        /// at 4, one character past the prefix, yielding 12. The prefix search ignores case. It
        /// returns 4005 when ERR is missing, nothing follows it, or the remainder is not a whole
        /// integer.
        /// </summary>
        private static int GetErrorCode(string error)
        {
            //ignore SYNC erros
            if (error.StartsWith(SyncErr))
            {
                error = error.Substring(SyncErr.Length);
            }

            int errIdx = error.IndexOf(ErrPrefix, StringComparison.OrdinalIgnoreCase);
            int idx = errIdx + ErrPrefix.Length + 1;
            if (errIdx < 0
                || idx >= error.Length)
            {
                return 4005;
            }

            error = error.Substring(idx);
            int errCode;
            bool result = int.TryParse(error, out errCode);
            if (!result)
            {
                return 4005;
            }

            return errCode;
        }
    }
}
