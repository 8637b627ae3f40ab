/*
 * Wraps one outgoing controller command with its reply handler, message type and timeout. The
 * two-argument constructor derives type and timeout from the text itself. A recognised prefix such
 * as "BM:" selects a bulk or Ethernet type and is cut from the sent text; otherwise the command's
 * mnemonic is looked up in MsgTypeHelper.MsgToParams. The other constructors take type and timeout
 * as given.
 */
using System;

using SyvaZo.InternalServices;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class AACommMessage
    {
        #region Public Constructors

        public AACommMessage(EventHandler<AACommEventArgs> onReplyReceived, string message)
        {
            OnReplyReceived = onReplyReceived;
            Message = message;
            MessageType = Shared.MessageType.Regular;
            TimeoutMs = 2000; // Regular timeout

            // Prefix matching uses an upper-cased copy with spaces removed, so "bm:x" is treated
            // like "BM:x".
            var msg = Message.ToUpper().Replace(" ", ""); // No space allowed for special message types
            // An empty or all-space message stays Regular with the 2000 ms timeout.
            if (0 == msg.Length)
            {
                return;
            }

            var skipLength = 0;

            if (msg.StartsWith("EA:")) // Ethernet Only
            {
                MessageType = Shared.MessageType.EthernetASCII;
                skipLength = "EA:".Length;
            }

            else if (msg.StartsWith("BM:")) // Bulk
            {
                MessageType = Shared.MessageType.BulkMessage;
                skipLength = "BM:".Length;
            }
            else if (msg.StartsWith("BMI:")) // Bulk based on Ignore strings comparison
            {
                MessageType = Shared.MessageType.BulkMessageIgnore;
                skipLength = "BMI:".Length;
            }

            else if (msg.StartsWith("SBCB:")) // Special Bulk, with reply end character
            {
                MessageType = Shared.MessageType.SpecialBulkB;
                skipLength = "SBCB:".Length;
            }
            else if (msg.StartsWith("SBC:")) // Special Bulk
            {
                MessageType = Shared.MessageType.SpecialBulk;
                skipLength = "SBC:".Length;
            }

            else if (msg.StartsWith("BMCB:")) // Bulk CNC, with reply end character
            {
                MessageType = Shared.MessageType.BulkMessageCNCB;
                skipLength = "BMCB:".Length;
            }
            else if (msg.StartsWith("BMC:")) // Bulk CNC
            {
                MessageType = Shared.MessageType.BulkMessageCNC;
                skipLength = "BMC:".Length;
            }

            // Only the prefix is cut from the original text, so the rest keeps its case. Prefixed
            // messages keep the 2000 ms timeout and skip the table lookup. Example: "BM:Pos" is
            // sent as "Pos" with type BulkMessage.
            if (skipLength > 0)
            {
                Message = Message.Substring(MsgTypeHelper.OriginalCutIndex(Message, skipLength));
                return;
            }

            // A command whose mnemonic is not in the table stays Regular with 2000 ms.
            var mnemonic = MsgTypeHelper.StripMnemonic(msg, 1);
            if (MsgTypeHelper.MsgToParams.TryGetValue(mnemonic, out var values))
            {
                MessageType = values.Type;
                TimeoutMs = values.TimeoutMs;
            }
        }

        /// <summary>
        /// Same parsing as above, with no reply handler.
        /// </summary>
        public AACommMessage(string message)
            :this((EventHandler<AACommEventArgs>)null, message)
        {
        }

        /// <summary>
        /// Uses the given type and timeout without inspecting the text, so any prefix is sent
        /// unchanged.
        /// </summary>
        public AACommMessage(EventHandler<AACommEventArgs> onReplyReceived, string message, Shared.MessageType messageType, int timeoutMs)
        {
            OnReplyReceived = onReplyReceived;
            Message = message;
            MessageType = messageType;
            TimeoutMs = timeoutMs;
        }

        public AACommMessage(string message, Shared.MessageType messageType, int timeoutMs)
            : this((EventHandler<AACommEventArgs>)null, message, messageType, timeoutMs)
        {
        }
        #endregion

        #region Public Properties
        public EventHandler<AACommEventArgs> OnReplyReceived { get; }
        public string Message { get; }
        public Shared.MessageType MessageType { get; }
        public int TimeoutMs { get; private set; }
        #endregion

        #region Public Static Functions

        /// <summary>
        /// True when the first character is 'P' or 'p'; null or empty gives false.
        /// </summary>
        public static bool StartsWithPAxis(string msg)
        {
            var isEmptyMsg = string.IsNullOrEmpty(msg);
            return !isEmptyMsg && 'P' == char.ToUpper(msg[0]);
        }

        /// <summary>
        /// Lets a caller replace the timeout chosen at construction; this is the only member that
        /// changes afterwards.
        /// </summary>
        public void SetTimeoutMs(int timeoutMs)
        {
            TimeoutMs = timeoutMs;
        }

        #endregion

        #region Public Static Helper Methods

        // This special message type is supported only over Ethernet (no UART support)
        public static bool IsSpecialEthernetOnly(string message)
        {
            // Unlike the constructor, this check keeps spaces, so "EA :x" is not matched here.
            var msg = message.ToUpper();

            return msg.StartsWith("EA:") ||
                msg.StartsWith("BM:") ||
                msg.StartsWith("BMI:") ||
                msg.StartsWith("SBC:") ||
                msg.StartsWith("SBCB:") ||
                msg.StartsWith("BMC:") ||
                msg.StartsWith("BMCB:");
        }
        #endregion
    }
}
