/*
 * Reprograms the primary image in a remote device's internal flash over the offline CI channel and
 * reports through three callbacks. DownloadInternal first makes sure the remote is connected and,
 * if the device is not running image 1, switches it there. It then erases and checks CFM0, streams
 * the file as bulk fast writes, reconfigures to image 0 and verifies that image 0 is running.
 * DownloadFPGA, InternalFlash and DualConfiguration each hold their own CICommunications on the
 * same CommAPI. Every step blocks, including fixed delays, and a run ends by invoking
 * OnProcessEnded with a reason, which is empty on success.
 */
using System;
using System.Threading.Tasks;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
	internal class DownloadFPGA
	{
		private readonly AxisRef _Axis;
		private readonly FileReader _FileReader;
		private readonly InternalFlash _InternalFlash;
		private readonly DualConfiguration _DualConfig;
		private readonly CICommunications _CiComm;
		private const int NumOfDataBytes = 4;

		/// <summary>
		/// These callbacks are invoked on the thread that calls Download, and any of them may be
		/// null.
		/// </summary>
		public Action<string> OnStatus { get; set; }
		public Action<int> OnProgress { get; set; }
		public Action<string> OnProcessEnded { get; set; }

		public DownloadFPGA(CommAPI commAPI, AxisRef axis, byte[] fileBytes, FlashSizes model)
		{
			_Axis = axis;
			_InternalFlash = new InternalFlash(commAPI, model);
			_DualConfig = new DualConfiguration(commAPI);
			_CiComm = new CICommunications(commAPI);
			_FileReader = new FileReader(fileBytes);
		}

		/// <summary>
		/// Turns any exception, such as int.Parse failing on a malformed reply, into an
		/// OnProcessEnded reason prefixed "Exception: ".
		/// </summary>
		public void Download()
		{
			try
			{
				DownloadInternal();
			}
			catch (Exception ex)
			{
				EndProcess("Exception: " + ex.Message);
			}
		}

		private void DownloadInternal()
		{
			// Because of short-circuit evaluation, ConnectRemote is tried only when the first
			// status check reports not connected.
			if (!IsDeviceConnected() && !ConnectRemote())
			{
				EndProcess("Failed Connecting to Remote");
				return;
			}

			OnStatus?.Invoke("Checking dual configuration IP status");
			var image = _DualConfig.GetMSM_CS(_Axis);

			// Per ParseMSM_CS, 3 and 4 mean image 1 is running, and the erase below is reached
			// only in those states.
			if (image != 3 && image != 4)
			{
				_DualConfig.ConfigureForImage1(_Axis);
				_DualConfig.TriggerReconfiguration(_Axis);
				// Closes the link around the reconfiguration and reopens it after 1500 ms. The
				// link is then checked after 200 ms here plus the 200 ms inside IsDeviceConnected.
				_CiComm.Disconnect(_Axis);
				Task.Delay(1500).Wait();
				_CiComm.Connect(_Axis);
				Task.Delay(200).Wait();
				if (!IsDeviceConnected())
				{
					EndProcess("Remote not connected after Triggering to move to Boot image");
					return;
				}
				image = _DualConfig.GetMSM_CS(_Axis);

				if (image != 3 && image != 4)
				{
					EndProcess("Failed reconfigure to boot image");
					return;
				}
			}

			OnStatus?.Invoke("Erasing Flash");
			if (IsErrorOrBusy())
			{
				EndProcess("Pre-Erase Internal Flash step shows Internal Flash is in error");
				return;
			}

			_CiComm.OfflineSetWrite(_Axis);
			_InternalFlash.EraseCFM0(_Axis);

			Reset();
			if (IsErrorOrBusy())
			{
				EndProcess("Status of Internal flash is in error after erasing primary image");
				return;
			}

			// Reset runs again because IsErrorOrBusy leaves the offline flag at read, and the fast
			// writes built in DownloadData never set that flag themselves.
			Reset();

			OnStatus?.Invoke("Sending remote FPGA data");
			DownloadData();

			_DualConfig.ConfigureForImage0(_Axis);
			_DualConfig.TriggerReconfiguration(_Axis);

			OnStatus?.Invoke("Reconnecting to Remote");

			_CiComm.Disconnect(_Axis);
			Task.Delay(1000).Wait();

			if (!ConnectRemote())
			{
				EndProcess("Failed reconnecting to Remote after Triggering to move back to primary image");
				return;
			}

			image = _DualConfig.GetMSM_CS(_Axis);

			// Per ParseMSM_CS, both 2 and 5 leave image 0 running, and any other value is reported
			// with its parsed text.
			if (image != 2 && image != 5)
			{
				EndProcess("Failed moving to primary image. Reconfiguration failed (" + _DualConfig.ParseMSM_CS(image) + "), may be due to fault in internal flash configuration");
				return;
			}

			EndProcess("");
		}

		private void EndProcess(string reason)
		{
			OnProcessEnded?.Invoke(reason);
		}
		
		/// <summary>
		/// Treats status value 2 as failure, and any other value passes.
		/// </summary>
		private bool IsErrorOrBusy()
		{
			_CiComm.OfflineSetRead(_Axis);
			return _InternalFlash.GetStatus(_Axis) == 2;
		}

		private bool ConnectRemote()
		{
			_CiComm.Connect(_Axis);

			return IsDeviceConnected();
		}

		/// <summary>
		/// Waits 200 ms before every query, so each ConnectRemote call takes at least that long.
		/// </summary>
		private bool IsDeviceConnected()
		{
			Task.Delay(200).Wait();
			return _CiComm.IsConnected(_Axis);
		}

		/// <summary>
		/// Runs in this order: auto-increment off, write flag on, write command, CFM0 start
		/// address, auto-increment on. The fast writes in DownloadData rely on this state.
		/// </summary>
		private void Reset()
		{
			_InternalFlash.DisableAutoIncrement(_Axis);
			_CiComm.OfflineSetWrite(_Axis);
			_InternalFlash.SetWriteCommand(_Axis);
			_InternalFlash.SetAddrCFM0(_Axis);
			_InternalFlash.SetAutoIncrement(_Axis);
		}

		/// <summary>
		/// Takes 4 bytes per pass and reverses them, so on a little-endian host
		/// BitConverter.ToInt32 makes the file's first byte the most significant. For example, 01
		/// 02 03 04 becomes 0x01020304. Each pass ends in one bulk send.
		/// </summary>
		private void DownloadData()
		{
			int progress = 0;
			int weight = 4;
			for (int i = 0; i < _FileReader.FileSize; i += weight)
			{
				var buff = _FileReader.Get(weight, i);
				var bufferArray = new byte[buff.Length / 4][];

				for (int x = 0; x < buff.Length / 4; x++)
				{
					bufferArray[x] = new byte[4];
				}
				for (int x = 0; x < buff.Length / 4; x++)
				{
					bufferArray[x][3] = buff[x * 4];
					bufferArray[x][2] = buff[x * 4 + 1];
					bufferArray[x][1] = buff[x * 4 + 2];
					bufferArray[x][0] = buff[x * 4 + 3];
				}

				string[] data2Send = new string[buff.Length / 4];

				for (int x = 0; x < buff.Length / 4; x++)
				{
					data2Send[x] = _InternalFlash.GenerateFastWrite(bufferArray[x], _Axis);
				}

				var dataToSend = "";
				for (int x = 0; x < buff.Length / 4; x++)
				{
					dataToSend += data2Send[x];
				}

				_CiComm.OfflineBulkSend(dataToSend);
				
				// Raises progress by at most one per pass, so OnProgress receives consecutive
				// values rather than jumps.
				if (i * 100 / _FileReader.FileSize > progress)
					OnProgress?.Invoke(++progress);
			}
		}
	}
}
