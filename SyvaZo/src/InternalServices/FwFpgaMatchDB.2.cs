/*
 * Keeps one lazily built instance with two lists of version restraints, parsed from embedded XML
 * resource strings. Each Verify method looks up the first restraint that covers the version to be
 * flashed and finds the installed version too low. It then throws an ArgumentException that names
 * the required minimum. Parse failures are swallowed and keep only the entries added before the
 * failure, so checks against an empty list always pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyvaZo.Services;
using SyvaZo.Shared;
using static SyvaZo.Services.ConnectionData;

namespace SyvaZo.InternalServices
{
	internal class FwFpgaMatchDB
	{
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

		private static readonly Lazy<FwFpgaMatchDB> _Lazy = new Lazy<FwFpgaMatchDB>(() => new FwFpgaMatchDB());

		private readonly List<FwFpgaRestrain> _MinFpgaForFW = new List<FwFpgaRestrain>();
		private readonly List<FwFpgaRestrain> _MinFwForFPGA = new List<FwFpgaRestrain>();

		public static FwFpgaMatchDB Instance => _Lazy.Value;

		private FwFpgaMatchDB()
		{
			// One list gives the minimum FPGA for a firmware version, the other the minimum
			// firmware for an FPGA version.
			ReadRestrainFile(Resource1.MinFPGAForFW, _MinFpgaForFW);
			ReadRestrainFile(Resource1.MinFWForFPGA, _MinFwForFPGA);
		}

		public void VerifyExistingFpgaSupportsNewFw(int product, Version fwVersionToFlash, Version controllerFpgaVer)
		{
			var minVer = GetMinRequiredVersionIfExists(product, fwVersionToFlash, controllerFpgaVer, _MinFpgaForFW);
			if (minVer != null)
			{
				throw new ArgumentException($"The FPGA version at the controller is: {controllerFpgaVer}"
				                            + $"\nThe FW to be downloaded requires FPGA version of: {minVer} (or higher)."
				                            + $"\nPlease first download a suitable FPGA (contact Cynevex if necessary).\nDownload FW process is aborted.");
			}
		}

		public void VerifyExistingFwSupportsNewFpga(int product, string fpgaVersionToFlash, Version controllerFwVer)
		{
			// An FPGA version string that Version.TryParse rejects skips the check.
			if (!Version.TryParse(fpgaVersionToFlash, out var newVer))
			{
				return;
			}

			var minVer = GetMinRequiredVersionIfExists(product, newVer, controllerFwVer, _MinFwForFPGA);
			if (minVer != null)
			{
				throw new ArgumentException($"The FW version at the controller is: {controllerFwVer}"
				                            + $"\nThe FPGA to be downloaded requires FW version of: {minVer} (or higher)."
				                            + $"\nPlease first download a suitable FW (contact Cynevex if necessary).\nDownload FPGA process is aborted.");
			}
		}

		/// <summary>
		/// A restraint applies when its product matches and newVer lies in [Start, End], inclusive
		/// at both ends. Restraints that are met do not stop the scan. For example, with the
		/// restraint product 5, Start 2.0, End 2.5, MinVer 1.3, a new version 2.2 and a current
		/// version 1.1 return 1.3.
		/// </summary>
		private Version GetMinRequiredVersionIfExists(int product, Version newVer, Version currVer, List<FwFpgaRestrain> restrains)
		{
			foreach (var curRestrain in restrains)
			{
				if (curRestrain.Product != product)
				{
					continue;
				}

				if (newVer < curRestrain.Start || newVer > curRestrain.End)
				{
					continue;
				}

				if (currVer < curRestrain.MinVer)
				{
					return curRestrain.MinVer;
				}
			}

			return null;
		}

		/// <summary>
		/// The resource string is written to a temporary file because XmlHandler takes a path. Each
		/// Restrain node's child elements are mapped by name, and ProductID, StartVersion,
		/// EndVersion and MinVersion are required.
		/// </summary>
		private void ReadRestrainFile(string restrainsData, List<FwFpgaRestrain> target)
		{
			string fileName = "";
			try
			{
				fileName = Path.GetTempFileName();
				using (StreamWriter writer = new StreamWriter(fileName))
				{
					writer.Write(restrainsData);
				}

				var xml = new XmlHandler(fileName);
				var nodes = xml.GetXmlNodeByName("/RestrainsList/Restrain");
				// A list without Restrain nodes adds nothing to the target.
				if (nodes.Count == 0)
				{
					throw new Exception("InvlidFileData");
				}

				foreach (var restrainNode in nodes)
				{
					var valMap = ((System.Xml.XmlNode)restrainNode).ChildNodes.Cast<System.Xml.XmlNode>().ToDictionary(node => node.Name, node => node.InnerText);
					var endVerStr = valMap["EndVersion"];
					// An EndVersion of -1 means no upper bound, so the end is set to the largest
					// Version these parts can form.
					var end = endVerStr == "-1" ? new Version(int.MaxValue, int.MaxValue, int.MaxValue) : Version.Parse(endVerStr);
					target.Add(new FwFpgaRestrain(int.Parse(valMap["ProductID"]), Version.Parse(valMap["StartVersion"]), end,
						Version.Parse(valMap["MinVersion"])));
				}
			}
			catch (Exception)
			{
				// Do not propagate, DLL Should work fine without this DB.
			}

			// The temporary file is removed whether or not parsing succeeded.
			try
			{
				File.Delete(fileName);
			}
			catch (Exception)
			{
				// Do not propagate, DLL Should work fine without this DB.
			}
		}

		/// <summary>
		/// Returns an empty string when the download is allowed, and a message otherwise. The
		/// subnet check applies only to controllers other than CM on Ethernet, where the first
		/// three IP octets must match fixed values.
		/// </summary>
		internal static string IsSubnetValidForFwFpgaDL(ConnectionData cd)
		{
			if (cd.ControllerType != (int)ControllerType.CM && cd.CommChannelType == ChannelType.Ethernet)
			{
				if (cd.ET_IP_1 != 172 || cd.ET_IP_2 != 1 || cd.ET_IP_3 != 1)
				{
					return $"FW Download is only allowed over '{ET_IP_DefaultSubnet}' subnet. Please modify the Ethernet adapter and controller settings accordingly, and retry the FW download.";
				}
			}

			return "";
		}
	}
}
