/*
 * Splits a raw push message into its ASCII header fields and the bytes that follow, and chooses
 * the concrete message type from SOURCE. Parse is the entry point: PeekSource reads only SOURCE,
 * the chosen subclass constructor runs this base constructor, which parses the full envelope
 * again, and the subclass then decodes BinaryData. Any exception along that chain becomes a
 * SyvaZoPushMsgError rather than propagating. The header ends at the first '.' after the first
 * ','; every byte after it is payload.
 */
using System;
using System.Globalization;
using System.Text;

namespace SyvaZo.Services.PushData
{
    /// <summary>
    /// Base class for push messages.
    ///
    /// Envelope format (mandatory):
    ///   VERSION_PUSH.SOURCE,VERSION_DATA.PUP_DATA
    /// Where:
    ///   - VERSION_PUSH is int pushType in-protocol.
    ///   - SOURCE is int source family (1=UP, ...)
    ///   - VERSION_DATA is int dataType
    ///   - PUP_DATA is the raw payload following the header.
    /// </summary>
    public abstract class SyvaZoPushMsgBase
    {
        public int ProtocolVersion { get; }
        public PushSources Source { get; }
        public int DataVersion { get; }

        /// <summary>
        /// ASCII full message. Null when a payload is present, empty when there is none.
        /// </summary>
        public string FullMessage { get; }

        /// <summary>
        /// Raw binary PUP_DATA payload bytes (starting immediately after the comma/dot header).
        /// Null when there is no payload.
        /// </summary>
        public byte[] BinaryData { get; }

        protected SyvaZoPushMsgBase(byte[] raw)
        {
            // An empty array is reported with the same ArgumentNullException as null.
            if (raw == null || raw.Length == 0)
            {
                throw new ArgumentNullException(nameof(raw));
            }

            int pv;
            PushSources src;
            int dv;
            string asciiData;
            byte[] payload;

            // Throws FormatException or NotSupportedException on a bad envelope, so a subclass
            // constructor never runs on a malformed header.
            ParseEnvelope(raw, out pv, out src, out dv, out asciiData, out payload);

            ProtocolVersion = pv;
            Source = src;
            DataVersion = dv;
            FullMessage = asciiData;
            BinaryData = payload;
        }

        /// <summary>
        /// Sets the fields directly, without any payload.
        /// </summary>
        protected SyvaZoPushMsgBase(int protocolVersion, PushSources source, int dataVersion, string fullMessage)
        {
            ProtocolVersion = protocolVersion;
            Source = source;
            DataVersion = dataVersion;
            FullMessage = fullMessage;
            BinaryData = null;
        }

        /// <summary>
        /// Best-effort parser: returns an error message object when parsing fails.
        /// </summary>
        public static SyvaZoPushMsgBase Parse(byte[] raw)
        {
            try
            {
                // Only SOURCE is read here; the rest of the header is validated in the subclass
                // constructor.
                PushSources src = PeekSource(raw);
                switch (src)
                {
                    case PushSources.UserProgram:
                        return new SyvaZoPushMsgUP(raw);

                    default:
                        // A source that is defined in PushSources but not handled here also ends
                        // up as an error object.
                        throw new NotSupportedException(string.Format("Unsupported push SOURCE: {0} ({1}).", (int)src, src));
                }
            }
            catch (Exception ex)
            {
                // The error constructor only assigns fields, so Parse always returns an object,
                // even for null input.
                return new SyvaZoPushMsgError(raw, ex);
            }
        }

        private static PushSources PeekSource(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
            {
                throw new ArgumentNullException(nameof(raw));
            }

            int headerEnd = FindHeaderEnd(raw);
            if (headerEnd < 0)
            {
                throw new FormatException("Invalid push message: cannot find header end.");
            }

            string header = Encoding.ASCII.GetString(raw, 0, headerEnd); // ends with '.'
            int comma = header.IndexOf(',');
            // A comma at position 0 means the VERSION_PUSH.SOURCE part is empty.
            if (comma <= 0)
            {
                throw new FormatException("Invalid push message: missing comma delimiter.");
            }

            string left = header.Substring(0, comma).Trim();
            int leftDot = left.IndexOf('.');
            // "2.1" is accepted, while ".1", "2." and "21" are rejected.
            if (leftDot <= 0 || leftDot == left.Length - 1)
            {
                throw new FormatException("Invalid push message: left side must be VERSION_PUSH.SOURCE.");
            }

            string sourceStr = left.Substring(leftDot + 1).Trim();
            int srcInt;
            // NumberStyles.Integer allows a leading sign and surrounding whitespace; invariant
            // culture keeps parsing independent of the host locale.
            if (!int.TryParse(sourceStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out srcInt))
            {
                throw new FormatException("Invalid SOURCE integer: '" + sourceStr + "'.");
            }

            // The value must be a named member of PushSources.
            if (!Enum.IsDefined(typeof(PushSources), srcInt))
            {
                throw new NotSupportedException(string.Format("Unsupported push SOURCE value: {0}.", srcInt));
            }

            return (PushSources)srcInt;
        }

        /// <summary>
        /// Bytes "2.1,3." followed by 4 more bytes give protocolVersion 2, source 1 if that value
        /// is defined in PushSources, dataVersion 3, a header end of 6, a 4-byte binaryData and a
        /// null asciiData. With nothing after the dot, binaryData is null and asciiData is empty.
        /// </summary>
        protected static void ParseEnvelope(byte[] raw, out int protocolVersion, out PushSources source, out int dataVersion, out string asciiData, out byte[] binaryData)
        {
            if (raw == null || raw.Length == 0)
            {
                throw new FormatException("Empty push message.");
            }

            // Find the header terminator '.' after the comma.
            int headerEnd = FindHeaderEnd(raw);
            if (headerEnd < 0)
            {
                throw new FormatException("Invalid push message: cannot find header end.");
            }

            string header = Encoding.ASCII.GetString(raw, 0, headerEnd); // ends with '.'
            int comma = header.IndexOf(',');
            if (comma <= 0)
            {
                throw new FormatException("Invalid push message: expected 'VERSION_PUSH.SOURCE,VERSION_DATA.'");
            }

            string left = header.Substring(0, comma).Trim();
            // The right part keeps the closing dot, because the header string includes it.
            string right = header.Substring(comma + 1).Trim();

            int leftDot = left.IndexOf('.');
            if (leftDot <= 0 || leftDot == left.Length - 1)
            {
                throw new FormatException("Invalid push message: left side must be VERSION_PUSH.SOURCE.");
            }

            protocolVersion = ParseIntStrict(left.Substring(0, leftDot), "VERSION_PUSH");
            int srcInt = ParseIntStrict(left.Substring(leftDot + 1), "SOURCE");

            if (!Enum.IsDefined(typeof(PushSources), srcInt))
            {
                throw new NotSupportedException(string.Format("Unsupported push SOURCE value: {0}.", srcInt));
            }
            source = (PushSources)srcInt;

            // VERSION_DATA.  (dot included).
            int rightDot = right.IndexOf('.');
            if (rightDot < 0)
            {
                throw new FormatException("Invalid push message: right side must be VERSION_DATA.");
            }
            dataVersion = ParseIntStrict(right.Substring(0, rightDot), "VERSION_DATA");

            // There is no length field, so the payload runs from just past the dot to the end of
            // the array.
            int payloadLen = raw.Length - headerEnd;
            if (payloadLen > 0)
            {
                binaryData = new byte[payloadLen];
                Array.Copy(raw, headerEnd, binaryData, 0, payloadLen);
                asciiData = null;
            }
            else
            {
                binaryData = null;
                asciiData = string.Empty;
            }
        }

        /// <summary>
        /// Returns the index just past the first '.' that follows the first ','. For "2.1,3.xyz",
        /// the comma is at 3 and the dot at 5, so it returns 6. A dot before the comma belongs to
        /// the left side and is skipped. Returns -1 when either character is missing.
        /// </summary>
        private static int FindHeaderEnd(byte[] raw)
        {
            // Look for first ',' then next '.'.
            // Header bytes are ASCII per spec.
            int comma = -1;
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == (byte)',')
                {
                    comma = i;
                    break;
                }
            }
            if (comma < 0)
            {
                return -1;
            }

            for (int i = comma + 1; i < raw.Length; i++)
            {
                if (raw[i] == (byte)'.')
                {
                    return i + 1; // include dot
                }
            }
            return -1;
        }

        private static int ParseIntStrict(string s, string fieldName)
        {
            // Null is treated as empty text, which then fails to parse.
            s = (s ?? "").Trim();
            int v;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
            {
                throw new FormatException("Invalid " + fieldName + " integer: '" + s + "'.");
            }
            return v;
        }
    }
}
