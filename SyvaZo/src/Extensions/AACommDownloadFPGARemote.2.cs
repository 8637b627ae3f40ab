/*
 * Updates the FPGA of a remote unit behind an AGM800 over Ethernet. StartDownloading validates and
 * connects on the caller's thread. A background task then reads the unit's device type and
 * identity values on the chosen port and compares them with fpgaInfo. Only after that does it pass
 * the image to DownloadFPGA in remote mode. Every outcome, including start-up failures, ends in
 * EndProcess, which clears the busy flag, disconnects and raises OnProcessEnded. A call made while
 * busy only raises OnProcessEnded.
 */
using System;
using SyvaZo.InternalServices.RemoteDownloadFPGA;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions
{
	public class AACommDownloadFPGARemote
	{
		private CommAPI _API;
		private bool _InProgress;
		private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();

		public Action<string> OnStatus { get; set; }
		public Action<int> OnProgress { get; set; }
		public Action<string> OnProcessEnded { get; set; }

		public void StartDownloading(CommAPI api, ConnectionData connData, AACommRemoteFpgaInfo fpgaInfo)
		{
			try
			{
				if (_InProgress)
				{
					string busy = "Remote FPGA Download is already in progress!";
					new System.Threading.Tasks.Task(() => OnProcessEnded?.Invoke(busy)).Start();
					return;
				}
				_API = null;
				if (api == null)
					throw new ArgumentException("Invalid input argument: CommAPI");
				if (connData == null)
					throw new ArgumentException("Invalid input argument: ConnectionData");
				// Ports 0 to 12 inclusive are accepted, and the port is later turned into both an
				// axis letter and an AxisRef.
				if (fpgaInfo.Port < 0 || fpgaInfo.Port > 12)
					throw new ArgumentException("Invalid input argument: Axis must be between '0' and '12'");
				if (api.IsConnected)
					throw new ArgumentException("AAComm must be disconnected!");
				// This is the reverse of the local download, which rejects AGM800.
				if (!connData.IsAGM800)
					throw new ArgumentException("Remote FPGA download is only supported for AGM800");
				if (connData.CommChannelType != ChannelType.Ethernet)
					throw new ArgumentException($"Remote FPGA Download is not supported over selected connection type: {connData.CommChannelType}");

				ConnectResult res = api.Connect(connData, false);
				if (res == ConnectResult.FailControllerInBootMode)
					throw new ArgumentException($"Remote FPGA download not supported in BOOT mode");
				if (res != ConnectResult.Success)
					throw new ArgumentException($"Open connection failed: {res}");

				_API = api;
				_VerifySingleAACommClient.SendQuerySync(api);

				_InProgress = true;
				System.Threading.Tasks.Task tsk = new System.Threading.Tasks.Task(() => StartDownload(fpgaInfo));
				tsk.Start();
			}
			catch (Exception exc)
			{
				// Start-up failures also go through EndProcess. _API may still be null at that
				// point, which is why EndProcess disconnects with a null-conditional call.
				System.Threading.Tasks.Task tsk = new System.Threading.Tasks.Task(() => EndProcess(exc.Message));
				tsk.Start();
			}
		}

		private void StartDownload(AACommRemoteFpgaInfo fpgaInfo)
		{
			try
			{
				char axis = AACommAxisHelper.ToAxis(fpgaInfo.Port);

				var reply = _API.SendReceive(new AACommMessage($"{axis}CiDeviceType"));
				if (reply.IsError)
					throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(reply));

				// A reply that does not parse leaves 0, so it reads as type 0 and sub-type 0.
				int.TryParse(reply.MsgReceived, out int UnitIDInt);
				// The low 16 bits hold the type and the upper bits hold the sub-type, so
				// 0x00030005 gives type 5 and sub-type 3.
				int unitType = UnitIDInt & 0xFFFF;
				int unitSub = UnitIDInt >> 16;
				if (unitType != fpgaInfo.UnitType || unitSub != fpgaInfo.UnitSubType)
					throw new Exception($"Remote Unit Type/Sub-Type mismatch!\nPlease verify target Port and selected Remote FPGA file");

				MessageData msg = _API.MessagesContainer.GetDataFromMnemonic("CiIdentity");
				// Indices 20 to 22 are checked only if CiIdentity reaches index 22, and the
				// variant at 23 only if it reaches 23. Otherwise those checks are skipped.
				if (msg.MaxArrayIndex >= 22)
				{
					CheckRevision($"{axis}CiIdentity[20]", fpgaInfo.CommVersion, "Comm", fpgaInfo.AllowForce);
					CheckRevision($"{axis}CiIdentity[21]", fpgaInfo.AmpVersion, "Amplifier", fpgaInfo.AllowForce);
					CheckRevision($"{axis}CiIdentity[22]", (int)fpgaInfo.FlashSize, "FPGA size", fpgaInfo.AllowForce, fpgaInfo.FlashSize.ToString());
				}
				if (msg.MaxArrayIndex >= 23)
				{
					CheckRevision($"{axis}CiIdentity[23]", fpgaInfo.Variant, "Variant", fpgaInfo.AllowForce);
				}
			}
			catch (Exception exc)
			{
				EndProcess(exc.Message);
				return;
			}

			// Reached only when every check passes. DownloadFPGA's completion is routed to
			// EndProcess as well.
			DownloadFPGA download = new DownloadFPGA(_API, (AxisRef)fpgaInfo.Port, fpgaInfo.BinaryData, fpgaInfo.FlashSize, isRemote: true);
			download.OnStatus = download.OnStatus += (string s) => { OnStatus?.Invoke(s); };
			download.OnProgress = download.OnProgress += (int p) => { OnProgress?.Invoke(p); };
			download.OnProcessEnded = download.OnProcessEnded += (string status) => EndProcess(status);
			download.Download(isRemote: true);
		}

		/// <summary>
		/// A zero means 'NA'. The check fails when the unit reports a value but the file says NA,
		/// or when the unit says NA and the file has a value unless forced. It also fails when two
		/// non-zero values differ, so unit 0x12 against file 0x13 fails. A non-numeric reply throws
		/// in int.Parse.
		/// </summary>
		private void CheckRevision(string query, int expInt, string who, bool allowForce, string expStr = null)
		{
			var msg = _API.SendReceive(new AACommMessage(query));
			if (msg.IsError)
				throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(msg));

			int verInt = int.Parse(msg.MsgReceived);
			// When expStr is given, the unit's value is shown by name, so 2 becomes "size 8K".
			string verStr = expStr == null ? $"0x{verInt:X}" : GetSizeByEnum(verInt);
			string expS = expStr == null ? $"0x{expInt:X}" : expStr;
			if (verInt != 0 && expInt == 0)
				throw new Exception($"{who} mismatch! (Remote Unit reports {verStr}, VER file indicates 'NA'");
			else if (verInt == 0 && expInt != 0 && !allowForce)
				throw new Exception($"{who} mismatch! (Remote Unit reports 'NA', VER file indicates {expS}\nIt's possible to 'force download' the FPGA file.\nPlease retry download with the corresponding flag set to 'true'");
			else if (verInt != 0 && expInt != verInt)
				throw new Exception($"{who} mismatch! (Remote Unit reports {verStr}, VER file indicates {expS}");
		}

		private void EndProcess(string status)
		{
			// The flag is cleared first, so the callback can start a new download.
			_InProgress = false;
			_API?.Disconnect();
			OnProcessEnded?.Invoke(status);
		}

		private static string GetSizeByEnum(int verInt)
		{
			switch (verInt)
			{
				case 1: return "size 4K";
				case 2: return "size 8K";
				default: return $"Unknown ({verInt})";
			}
		}
	}
}
