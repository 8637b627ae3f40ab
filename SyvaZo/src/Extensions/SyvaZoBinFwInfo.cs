/*
 * Reads product and version data from a firmware image by locating two tagged sections: one of 32
 * 32-bit identity values and one of four fixed-width text fields. Both constructors go through
 * ParseBinaryData, which seeds the identity list with -1. For each section it asks HelperMethods
 * for the marker offset and header, checks the declared size and bounds, and copies the payload. A
 * failure in either section is swallowed and leaves its defaults. DataValid becomes true only when
 * the last identity value equals the end marker, and every named property returns -1 or null until
 * then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyvaZo.Extensions
{
    /// <summary>
    /// Parser for SyvaZo binary firmware files containing product and version information.
    /// Reads and validates marked sections in the binary file structure.
    /// </summary>
    public class SyvaZoBinFwInfo
    {
        // ===== CONSTANTS =====
        /// <summary>Size of marker header in bytes</summary>
        private const int MARKER_HEADER_SIZE = 16;

        /// <summary>Number of 32-bit identity values expected</summary>
        private const int NUM_IDENTITY_VALUES = 32;

        /// <summary>Number of version strings expected</summary>
        private const int NUM_VERSION_STRINGS = 4;

        /// <summary>Maximum size of each version string in bytes</summary>
        private const int VERSION_STRING_SIZE = 64;

        /// <summary>Magic value indicating end of identity data</summary>
        private const int MAGIC_END_VALUE = unchecked((int)0x12345678);

        /// <summary>Index in identity array for data version</summary>
        private const int IDX_DATA_VERSION = 0;

        /// <summary>Index in identity array for product type</summary>
        private const int IDX_PRODUCT_TYPE = 1;

        // Detailed firmware version indices
        /// <summary>Index for firmware major version</summary>
        private const int IDX_FW_MAJOR = 2;

        /// <summary>Index for firmware minor version</summary>
        private const int IDX_FW_MINOR = 3;

        /// <summary>Index for firmware patch version</summary>
        private const int IDX_FW_PATCH = 4;

        /// <summary>Index for firmware owner</summary>
        private const int IDX_FW_OWNER = 5;

        /// <summary>Index for firmware subversion</summary>
        private const int IDX_FW_SUBVERSION = 6;

        /// <summary>Index for max continuous closed-loop parameter</summary>
        private const int IDX_CONT_CL_MAX = 7;

        /// <summary>Index for max peak closed-loop parameter</summary>
        private const int IDX_PEAK_CL_MAX = 8;

        /// <summary>Index for number of axes</summary>
        private const int IDX_NUM_AXES = 9;
        /// <summary>
        /// Indices 10 to 16 and 18 to 30 have no property of their own but can still be read from
        /// IdentityData.
        /// </summary>
        private const int IDX_FULL_SCALE = 17;

        /// <summary>Index for magic end marker</summary>
        private const int IDX_MAGIC_END = 31;

        /// <summary>Marker signature bytes "AKRB"</summary>
        private static readonly byte[] MARKER_SIGNATURE = { 0x41, 0x4B, 0x52, 0x42 }; // "AKRB"

        /// <summary>Identity marker type bytes "TNDI"</summary>
        private static readonly byte[] MARKER_TYPE_IDENTITY = { 0x54, 0x4E, 0x44, 0x49 }; // "TNDI"

        /// <summary>Version marker type bytes "SREV"</summary>
        private static readonly byte[] MARKER_TYPE_VERSION = { 0x53, 0x52, 0x45, 0x56 }; // "SREV"

        // ===== PUBLIC PROPERTIES =====
        /// <summary>
        /// Gets whether the parsed data was successfully validated
        /// </summary>
        public bool DataValid { get; private set; }
        /// <summary>
        /// Returns -1 unless the identity section validated; a stored value of -1 cannot be told
        /// apart from that default.
        /// </summary>
        public int ProductType
        {
            get
            {
                if (!DataValid || IdentityData.Count <= IDX_PRODUCT_TYPE)
                    return -1;
                return IdentityData[IDX_PRODUCT_TYPE];
            }
        }

        /// <summary>
        /// Gets firmware version as "major.minor.patch.owner-subversion" format
        /// </summary>
        public string FwVersion
        {
            get
            {
                // Returns null until the end-marker check has passed.
                if (!DataValid || IdentityData.Count < IDX_FW_SUBVERSION + 1)
                    return null;

                var major = IdentityData[IDX_FW_MAJOR];
                var minor = IdentityData[IDX_FW_MINOR];
                var patch = IdentityData[IDX_FW_PATCH];
                var owner = IdentityData[IDX_FW_OWNER];
                var subVer = IdentityData[IDX_FW_SUBVERSION];

                return $"{major}.{minor}.{patch}.{owner}-{subVer}";
            }
        }

        /// <summary>
        /// Gets max continuous closed-loop parameter
        /// </summary>
        public int MaxContCL
        {
            get
            {
                if (!DataValid || IdentityData.Count <= IDX_CONT_CL_MAX)
                    return -1;
                return IdentityData[IDX_CONT_CL_MAX];
            }
        }

        /// <summary>
        /// Gets max peak closed-loop parameter
        /// </summary>
        public int MaxPeakCL
        {
            get
            {
                if (!DataValid || IdentityData.Count <= IDX_PEAK_CL_MAX)
                    return -1;
                return IdentityData[IDX_PEAK_CL_MAX];
            }
        }

        /// <summary>
        /// Gets number of axes
        /// </summary>
        public int NumOfAxes
        {
            get
            {
                if (!DataValid || IdentityData.Count <= IDX_NUM_AXES)
                    return -1;
                return IdentityData[IDX_NUM_AXES];
            }
        }

        /// <summary>
        /// Gets full scale value
        /// </summary>
        public int FullScaleMa
        {
            get
            {
                if (!DataValid || IdentityData.Count <= IDX_FULL_SCALE)
                    return -1;
                // Uses the same -1 default as the other integer properties.
                return IdentityData[IDX_FULL_SCALE];
            }
        }

        /// <summary>
        /// Gets list of parsed identity data values
        /// </summary>
        public List<int> IdentityData { get; } = new List<int>();

        /// <summary>
        /// Gets list of parsed version strings (expected 4)
        /// </summary>
        public List<string> VersionStrings { get; } = new List<string>();

        /// <summary>
        /// Gets byte offset of identity marker in file (-1 if not found)
        /// </summary>
        public int IdentityMarkerOffset { get; private set; } = -1;

        /// <summary>
        /// Gets byte offset of version marker in file (-1 if not found)
        /// </summary>
        public int VersionMarkerOffset { get; private set; } = -1;

        // ===== CONSTRUCTORS =====
        /// <summary>
        /// Constructs parser from file path.
        /// Reads binary file and parses identity/version data.
        /// </summary>
        /// <param name="binFilePath">Path to binary file</param>
        /// <exception cref="ArgumentException">If file not found</exception>
        public SyvaZoBinFwInfo(string binFilePath)
        {
            // Only existence is checked; read errors from File.ReadAllBytes propagate, and an
            // empty file is parsed instead of rejected as in the byte-array constructor.
            if (!File.Exists(binFilePath))
                throw new ArgumentException($"Binary file not found: {binFilePath}");

            var binData = File.ReadAllBytes(binFilePath);
            ParseBinaryData(binData);
        }

        /// <summary>
        /// Constructs parser from byte array.
        /// Useful for in-memory processing without file I/O.
        /// </summary>
        /// <param name="data">Binary firmware data</param>
        /// <exception cref="ArgumentException">If data is null or empty</exception>
        public SyvaZoBinFwInfo(byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("Binary data cannot be null or empty");

            ParseBinaryData(data);
        }

        // ===== PRIVATE PARSING METHODS =====
        /// <summary>
        /// Parses binary firmware data to extract identity and version information.
        /// Searches for marked sections (identity, version) and extracts embedded data.
        /// </summary>
        /// <param name="data">Binary firmware data</param>
        private void ParseBinaryData(byte[] data)
        {
            // Prepare identity data array with default values
            for (int i = 0; i < NUM_IDENTITY_VALUES; i++)
            {
                // Seeding 32 entries keeps every index valid even when the identity section is
                // missing or fails to parse.
                IdentityData.Add(-1);
            }

            // Search for identity marker
            IdentityMarkerOffset = HelperMethods.FindMarker(data, MARKER_SIGNATURE, MARKER_TYPE_IDENTITY, MARKER_HEADER_SIZE);
            // A negative offset means the section was not found, so its defaults stay.
            if (IdentityMarkerOffset >= 0)
            {
                try
                {
                    ExtractIdentityData(data, IdentityMarkerOffset);
                }
                catch (Exception)
                {
                    // If identity extraction fails, leave defaults
                }
            }

            // Search for version marker
            VersionMarkerOffset = HelperMethods.FindMarker(data, MARKER_SIGNATURE, MARKER_TYPE_VERSION, MARKER_HEADER_SIZE);
            // The version section is handled on its own and never affects DataValid.
            if (VersionMarkerOffset >= 0)
            {
                try
                {
                    ExtractVersionStrings(data, VersionMarkerOffset);
                }
                catch (Exception)
                {
                    // If version extraction fails, leave empty list
                }
            }
        }

        /// <summary>
        /// Extracts identity data (32 x 4-byte integers) from identity marker section.
        /// Reads from offset after marker header and validates magic value.
        /// </summary>
        /// <param name="data">Full binary data</param>
        /// <param name="markerOffset">Byte offset of identity marker</param>
        private void ExtractIdentityData(byte[] data, int markerOffset)
        {
            // Read marker header to get data size
            var header = HelperMethods.ReadMarkerHeader(data, markerOffset);
            // Item2 of the header is taken as the payload size; the payload starts
            // MARKER_HEADER_SIZE bytes after the marker offset.
            uint dataSize = header.Item2;

            // Validate size (should be NUM_IDENTITY_VALUES * 4 = 128 bytes)
            if (dataSize != NUM_IDENTITY_VALUES * 4)
            {
                // Thrown before IdentityData is cleared, so a rejected section leaves the -1
                // defaults; ParseBinaryData catches it.
                throw new InvalidDataException(
                    $"Invalid identity marker size: {dataSize} bytes (expected {NUM_IDENTITY_VALUES * 4} bytes)");
            }

            // Calculate offset to identity data
            int identityDataOffset = markerOffset + MARKER_HEADER_SIZE;
            // Example: a marker at offset 0x100 puts the payload at 0x110 to 0x18F, so the data
            // must be at least 0x190 bytes long. The int and uint sum is computed as a long and
            // cannot wrap.
            if (identityDataOffset + dataSize > data.Length)
            {
                throw new InvalidDataException(
                    $"Identity data extends beyond file (need {dataSize} bytes at offset {identityDataOffset})");
            }

            // Read 32 integers from data section
            IdentityData.Clear();
            for (int i = 0; i < NUM_IDENTITY_VALUES; i++)
            {
                // BitConverter reads in host byte order, little-endian on the usual hosts.
                int value = BitConverter.ToInt32(data, identityDataOffset + (i * 4));
                IdentityData.Add(value);
            }

            // Validate magic value at end (should match 0x12345678)
            if (IdentityData.Count == NUM_IDENTITY_VALUES &&
                IdentityData[IDX_MAGIC_END] == MAGIC_END_VALUE)
            {
                // On a mismatch IdentityData keeps the values read, but DataValid stays false, so
                // the named properties still return their defaults.
                DataValid = true;
            }
        }

        /// <summary>
        /// Extracts version strings (4 strings x 64 bytes) from version marker section.
        /// Reads from offset after marker header and null-terminates strings.
        /// </summary>
        /// <param name="data">Full binary data</param>
        /// <param name="markerOffset">Byte offset of version marker</param>
        private void ExtractVersionStrings(byte[] data, int markerOffset)
        {
            // Read marker header to get data size
            var header = HelperMethods.ReadMarkerHeader(data, markerOffset);
            uint dataSize = header.Item2;

            // Validate size (should be NUM_VERSION_STRINGS * 64 = 256 bytes)
            if (dataSize != NUM_VERSION_STRINGS * VERSION_STRING_SIZE)
            {
                // As with the identity section, throwing before Clear leaves VersionStrings empty.
                throw new InvalidDataException(
                    $"Invalid version marker size: {dataSize} bytes (expected {NUM_VERSION_STRINGS * VERSION_STRING_SIZE} bytes)");
            }

            // Calculate offset to version strings
            int versionDataOffset = markerOffset + MARKER_HEADER_SIZE;
            if (versionDataOffset + dataSize > data.Length)
            {
                throw new InvalidDataException(
                    $"Version data extends beyond file (need {dataSize} bytes at offset {versionDataOffset})");
            }

            // Extract 4 null-terminated strings
            VersionStrings.Clear();
            // Fields sit 64 bytes apart whatever their text length, so field i starts at the
            // payload offset plus i times 64.
            for (int i = 0; i < NUM_VERSION_STRINGS; i++)
            {
                int stringOffset = versionDataOffset + (i * VERSION_STRING_SIZE);
                if (stringOffset + VERSION_STRING_SIZE > data.Length)
                    break;

                // Find null terminator
                int stringLength = 0;
                // Stops at the first zero byte; a field with no zero byte yields all 64 bytes.
                for (int j = 0; j < VERSION_STRING_SIZE; j++)
                {
                    if (data[stringOffset + j] == 0)
                        break;
                    stringLength++;
                }

                // Extract string up to null terminator
                string versionStr = stringLength > 0
                    ? Encoding.ASCII.GetString(data, stringOffset, stringLength)
                    : "";

                // Encoding.ASCII turns bytes above 0x7F into '?'; an empty field still adds "", so
                // each field keeps its position in the list.
                VersionStrings.Add(versionStr);
            }
        }
    }
}
