/*
 * Turns controller error replies into numeric codes and readable text through one shared instance.
 * Codes are parsed from the reply text after an "ERR" marker, and descriptions come from
 * LocaleProvider. For out-of-range assignment errors, the mnemonic in the sent message is looked
 * up so its allowed range can be appended.
 */
using SyvaZo.InternalServices;
using System;

namespace SyvaZo.Services {
    public sealed class ControllerErrorInterpreter {
        ControllerErrorInterpreter() { }


        public const string ErrPrefix = "ERR";
        public const string PcSuiteStr = "PC Suite: ";
        public const string PcSuiteErr = PcSuiteStr + ErrPrefix;
        public const string SyncErr = "ERR Sync: ";
        public const string BootErr = "BOOT " + ErrPrefix;

        public static bool IsAssignedValOutOfRange(int errCode) {
            return errCode == 8 || errCode == 9 || errCode == 14;
        }

        /// <summary>
        /// Lazy&lt;T&gt; creates the instance on first use, and its default mode runs the factory
        /// only once even under concurrent access.
        /// </summary>
        public static ControllerErrorInterpreter Instance => _Lazy.Value;

        public string GetFormattedErrorText(SyvaZoEventArgs e, ControllerMessagesContainer messagesContainer) {
            var errorCode = GetErrorCode(e.MsgReceived);
            string ret = "";
            if (IsAssignedValOutOfRange(errorCode)) {
                var eqIdx = e.MsgSent.IndexOf('=');
                if (eqIdx < 0) {
                    eqIdx = e.MsgSent.IndexOf(',');
                }
                // Skips the first character of the sent text and stops before '=' or ','. For
                // example, "AXY=5" gives "XY".
                string mnemonic = e.MsgSent.Substring(1, eqIdx - 1);
                mnemonic = MsgTypeHelper.StripMnemonic(mnemonic);
                var msgData = messagesContainer.GetDataFromMnemonic(mnemonic);
                if (msgData != null)
                    ret = "\nAllowed range: " + (msgData.IsDynamicPtr ? "dynamic (depends on remote unit)" : $"{msgData.MinValueStr} to {msgData.MaxValueStr}");

            }
            return $"{e.MsgReceived}\nSent: {e.MsgSent}\nError: {GetErrorDescriptionByCode(errorCode)}{ret}";
        }

        public string GetErrorDescriptionByCode(int errorCode) {
            return LocaleProvider.Instance.GetError(errorCode);
        }

        public string GetErrorDescriptionBySyvaZoEventArgs(SyvaZoEventArgs e) {
            var errorCode = GetErrorCode(e.MsgReceived);
            return e.MsgReceived + ": " + LocaleProvider.Instance.GetError(errorCode);
        }

        public int GetErrorCodeFromErrorString(string error) {
            return GetErrorCode(error);
        }
        /// <summary>
        /// Returns 4005 when no code can be read. The "ERR Sync: " prefix is removed first because
        /// it also contains ERR and would leave "Sync: ..." to parse. One character after ERR is
        /// skipped, so "ERR 12" gives 12 and "PC Suite: ERR 7" gives 7.
        /// </summary>
        static int GetErrorCode(string error) {
            if (error.StartsWith(SyncErr)) {
                error = error.Substring(SyncErr.Length);
            }
            int idx = error.IndexOf(ErrPrefix, StringComparison.OrdinalIgnoreCase);
            var errCodeIdx = idx + ErrPrefix.Length + 1;
            if (idx < 0 || errCodeIdx >= error.Length) {
                return 4005;
            }
            error = error.Substring(errCodeIdx);
            if (int.TryParse(error, out int errorCode) == false) {
                return 4005;
            }
            return errorCode;
        }

        private readonly static Lazy<ControllerErrorInterpreter> _Lazy = new Lazy<ControllerErrorInterpreter>(() => new ControllerErrorInterpreter());
    }
}
