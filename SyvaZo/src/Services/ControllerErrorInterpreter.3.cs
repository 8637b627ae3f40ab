/*
 * Turns controller replies that carry an error code into readable text through one shared, lazily
 * created instance. The code is pulled from the reply by finding "ERR" and parsing what follows,
 * and its description comes from LocaleProvider. For codes 8, 9 and 14, GetFormattedErrorText also
 * appends the allowed range of the command that was sent.
 */
using System;
using System.Linq;

namespace SyvaZo.Services
{
    public sealed class ControllerErrorInterpreter
    {
        public const string ErrPrefix = "ERR";
        public const string PcSuiteStr = "PC Suite: ";
        public const string PcSuiteErr = PcSuiteStr + ErrPrefix;
        public const string SyncErr = ErrPrefix + " Sync: ";

        public const string BootErr = "BOOT ERR";

        // Assigned range related
        private static readonly int[] _AssignedValOutOfRangeErrorCodes = { 8, 9, 14 };

        public static bool IsAssignedValOutOfRange(int errCode)
        {
            return _AssignedValOutOfRangeErrorCodes.Contains(errCode);
        }

        #region Singleton implementation

        public static ControllerErrorInterpreter Instance => _Lazy.Value;
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance only once, even when it is first
        /// used from several threads.
        /// </summary>
        private static readonly Lazy<ControllerErrorInterpreter> _Lazy = new Lazy<ControllerErrorInterpreter>(() =>
        {
            return new ControllerErrorInterpreter();
        });

        private ControllerErrorInterpreter()
        {
        }
        #endregion

        /// <summary>
        /// The mnemonic is the text between the first character and the first '=' of the sent
        /// message, upper-cased, so "XABC=5" gives "ABC". If there is no '=' or the lookup fails,
        /// the exception is swallowed and the result simply has no range line.
        /// </summary>
        public string GetFormattedErrorText(AACommEventArgs e, ControllerMessagesContainer messagesContainer)
        {
            var err = GetErrorCode(e.MsgReceived);

            var assignedRange = "";

            if (IsAssignedValOutOfRange(err))
            {
                try
                {
                    var eqIdx = e.MsgSent.IndexOf('=');
                    var mnemonic = e.MsgSent.Substring(1, eqIdx - 1);

                    var data = messagesContainer.MnemonicToData[mnemonic.ToUpper()];

                    assignedRange = $"\nAllowed range: " +
                                    $"{(data.IsDynamicPtr ? "dynamic (depends on remote unit)" : $"{data.MinValue:N0} to {data.MaxValue:N0}")}";
                }
                catch
                {
                }
            }

            return $"{e.MsgReceived}\nSent: {e.MsgSent}\nError: {GetErrorDescriptionByCode(err)}{assignedRange}";
        }

        public string GetErrorDescriptionByCode(int errorCode)
        {
            return LocaleProvider.Instance.GetError(errorCode);
        }

        public string GetErrorDescriptionByAACommEventArgs(AACommEventArgs e)
        {
            var err = GetErrorCode(e.MsgReceived);

            return e.MsgReceived + ": " + LocaleProvider.Instance.GetError(err);
        }

        public int GetErrorCodeFromErrorString(string error)
        {
            return GetErrorCode(error);
        }

        /// <summary>
        /// Skips "ERR" plus one following character and parses the rest as the code, so "PC Suite:
        /// ERR 5" gives 5. Returns -1 when "ERR" is absent, nothing follows it, or the rest is not
        /// one integer, as in "ERR 5 x".
        /// </summary>
        private static int GetErrorCode(string error)
        {
            var indexOfErr = error.IndexOf(ErrPrefix, StringComparison.InvariantCultureIgnoreCase);
            var errPrefixWithSpace = indexOfErr + ErrPrefix.Length + 1;

            if (indexOfErr < 0 || errPrefixWithSpace >= error.Length)
            {
                return -1;
            }

            error = error.Substring(errPrefixWithSpace);

            if (!int.TryParse(error, out var errCode))
            {
                return -1;
            }

            return errCode;
        }
    }
}
