/*
 * What a firmware file says about itself, for the two downloaders (AACommDownloadFW and
 * SyvaZoDownloadFW). The constructor tells the file's target from its content: on an EtherCAT
 * product a binary file is the ESI image and an Intel HEX file is the communication module's
 * firmware; any other file is the controller's own firmware (Targets.Legacy), which must carry the
 * identity block that SyvaZoBinFwInfo reads. A binary image holds the block as bytes; a text file
 * holds it on one line as hex, in 16-bit words written high digit first, low word first (as
 * HelperMethods.GetValueAtIndex reads a value). A file without the block throws, so for a legacy
 * file the downloaders go on without this object. ValidateFwFiles checks the file's product and its
 * version file, VerifyCurrents the current ratings against the controller's.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyvaZo.Extensions
{
    public class AACommFwInfo
    {
        public enum Targets
        {
            Legacy,
            EC_CM,
            EC_ESI
        }

        /// <summary>
        /// SyvaZoBinFwInfo's identity marker, "AKRB" then "TNDI", as it reads in a text file: two
        /// values, each low word first.
        /// </summary>
        private const string IdentityMarkerHex = "4B4142524E544944";
        /// <summary>
        /// Intel HEX records carry this many data bytes in Convert_ESI_BinToHex.
        /// </summary>
        private const int HexRecordSize = 16;

        /// <summary>
        /// Null for the EC_CM and EC_ESI targets, whose files carry no identity block.
        /// </summary>
        private readonly SyvaZoBinFwInfo _Identity;
        private readonly string _FwDataFile;

        public Targets Target { get; }

        /// <summary>
        /// True when the identity block ends with its check value; only then are the product,
        /// the version and the current ratings known.
        /// </summary>
        public bool DataValid => _Identity != null && _Identity.DataValid;

        /// <summary>
        /// Identity items 2 to 6 (major, minor, patch, owner, subversion) in the form the
        /// controller's own version takes; null unless DataValid.
        /// </summary>
        public Version FwSystemVersion => DataValid ?
            ControllerIdentityVersions.BuildSystemVersion(_Identity.IdentityData.GetRange(2, ControllerIdentityVersions.NumOfVersionItems).ToArray()) : null;

        /// <summary>
        /// Throws if the file can't be read, or if a file for the controller's own firmware has no
        /// identity block.
        /// </summary>
        public AACommFwInfo(string fwDataFile, ConnectionData connData)
        {
            _FwDataFile = fwDataFile;
            byte[] data = File.ReadAllBytes(fwDataFile);
            bool isText = Array.IndexOf(data, (byte)0) < 0;
            string[] lines = isText ? File.ReadAllLines(fwDataFile) : null;

            if (connData.IsEC && !isText)
            {
                Target = Targets.EC_ESI;
                return;
            }
            if (connData.IsEC && lines.Length > 0 && lines.All(line => line.StartsWith(":")))
            {
                Target = Targets.EC_CM;
                return;
            }

            Target = Targets.Legacy;
            _Identity = isText ? ReadTextIdentity(lines) : new SyvaZoBinFwInfo(data);
            if (_Identity == null || _Identity.IdentityMarkerOffset < 0)
                throw new InvalidDataException("No FW identity data in " + Path.GetFileName(fwDataFile));
        }

        /// <summary>
        /// The file must be built for the connection's controller type, and the version file's
        /// "MD5:" line (HelperMethods.CalculateFileMD5 of the data file) must match it.
        /// </summary>
        public void ValidateFwFiles(ConnectionData connData, string verFile)
        {
            if (DataValid && _Identity.ProductType != connData.ControllerType)
                throw new ArgumentException("Selected FW file is intended for '" + ProductTypes.IdToName(_Identity.ProductType) +
                                            "' but attempted to flash '" + ProductTypes.IdToName(connData.ControllerType) + "'");

            // Lines are "Key: value"; only the last "MD5:" counts, other lines and "//" comments
            // are skipped.
            string md5 = File.ReadAllLines(verFile).Select(line => line.Trim())
                             .Where(line => line.StartsWith("MD5:")).Select(line => line.Substring(4).Trim()).LastOrDefault();
            if (string.IsNullOrEmpty(md5))
                throw new ArgumentException("Missing MD5 in 'version' file");
            if (!string.Equals(md5, HelperMethods.CalculateFileMD5(_FwDataFile), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("FW file doesn't match its 'version' file (MD5)");
        }

        /// <summary>
        /// Connects silently on connData, reads the controller's continuous and peak current
        /// ratings (identity items 9 and 10) and disconnects; they must equal the file's.
        /// </summary>
        public void VerifyCurrents(CommAPI api, ConnectionData connData)
        {
            if (!DataValid)
                throw new InvalidDataException("FW file holds no current ratings");

            ConnectResult res = api.ConnectSilent(connData);
            if (res != ConnectResult.Success)
                throw new Exception($"Open connection failed: {res}");
            try
            {
                int cont = ReadIdentityItem(api, 9);
                int peak = ReadIdentityItem(api, 10);
                if (cont != _Identity.MaxContCL || peak != _Identity.MaxPeakCL)
                    throw new ArgumentException($"Selected FW file is intended for currents {_Identity.MaxContCL}/{_Identity.MaxPeakCL} " +
                                                $"(continuous/peak) but the controller's are {cont}/{peak}");
            }
            finally
            {
                api.Disconnect();
            }
        }

        /// <summary>
        /// The ESI image as Intel HEX lines: data records of 16 bytes, an extended linear address
        /// record before each 64 KB past the first, and the end-of-file record.
        /// </summary>
        public IEnumerable<string> Convert_ESI_BinToHex(string esiFile)
        {
            byte[] data = File.ReadAllBytes(esiFile);
            for (int pos = 0; pos < data.Length; pos += HexRecordSize)
            {
                if (pos > 0 && (pos & 0xFFFF) == 0)
                    yield return HexRecord(0, 4, new[] { (byte)(pos >> 24), (byte)(pos >> 16) });
                yield return HexRecord(pos & 0xFFFF, 0, data.Skip(pos).Take(HexRecordSize).ToArray());
            }
            yield return HexRecord(0, 1, new byte[0]);
        }

        /// <summary>
        /// ":" + count, address, type and data as hex pairs, then the two's complement of their
        /// sum.
        /// </summary>
        private static string HexRecord(int address, byte type, byte[] data)
        {
            byte[] record = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
            byte checksum = (byte)-record.Sum(b => b);
            return ":" + BitConverter.ToString(record.Concat(new[] { checksum }).ToArray()).Replace("-", "");
        }

        /// <summary>
        /// The first line holding the marker, from the marker on, turned back into the bytes it
        /// stands for; null if no line holds it. A digit that isn't hex throws.
        /// </summary>
        private static SyvaZoBinFwInfo ReadTextIdentity(string[] lines)
        {
            foreach (string line in lines)
            {
                int at = line.IndexOf(IdentityMarkerHex, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                    continue;

                List<byte> bytes = new List<byte>();
                for (int i = at; i + 4 <= line.Length; i += 4)
                {
                    int word = Convert.ToInt32(line.Substring(i, 4), 16);
                    bytes.Add((byte)word);
                    bytes.Add((byte)(word >> 8));
                }
                return new SyvaZoBinFwInfo(bytes.ToArray());
            }
            return null;
        }

        private static int ReadIdentityItem(CommAPI api, int item)
        {
            AACommEventArgs e = api.SendReceive(new SyvaZoMessage($"AIdentity[{item}]"));
            if (e.IsError || !int.TryParse(e.MsgReceived, out int value))
                throw new Exception("Failed reading controller current ratings: " + e.MsgReceived);
            return value;
        }
    }
}
