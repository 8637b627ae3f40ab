/*
 * Holds the bytes that failed to parse, together with the exception raised, and gives a short text
 * description of both; its header fields are fixed at -1 and Unknown.
 */
using System;

namespace SyvaZo.Services.PushData
{
    /// <summary>
    /// Represents a push message that could NOT be parsed into a known message type.
    /// Keeps raw bytes for later inspection and never throws on debugger display.
    /// </summary>
    public sealed class SyvaZoPushMsgError : SyvaZoPushMsgBase
    {
        /// <summary>
        /// Raw bytes that failed to parse (no header/envelope parsing guaranteed).
        /// </summary>
        public byte[] RawBytes { get; }

        /// <summary>
        /// Original parse or framing exception.
        /// </summary>
        public Exception Error { get; }

        /// <summary>
        /// RawBytes is stored exactly as given, which may be null.
        /// </summary>
        internal SyvaZoPushMsgError(byte[] raw, Exception error)
            : base(protocolVersion: -1, source: PushSources.Unknown, dataVersion: -1, fullMessage: null)
        {
            RawBytes = raw;
            Error = error;
        }

        public override string ToString()
        {
            // Shows at most the first 32 bytes as hex pairs. A 100-byte input gives "[100 bytes: "
            // followed by 32 hex pairs and "...]".
            string rawInfo = RawBytes == null || RawBytes.Length == 0
                ? "[empty]"
                : string.Format("[{0} bytes: {1}...]", RawBytes.Length, BitConverter.ToString(RawBytes, 0, Math.Min(32, RawBytes.Length)));

            return "Push message parse error: " + (Error?.Message ?? "Unknown error") + "\nRaw: " + rawInfo;
        }
    }
}
