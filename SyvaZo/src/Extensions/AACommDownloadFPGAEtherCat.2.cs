/*
 * Downloads FPGA data to an EtherCAT product over Ethernet. It applies the shared validation plus
 * EtherCAT-only checks, connects, and runs the single-client query. It then hands the binary to
 * DownloadFPGA with a fixed local target and relays its status and progress. Both completion and
 * start-up failure end in OnProcessEnded, and only completion first resets the controller and
 * disconnects.
 */
using System;
using System.Threading.Tasks;
using SyvaZo.InternalServices.RemoteDownloadFPGA;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions
{
	public class AACommDownloadFPGAEtherCat
	{
		private CommAPI _API;
		private bool _InProcess;
		private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();

		public Action<string> OnStatus { get; set; }
		public Action<int> OnProgress { get; set; }
		public Action OnDownloadStarted { get; set; }
		public Action<string> OnProcessEnded { get; set; }

		public void StartDownloading(CommAPI api, ConnectionData connData, string password, byte[] binaryData)
		{
			try
			{
				// Reuses the local download's rules: not busy, inputs present, disconnected, not
				// AGM800, default IP and valid subnet.
				AACommDownloadFPGA.Validate(_InProcess, api, connData, password);

				if (connData.CommChannelType != ChannelType.Ethernet)
					throw new ArgumentException($"EC FPGA Download is not supported over selected connection type: {connData.CommChannelType}");
				if (!connData.IsEC)
					throw new ArgumentException("EC FPGA download is only supported for EtherCAT products");

				ConnectResult res = api.Connect(connData, false);
				if (res == ConnectResult.FailControllerInBootMode)
					throw new ArgumentException($"EC FPGA download not supported in BOOT mode");
				if (res != ConnectResult.Success)
					throw new ArgumentException($"Open connection failed: {res}");

				try
				{
					_VerifySingleAACommClient.SendQuerySync(api);
				}
				catch
				{
					api.Disconnect();
					throw;
				}

				_API = api;
				_InProcess = true;

				// The target is fixed to axis A with the Model8K layout and is not remote.
				DownloadFPGA download = new DownloadFPGA(_API, AxisRef.A, binaryData, FlashSizes.Model8K, false);

				download.OnStatus = download.OnStatus += (string s) => { OnStatus?.Invoke(s); };
				download.OnProgress = download.OnProgress += (int p) => { OnProgress?.Invoke(p); };
				// Completion goes through EndProcess, so the reset and disconnect finish before
				// the caller's OnProcessEnded runs.
				download.OnProcessEnded = download.OnProcessEnded += (string status) => { EndProcess(status); };
				download.Download(false);
			}
			catch (Exception exc)
			{
				Task tsk = new Task(() => OnProcessEnded?.Invoke(exc.Message));
				tsk.Start();
			}
		}

		private void EndProcess(string status)
		{
			// Sends a reset request with a 10-second timeout, and the reply is not checked.
			_API.SendReceive(new AACommMessage("AReset", MessageType.ResetRequest, 10000));
			_API.Disconnect();
			_InProcess = false;
			OnProcessEnded?.Invoke(status);
		}
	}
}
