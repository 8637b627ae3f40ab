/*
 * Checks whether FW and FPGA versions fit together before a download. A lazily created singleton
 * reads two embedded XML resources into rule lists, one per download direction. The two Verify
 * methods find the first rule that matches the product and the new version. If the current
 * counterpart version is below that rule's minimum, they throw ArgumentException with a readable
 * message. A separate static check limits Ethernet downloads to one subnet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyvaZo.Shared;
using SyvaZo.Services;

namespace SyvaZo.InternalServices
{
    internal class FwFpgaMatchDB
    {
        /// <summary>
        /// One rule: for Product, any new version from Start to End inclusive needs the
        /// controller's counterpart version to be at least MinVer.
        /// </summary>
        private class FwFpgaRestrain
        {
            public int Product { get; }
            public Version Start { get; }
            public Version End { get; }
            public Version MinVer { get; }

            public FwFpgaRestrain(int product, Version start, Version end, Version minVer)
            {
                Product = product;
                Start = start;
                End = end;
                MinVer = minVer;
            }
        }

        /// <summary>
        /// Checked when FW is downloaded: the minimum FPGA needed for a FW range.
        /// </summary>
        private readonly List<FwFpgaRestrain> _MinFpgaForFW = new List<FwFpgaRestrain>();
        /// <summary>
        /// Checked when FPGA is downloaded: the minimum FW needed for an FPGA range.
        /// </summary>
        private readonly List<FwFpgaRestrain> _MinFwForFPGA = new List<FwFpgaRestrain>();

        /// <summary>
        /// Lazy's default mode runs the constructor once across threads, so both resources are read
        /// only on first use.
        /// </summary>
        private static readonly Lazy<FwFpgaMatchDB> _Lazy = new Lazy<FwFpgaMatchDB>(() => new FwFpgaMatchDB());

        public static FwFpgaMatchDB Instance => _Lazy.Value;

        private FwFpgaMatchDB()
        {
            ReadRestrainFile(Resource1.MinFPGAForFW, _MinFpgaForFW);
            ReadRestrainFile(Resource1.MinFWForFPGA, _MinFwForFPGA);
        }

        // throws if the new FW is not compatible with the existing FPGA (and doesn't allow to proceed downloading it)
        public void VerifyExistingFpgaSupportsNewFw(int product, Version fwVersionToFlash, Version controllerFpgaVer)
        {
            // A null result means no rule blocks the download, including when the lists are empty
            // because the resources failed to load.
            Version minFpgaVer = GetMinRequiredVersionIfExists(product, fwVersionToFlash, controllerFpgaVer, _MinFpgaForFW);
            if (minFpgaVer != null)
            {
                throw new ArgumentException($"The FPGA version at the controller is: {controllerFpgaVer}" +
                                            $"\nThe FW to be downloaded requires FPGA version of: {minFpgaVer} (or higher).\n" +
                                            "Please first download a suitable FPGA (contact Cynevex if necessary).\n" +
                                            "Download FW process is aborted.");
            }
        }

        // throws if the new FPGA is not compatible with the existing FW (and doesn't allow to proceed downloading it)
        public void VerifyExistingFwSupportsNewFpga(int product, string fpgaVersionToFlash, Version controllerFwVer)
        {
            // An FPGA version string that cannot be parsed skips the check and lets the download
            // go ahead.
            if (!Version.TryParse(fpgaVersionToFlash, out Version toBeVer))
                return;

            Version minFwVer = GetMinRequiredVersionIfExists(product, toBeVer, controllerFwVer, _MinFwForFPGA);
            if (minFwVer != null)
            {
                throw new ArgumentException($"The FW version at the controller is: {controllerFwVer}" +
                                            $"\nThe FPGA to be downloaded requires FW version of: {minFwVer} (or higher).\n" +
                                            "Please first download a suitable FW (contact Cynevex if necessary).\n" +
                                            "Download FPGA process is aborted.");

            }
        }

        // validate the restrain conditions if the new Ver is between Start+End restraint versions, and the currVer isn't greater that the MinVer (required).
        // if both conditions are true - return the minimum version that is required
        private Version GetMinRequiredVersionIfExists(int product, Version newVer, Version currVer, List<FwFpgaRestrain> restrains)
        {
            // Rules are tested in file order, and the first match wins. For example, a rule for
            // product 5 with range 1.0–2.0 and minimum 3.1 returns 3.1 for new 1.5 and current
            // 3.0, but null for current 3.1.
            foreach (FwFpgaRestrain r in restrains)
            {
                if (r.Product == product && newVer >= r.Start && newVer <= r.End && currVer < r.MinVer)
                    return r.MinVer;
            }
            return null;
        }

        private void ReadRestrainFile(string restrainsData, List<FwFpgaRestrain> target)
        {
            string fileName = "";
            try
            {
                // The resource text is written to a temp file because XmlHandler is built from a
                // file path.
                fileName = Path.GetTempFileName();
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    writer.Write(restrainsData);
                }

                XmlHandler db = new XmlHandler(fileName);
                var xmlArr = db.GetXmlNodeByName("/RestrainsList/Restrain");

                // An empty rule list is treated like any other read error: the catch below
                // swallows it.
                if (xmlArr.Count == 0)
                    throw new Exception("InvlidFileData");

                foreach (System.Xml.XmlNode restrainNode in xmlArr)
                {
                    Dictionary<string, string> valDict = restrainNode.ChildNodes.Cast<System.Xml.XmlNode>().
                                ToDictionary(node => node.Name, node => node.InnerText);

                    string endVerStr = valDict["EndVersion"];
                    // An EndVersion of "-1" means the range has no upper end. It is mapped to a
                    // version larger than any real one.
                    Version endVer = endVerStr == "-1" ? new Version(int.MaxValue, int.MaxValue, int.MaxValue) :
                                                            Version.Parse(endVerStr);
                    // A missing element or a bad number throws and stops loading. Rules added
                    // before the failure remain in the list.
                    target.Add(new FwFpgaRestrain(
                        int.Parse(valDict["ProductID"]),
                        Version.Parse(valDict["StartVersion"]),
                        endVer,
                        Version.Parse(valDict["MinVersion"])));
                }
            }
            catch (Exception)
            {
                // if there's an error reading the file, then just allow the download
            }

            try
            {
                // Failures to delete the temp file are ignored.
                File.Delete(fileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an empty string when the download is allowed, otherwise the message to show.
        /// Only Ethernet connections to controllers that are neither AGM800 nor EC are checked.
        /// Their first three IP fields must equal those of ET_IP_Default.
        /// </summary>
        internal static string IsSubnetValidForFwFpgaDL(ConnectionData cd)
        {
            // Download FW/FPGA to a controller may be very disruptive (due to broken FW) if Ethernet+very large timeout/Polling mode,
            // so only in the cases where we're sure it's a lower ETHERNET timeout - allow FW/FPGA download (otherwise - disallow!)
            if (!cd.IsAGM800 && !cd.IsEC && cd.CommChannelType == ChannelType.Ethernet &&
                !cd.ET_IP_Str.StartsWith(ConnectionData.ET_IP_DefaultSubnet + "."))
            {
                return $"FW Download is only allowed over '{ConnectionData.ET_IP_DefaultSubnet}' subnet. " +
                        "Please modify the Ethernet adapter and controller settings accordingly, and retry the FW download.";
            }
            return "";
        }
    }
}
