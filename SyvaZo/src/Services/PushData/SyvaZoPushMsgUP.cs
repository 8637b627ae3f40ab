/*
 * Decodes the payload of a user-program push message: a 6-byte header of queue counters followed
 * by a count of text records, each with a controller timestamp, a thread id and ASCII text. The
 * base constructor splits the envelope first; this constructor then rejects any other source or an
 * empty payload and decodes BinaryData. Multi-byte fields are read with BitConverter, which uses
 * host byte order. Any truncation throws FormatException, which Parse turns into an error object.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyvaZo.Services.PushData
{
    /// <summary>
    /// UP push message: SOURCE=1.
    ///
    /// PUP_DATA is parsed as a binary block; the decoded records are exposed through Messages.
    /// </summary>
    public sealed class SyvaZoPushMsgUP : SyvaZoPushMsgBase
    {
        /// <summary>
        /// Messages missed from this thread since last seen.
        /// This is a 16-bit unsigned integer in binary.
        /// </summary>
        public ushort Missed { get; }

        /// <summary>
        /// Free bytes remaining in this thread's queue after pop.
        /// </summary>
        public ushort FreeBytesMsgQueue { get; }

        /// <summary>
        /// Free descriptors remaining in this thread's queue after pop.
        /// </summary>
        public byte FreeDescSlots { get; }

        /// <summary>
        /// Christmas-tree message array; may be empty if nothing new.
        /// </summary>
        public IReadOnlyList<PrintfMessage> Messages { get; }

        internal SyvaZoPushMsgUP(byte[] raw) : base(raw)
        {
            if (Source != PushSources.UserProgram)
            {
                throw new FormatException(string.Format("SyvaZoPushMsgUP expects SOURCE={0}, got {1}.", (int)PushSources.UserProgram, (int)Source));
            }

            // Even a message with no records needs the 6 header bytes, so an empty payload is
            // rejected here.
            if (BinaryData == null || BinaryData.Length == 0)
            {
                throw new FormatException("UP binary DATA is empty.");
            }

            ParseBinaryData(BinaryData, out ushort missed, out ushort freeBytes, out byte freeSlots, out List<PrintfMessage> messages);
            Missed = missed;
            FreeBytesMsgQueue = freeBytes;
            FreeDescSlots = freeSlots;
            Messages = messages;
        }

        /// <summary>
        /// Parses UP binary DATA block.
        ///
        /// Format:
        ///   uint8_t    numMsgs
        ///   uint16_t   missed
        ///   uint16_t   freeBytesInThreadQ
        ///   uint8_t    freeDescSlotsInThreadQ
        ///   for each message:
        ///     uint32_t  time.sec
        ///     uint32_t  time.tick
        ///     uint8_t   thread.id
        ///     uint16_t  Msg.Size
        ///     char[]    Msg.Text
        ///
        /// </summary>
        private static void ParseBinaryData(byte[] bytes, out ushort missed, out ushort freeBytes, out byte freeSlots, out List<PrintfMessage> messages)
        {
            // Each record needs 9 bytes plus a 2-byte length before its text, so one record with
            // text "hi" makes a 19-byte payload: 6 + 11 + 2.
            const int headerSize = 1 + 2 + 2 + 1; // 6 bytes
            const int perMsgHeaderSize = 4 + 4 + 1; // 9 bytes before text length

            if (bytes.Length < headerSize)
            {
                throw new FormatException(string.Format("UP binary DATA too short: {0} bytes (need at least {1} for header).", bytes.Length, headerSize));
            }

            int offset = 0;
            // The count is one byte, so a message holds at most 255 records.
            byte numMessages = bytes[offset++];
            missed = BitConverter.ToUInt16(bytes, offset);
            offset += 2;
            freeBytes = BitConverter.ToUInt16(bytes, offset);
            offset += 2;
            freeSlots = bytes[offset++];

            messages = new List<PrintfMessage>(numMessages);

            for (int i = 0; i < numMessages; i++)
            {
                // With a 6-byte payload that claims one record, 6 + 9 + 2 > 6, so this throws
                // before any field is read past the end.
                if (offset + perMsgHeaderSize + 2 > bytes.Length) // +2 for at least the length field
                {
                    throw new FormatException(string.Format("UP binary DATA: not enough bytes for message {0} header.", i + 1));
                }

                uint timeSec = BitConverter.ToUInt32(bytes, offset);
                offset += 4;
                uint timeTick = BitConverter.ToUInt32(bytes, offset);
                offset += 4;
                byte thread = bytes[offset++];

                ushort size = BitConverter.ToUInt16(bytes, offset);
                offset += 2;

                // Checks that the declared text length fits in the remaining bytes before decoding
                // it.
                if (offset + size > bytes.Length)
                {
                    throw new FormatException(string.Format("UP binary DATA: not enough bytes for message {0} text (need {1} bytes).", i + 1, size));
                }

                // Encoding.ASCII replaces bytes above 127 with '?'.
                string text = Encoding.ASCII.GetString(bytes, offset, size);
                offset += size;

                // Any bytes after the last counted record are ignored.
                messages.Add(new PrintfMessage(timeSec, timeTick, thread, text));
            }
        }
    }

    /// <summary>
    /// Single printf record from UP push.
    /// </summary>
    public sealed class PrintfMessage
    {
        /// <summary>
        /// Seconds part of the controller timestamp (see stream.time_t).
        /// </summary>
        public uint TimeSec { get; }

        /// <summary>
        /// Ticks part of the controller timestamp (see stream.time_t).
        ///
        /// NOTE: This is NOT microseconds. The conversion to seconds is:
        ///   TimestampInSeconds = TimeSec + (TimeTick * (1.0f / CPU_FREQ))
        /// </summary>
        public uint TimeTick { get; }

        /// <summary>
        /// CRDThread that authored the message.
        /// </summary>
        public byte Thread { get; }

        /// <summary>
        /// Message body exactly as emitted by the controller (without trailing '\n').
        /// May contain \t and \r.
        /// </summary>
        public string Message { get; }

        internal PrintfMessage(uint timeSec, uint timeTick, byte thread, string message)
        {
            TimeSec = timeSec;
            TimeTick = timeTick;
            Thread = thread;
            // A null message is stored as an empty string.
            Message = message ?? string.Empty;
        }
    }
}
