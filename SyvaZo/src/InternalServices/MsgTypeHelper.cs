/*
 * Maps upper-case command keys to the message type, timeout and bulk permission used when a
 * command is sent. It also strips an axis prefix and an index from a command, so that the
 * remaining key can be looked up.
 */
using System.Collections.Generic;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    internal class MsgTypeHelper
    {
        public MessageType Type { get; }
        public int TimeoutMs { get; }
        public bool AllowInBulk { get; }

        private MsgTypeHelper(MessageType type, int timeoutMs, bool allowInBulk)
        {
            Type = type;
            TimeoutMs = timeoutMs;
            AllowInBulk = allowInBulk;
        }

        /// <summary>
        /// Keys pass through U, so lookups must use upper-case text. Suffixes such as "A", "B",
        /// "=1" and ",1" are added after upper-casing, and the "=1" and ",1" entries match only the
        /// full command text.
        /// </summary>
        public static Dictionary<string, MsgTypeHelper> MsgToParams { get; } = new Dictionary<string, MsgTypeHelper>
        {
            { U("About"), new MsgTypeHelper(MessageType.Continuous, 20000, false) },
            { U("RecUpload"), new MsgTypeHelper(MessageType.Continuous, 20000, false) },
            { U("RecUpload") + "A", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
            { U("RecUpload") + "B", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
            { U("AllStat"), new MsgTypeHelper(MessageType.Continuous, 20000, false) },
            { U("FwInfo"), new MsgTypeHelper(MessageType.Continuous, 20000, false) },
            { U("ProgInfo"), new MsgTypeHelper(MessageType.Continuous, 20000, false) }, // Legacy meta-command
            { U("DownloadUPBin"), new MsgTypeHelper(MessageType.Regular, 10000, false) },
            { U("ProgErase"), new MsgTypeHelper(MessageType.EraseUserProg, 3000, false) },
            { U("Reset"), new MsgTypeHelper(MessageType.ResetRequest, 10001, false) },
            { U("RecUploadNext"), new MsgTypeHelper(MessageType.Regular, 2000, false) },
            { U("LoggerUpload"), new MsgTypeHelper(MessageType.Regular, 2000, false) },
            { U("ScopeUpload"), new MsgTypeHelper(MessageType.Regular, 2000, false) },
            { U("ParamAbout"), new MsgTypeHelper(MessageType.Regular, 2000, false) }, 
            { U("Save"), new MsgTypeHelper(MessageType.Regular, 120000, true) },
            { U("Load"), new MsgTypeHelper(MessageType.Regular, 120000, true) },
            { U("EventCorrect"), new MsgTypeHelper(MessageType.Regular, 10000, true) },
            { U("SaveUser"), new MsgTypeHelper(MessageType.Regular, 3000, true) },
            { "EPPCALC", new MsgTypeHelper(MessageType.Regular, 5000, true) },
            { U("BuffCalc"), new MsgTypeHelper(MessageType.Regular, 5000, true) },
            { U("MotorOn") + "=1", new MsgTypeHelper(MessageType.Regular, 20000, true) }, // MotorOn=1, i.e. MO=1. This will never occur from any of our APIs, but the user could
                                                                                          // potentially disregard our warning message, and this way we'll pass the apt timeout - 20sec
            { U("MotorOn") + ",1", new MsgTypeHelper(MessageType.Regular, 20000, true) }, // for the same reason also allow MotorOn,1, i.e. MO,1...
        };

        /// <summary>
        /// For example, "XABC[2]" with axisLen 1 gives "ABC". Text with no '[', or with '[' first
        /// after stripping, is returned unchanged.
        /// </summary>
        public static string StripMnemonic(string msg, int axisLen)
        {
            if (axisLen > 0)
                msg = msg.Substring(axisLen);

            int iPar = msg.IndexOf('[');
            if (iPar <= 0)
                return msg;

            return msg.Substring(0, iPar);
        }

        /// <summary>
        /// The index in original just past its first normalizedLength characters that are not
        /// spaces, so a prefix found in the space-free copy is cut whole from the original.
        /// </summary>
        public static int OriginalCutIndex(string original, int normalizedLength)
        {
            int count = 0;
            int i = 0;
            while (i < original.Length && count < normalizedLength)
            {
                if (original[i] != ' ')
                {
                    count++;
                }
                i++;
            }
            return i;
        }

        static string U(string s) => s.ToUpper();
    }
}
