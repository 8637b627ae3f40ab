using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyvaZo.Extensions
{
	/// <summary>
	/// Helper class made for AAComm users wanting to download user program. Proceed with caution!
	/// </summary>
	public class AACommDownloadUP
	{
		#region Delegates/Events

		/// <summary>
		/// Percentage callback. Value is in range of 0-100.
		/// </summary>
		public Action<int> OnProgress { get; set; }
		
		/// <summary>
		/// Callback invoked once DownloadUserProgram function completes its run. The returned value is an error message in case process was stopped due to an error, or an empty string in case of successful download.
		/// </summary>
		public Action<string> OnProcessEnded { get; set; }

		#endregion
		
		#region Private members

		private CommAPI _API;
		private string _FilePath;
		private bool _InProcess;
		private readonly VerifySingleAACommClient _VerifySingleAACommClient = new VerifySingleAACommClient();
		private readonly Version _MinFileVersion = new Version(1, 0, 0);
		#endregion
		
		#region Public APIs

		public void DownloadUserProgram(CommAPI api, string filePath)
		{
			try
			{
				if (_InProcess)
				{
					throw new Exception("Download is already in process!");
				}

				if (api == null || !api.IsConnected)
				{
					throw new Exception("API not connected");
				}

				if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
				{
					throw new Exception("Invalid user program file");
				}

				_API = api;
				_FilePath = filePath;
				_InProcess = true;
				// The rest runs in VerifyCommQueueEmpty when the single-client query completes;
				// _InProcess stays set until EndProcess.
				_VerifySingleAACommClient.SendQueryAsync(_API, VerifyCommQueueEmpty);
			}
			catch (Exception ex)
			{
				new Task(() => OnProcessEnded?.Invoke(ex.Message)).Start();
			}
		}

		private void VerifyCommQueueEmpty()
		{
			try
			{
				if (_VerifySingleAACommClient.IsError)
				{
					throw new Exception(_VerifySingleAACommClient.Error);
				}

				if (!_VerifySingleAACommClient.IsSingle)
				{
					throw new Exception("Other AAComm user(s) are connected to the Controller.\nOperation is not possible.\nPlease disconnect/close other AAComm users and retry.");
				}

				// Waits for the queue in 100 ms steps, up to 5 seconds.
				const int timeoutMs = 5000; //can take about 0.7 seconds if CM income queue is busy, plus 0.1sec for queue to empty, 5 seconds above should be more than enough
				var timeout = timeoutMs;
				while (timeout > 0)
				{
					if (_API.IsQueueEmpty)
					{
						break;
					}

					Thread.Sleep(100);
					timeout -= 100;
				}

				// The loop leaves timeout at exactly 0 only when the queue never emptied, because
				// each step takes away 100 from 5000.
				if (timeout == 0)
				{
					throw new Exception("Timeout while waiting for AAComm queue to clear. Make sure no other communication is running");
				}

				RunDownloadTask();
			}
			catch (Exception ex)
			{
				EndProcess(ex.Message);
			}
		}

		private void RunDownloadTask()
		{
			// Binary download is chosen only when the firmware's mnemonic table has DOWNLOADUPBIN.
			var downloadBin = _API.MessagesContainer.MnemonicToData.ContainsKey("DownloadUPBin".ToUpper());
			List<string> data;
			try
			{
				data = ReadFileData(downloadBin);
			}
			catch (FormatException fe)
			{
				EndProcess(fe.Message);
				return;
			}
			catch (Exception ex)
			{
				EndProcess("Error reading user program file: " + ex.Message);
				return;
			}

			// The adapter is cleared before the download starts and refreshed only after success;
			// on failure it stays cleared.
			_API.UserProgAdapter.Clear();
			/* MAS-02 NR1325 - Start data download with DownloadUPBin */
			var fileStart = _API.SendReceive(new AACommMessage(downloadBin ? "ADownloadUPBin" : "ADownloadUProg"));
			if (fileStart.IsError)
			{
				EndProcess("Failed downloading:\nSent: " + fileStart.MsgSent + ", Received: " + fileStart.MsgReceived);
				return;
			}

			var messageType = downloadBin ? MessageType.UserProgramBin : MessageType.UserProgram;
			var timeout = downloadBin ? 10000 : 2000;
			for (int i = 0; i < data.Count; i++)
			{
				var result = _API.SendReceive(new AACommMessage(data[i], messageType, timeout));
				if (result.IsError)
				{
					EndProcess("Failed downloading:\nSent: " + result.MsgSent + ", Received: " + result.MsgReceived);
					return;
				}

				//progress bar (can be large list, evaluate just once per 10 iterations)
				var progress = (int)(100D / data.Count * i);
				if (i % 10 == 0)
				{
					OnProgress?.Invoke(progress);
				}
			}

			_API.UserProgAdapter.Refresh(_API);
			EndProcess("");
		}
		
		private List<string> ReadFileData(bool isBinaryDownload)
		{
			var retVal = File.ReadAllLines(_FilePath).ToList();

			if (!isBinaryDownload)
			{
				// Text downloads end with an added "#123" line.
				retVal.Add("#123");
				return retVal;
			}

			if (retVal.Count < 2)
			{
				throw new FormatException("Invalid binary User Program file format: Not enough lines.");
			}
			//verify that file make sense for the connected FW version
			var firmwareCompile = retVal[0].Split(':');
			var fileVersion = retVal[1].Split(':');
			if (firmwareCompile.Length < 2 || fileVersion.Length < 2)
			{
				throw new FormatException("Invalid binary User Program file format:\nFile and Firmware versions are missing.\nPlease recompile the project using latest version of PCSuite.");
			}
			// The Version constructor throws on malformed text; that is not a FormatException in
			// every case and is reported as a read error.
			var ver = new Version(firmwareCompile[1]);
			if (ver < _MinFileVersion)
			{
				throw new FormatException(string.Format("{0} Incompatible File Version {1} (expecting {2})", "Invalid binary User Program file format:", ver, _MinFileVersion));
			}

			if (_API.IdentityContainer.FirmwareVersionStr != fileVersion[1].Trim()) //not allow different FW Freezes per product compilation against a device running a different setting
			{
				throw new FormatException("Incompatible target firmware version:\nUser Program was compiled for FW v." + fileVersion[1] + "\nConnected controller is running FW v." + _API.IdentityContainer.FirmwareVersionStr + "\nPlease recompile the project to match the controller FW version.");
			}

			var fileBytes = File.ReadAllBytes(_FilePath);
			var bitList = new StringBuilder();
			//skip the first 2 lines (file and firmware version), adding 1 for each line end
			for (int i = retVal[0].Length + retVal[1].Length + 2; i < fileBytes.Length; i++)
			{//bin file is not read as UTF because characters above 127 cause errors
				bitList.Append((char)fileBytes[i]);
			}
			//make sure we have an 8 divisible length for 8-bit packets
			while (bitList.Length % 8 > 0)
			{
				bitList.Append('\0');
			}
			var allPackets = bitList.ToString();
			var result = new List<string>();
			for (int i = 0; i < allPackets.Length; i += 8)
			{
				result.Add(allPackets.Substring(i, 8));
			}
			//8 x \r (ASCII 13) marks the end of the file for the AAComm parser.
			result.Add(new string((char)13, 8));
			return result;
		}
		#endregion

		#region Private functions

		private void EndProcess(string msg)
		{
			_InProcess = false;
			OnProcessEnded?.Invoke(msg);
		}
		#endregion
	}
}
