/*
 * Static helpers for reading firmware images. FindMarker scans a buffer for an 8-byte pattern made
 * of a signature followed by a marker type. The index it returns is the marker start that
 * ReadMarkerHeader expects. ReadMarkerHeader then reads the version and size fields that follow
 * the pattern. GetValueAtIndex decodes identity values from hex text, and
 * InitializeInvalidIdentityData pads identity lists with -1. The remaining helpers hash a whole
 * file and check firmware type names by prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SyvaZo.Extensions
{
    internal static class HelperMethods
    {
        /// <summary>
        /// Calculate MD5 hash for a file
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        /// <returns>MD5 hash string with dashes (e.g., "01-23-45-67")</returns>
        public static string CalculateFileMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    // A 16-byte digest becomes 47 characters: uppercase hex pairs joined by
                    // dashes.
                    return BitConverter.ToString(hash);
                }
            }
        }

        /// <summary>
        /// Read marker header and validate version
        /// </summary>
        /// <param name="data">Data containing the marker</param>
        /// <param name="markerOffset">Index of the marker start (at signature)</param>
        /// <returns>Tuple containing version and marker size</returns>
        public static (uint version, uint markerSize) ReadMarkerHeader(byte[] data, int markerOffset)
        {
            // Both fields are read in machine byte order, at offsets 8 and 12 from the marker
            // start, so the buffer must hold at least 16 bytes from markerOffset or BitConverter
            // throws.
            uint version = BitConverter.ToUInt32(data, markerOffset + 8);
            uint markerSize = BitConverter.ToUInt32(data, markerOffset + 12);

            // Only version 1 passes, so the returned version is always 1; markerSize is returned
            // unchecked.
            if (version != 1u)
            {
                throw new InvalidDataException($"Unsupported marker version {version} (expected version 1)");
            }

            return (version, markerSize);
        }

        /// <summary>
        /// Initialize identity data list with invalid values
        /// </summary>
        /// <param name="identityData">List to initialize</param>
        /// <param name="numValues">Number of invalid values to add</param>
        public static void InitializeInvalidIdentityData(List<int> identityData, int numValues)
        {
            // Appends to the existing contents; a numValues of zero or less adds nothing.
            for (int i = 0; i < numValues; i++)
            {
                identityData.Add(-1);
            }
        }

        /// <summary>
        /// Parse hex string to integer at given index
        /// </summary>
        /// <param name="line">Hex string line</param>
        /// <param name="idx">Starting index</param>
        /// <returns>Parsed integer value</returns>
        public static int GetValueAtIndex(string line, int idx)
        {
            // Reads 8 characters from idx and swaps the two 4-character halves, e.g. "12345678"
            // becomes "56781234", which parses to 0x56781234; a line shorter than idx + 8 makes
            // Substring throw.
            string valueStr = line.Substring(idx + 4, 4) + line.Substring(idx, 4);
            if (!int.TryParse(valueStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            {
                throw new Exception("Invalid FW identity data: " + valueStr);
            }
            return value;
        }

        /// <summary>
        /// Validate if a string matches known AGM800 type patterns
        /// </summary>
        /// <param name="typeString">FW type string to validate</param>
        /// <returns>True if string matches AGM800 patterns</returns>
        public static bool IsValidAGM800TypeString(string typeString)
        {
            if (string.IsNullOrEmpty(typeString))
                return false;

            // Known valid patterns for AGM800 FW type strings
            string[] validPatterns = {
                "AGM800",
                "CiG1-MAS02",
                "MAS02"
            };

            foreach (string pattern in validPatterns)
            {
                // Case-insensitive prefix match, so "mas02-x" is accepted while "xMAS02" is not.
                if (typeString.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Find marker by searching for signature + marker type combination
        /// </summary>
        /// <param name="data">Buffer to search in</param>
        /// <param name="signature">Signature to find</param>
        /// <param name="markerType">Marker type to find</param>
        /// <param name="headerSize">Header size for search optimization</param>
        /// <returns>Index of marker start, or -1 if not found</returns>
        public static int FindMarker(byte[] data, byte[] signature, byte[] markerType, int headerSize)
        {
            // Only the first 4 bytes of signature and markerType are used, so each must have at
            // least 4 bytes.
            byte[] target = new byte[8];
            Array.Copy(signature, 0, target, 0, 4);
            Array.Copy(markerType, 0, target, 4, 4);

            // Optimization: if data is larger than header, stop searching after (data.Length - headerSize)
            int searchLimit = data.Length - headerSize;
            int i = 0;

            while (i <= searchLimit)
            {
                // Jumps to the next occurrence of the first pattern byte within the range i to
                // searchLimit.
                int idx = Array.IndexOf(data, target[0], i, searchLimit - i + 1);
                if (idx < 0)
                    return -1;

                bool match = true;
                for (int j = 1; j < target.Length; j++)
                {
                    if (data[idx + j] != target[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                    return idx;

                // Moving only one past the candidate keeps overlapping matches findable.
                i = idx + 1;
            }

            return -1;
        }
    }
}
