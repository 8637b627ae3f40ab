using System;
using SyvaZo.InternalServices;
using SyvaZo.Shared;
using JetBrains.Annotations;

namespace SyvaZo.Services
{
    /// <summary>
    /// Wraps one outgoing command string with its reply callback, its message type and its timeout.
    /// The type and timeout decide how the command is sorted and how long a reply is awaited.
    /// </summary>
    public class SyvaZoMessage
    {
        public EventHandler<AACommEventArgs> OnReplyReceived { get; }

        public string Message { get; }
        public MessageType MessageType { get; }
        public int TimeoutMs { get; private set; } = 2000;
        public bool IgnoreDebug13 { get; internal set; }

        public const char PAxis = 'P';
        
        /// <summary>
        /// Works out the message type from the text. A recognised prefix is removed from Message. A
        /// plain command instead takes its type and timeout from MsgTypeHelper.MsgToParams when its
        /// mnemonic is listed there.
        /// </summary>
        public SyvaZoMessage([CanBeNull] EventHandler<AACommEventArgs> onReplyReceived, string message)
        {
            OnReplyReceived = onReplyReceived;
            Message = message;
            MessageType = MessageType.Regular;

            //Update message type and cut the prefix from the message string
            string srcMsg = Message.ToUpper().Replace(" ", "");
            // An empty or all-space message stays Regular with the 2000 ms default timeout, and
            // the prefix parsing below never indexes into an empty string.
            if (srcMsg.Length ==0)
            {
                return;
            }

            // Prefixes are checked against the upper-cased, space-free copy, and the cut is mapped
            // back onto the original Message. A prefix with inner spaces, such as "EA :", is
            // removed whole.
            int idxToCut = 0;
            if (srcMsg.StartsWith("EA:"))
            {
                MessageType = MessageType.EthernetASCII;
                idxToCut = "EA:".Length;
            }
            else if (srcMsg.StartsWith("BM:"))
            {
                MessageType = MessageType.BulkMessage;
                idxToCut = "BM:".Length;
            }
            else if (srcMsg.StartsWith("BMI:"))
            {
                // "BMI:" has to be tested before "BM" prefixes could shadow it. "BM:" needs the
                // colon right after BM, so "BMI:" does not match it.
                MessageType = MessageType.BulkMessageIgnore;
                idxToCut = "BMI:".Length;
            }
            else if (srcMsg.StartsWith("SBCB:"))
            {
                // "SBCB:" is tested before "SBC:", and "BMCB:" before "BMC:". Although the colon
                // already keeps them apart, this order keeps the longer prefix winning if the
                // checks change.
                MessageType = MessageType.SpecialBulkB;
                idxToCut = "SBCB:".Length;
            }
            else if (srcMsg.StartsWith("SBC:"))
            {
                MessageType = MessageType.SpecialBulk;
                idxToCut = "SBC:".Length;
            }
            else if (srcMsg.StartsWith("BMCB:"))
            {
                MessageType = MessageType.BulkMessageCNCB;
                idxToCut = "BMCB:".Length;
            }
            else if (srcMsg.StartsWith("BMC:"))
            {
                MessageType = MessageType.BulkMessageCNC;
                idxToCut = "BMC:".Length;
            }
            if (idxToCut > 0)
            {
                Message = Message.Substring(MsgTypeHelper.OriginalCutIndex(Message, idxToCut));
            }
            else
            {
                // A plain command starts with a one-character axis letter, so the first character
                // is dropped before the lookup. For example, "APOS[3]" becomes "POS[3]", and then
                // "POS" after the index is cut.
                string msgWithoutAxis = srcMsg.Substring(1);
                int arrayIdxIdx = msgWithoutAxis.IndexOf('[');
                // The check is "> 0" rather than ">= 0", so a '[' in the very first position is
                // not cut and the lookup is done on the full text.
                if (arrayIdxIdx > 0)
                {
                    msgWithoutAxis = msgWithoutAxis.Substring(0, arrayIdxIdx);
                }

                if (MsgTypeHelper.MsgToParams.ContainsKey(msgWithoutAxis))
                {
                    var msgParams = MsgTypeHelper.MsgToParams[msgWithoutAxis];
                    MessageType = msgParams.Type;
                    TimeoutMs = msgParams.TimeoutMs;
                }
            }
        }

        public SyvaZoMessage(string message) : this(null, message)
        {
        }


        /// <summary>
        /// Sets the type and timeout exactly as given, without any prefix parsing or table lookup.
        /// Message is stored unchanged.
        /// </summary>
        public SyvaZoMessage([CanBeNull] EventHandler<AACommEventArgs> onReplyReceived, string message, MessageType messageType,
             int timeoutMs)
        {
            OnReplyReceived = onReplyReceived;
            Message = message;
            MessageType = messageType;
            TimeoutMs = timeoutMs;
        }

        public SyvaZoMessage(string message, MessageType messageType, int timeoutMs) : this(null, message, messageType, timeoutMs)
        {
        }


        /// <summary>
        /// Compares only the first character, case-insensitively, against 'P'. Null or empty input
        /// gives false.
        /// </summary>
        public static bool StartsWithPAxis(string msg)
        {
            return !string.IsNullOrEmpty(msg) && msg.ToUpper()[0] == PAxis;
        }

        public void SetTimeoutMs(int timeoutMs)
        {
            TimeoutMs = timeoutMs;
        }

        /// <summary>
        /// "BMI:" is not in this list, even though the constructor recognises it. So this set is
        /// not the same as the constructor's prefix set. A null message throws.
        /// </summary>
        public static bool IsSpecialEthernetOnly(string message)
        {
            var tmpMsg = message.ToUpper();
            return (tmpMsg.StartsWith("EA:")
                    || tmpMsg.StartsWith("BM:")
                    || tmpMsg.StartsWith("SBC:")
                    || tmpMsg.StartsWith("SBCB:")
                    || tmpMsg.StartsWith("BMC:")
                    || tmpMsg.StartsWith("BMCB:"));
        }
    }
}
