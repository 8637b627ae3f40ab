/*
 * Runs an FPGA download to a directly connected controller over RS-232 or Ethernet. On the
 * caller's thread, StartDownloading validates the inputs, connects, checks the firmware and boot
 * versions, and reads the version and data files. It then checks the product type and the
 * firmware/FPGA match and starts DownloadFPGA on a background task. Any earlier failure is
 * reported through OnProcessEnded from a separate task. DownloadFPGA sends the command and
 * password, reconnects at a fixed address over Ethernet, streams the sizes and data packets, and
 * finishes in EndProcess. CancelProcess only sets a flag, which is checked before each packet.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions
{
	public class AACommDownloadFPGA
	{
		private CommAPI _API;
		/// <summary>
		/// Set only after every check passes and cleared in EndProcess. Besides blocking a second
		/// start, it keeps RollPBar looping.
		/// </summary>
		private bool _InProcess;
		private bool _IsCanceled;
		private string _Password;
		private ConnectionData _ConnectionData;
		private string _Version;
		/// <summary>
		/// Filled by ReadDataFiles from the version file, and _DataBytes holds the parsed data
		/// bytes.
		/// </summary>
		private int _AlgoSize;
		private int _DataSize;
		private int _CRC;
		private int _ProductType;
		private List<byte> _DataBytes;
		private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();

		/// <summary>
		/// All four callbacks are raised from background tasks, and OnProgress values range from 0
		/// to 1000.
		/// </summary>
		public Action<string> OnStatus { get; set; }
		public Action<int> OnProgress { get; set; }
		public Action OnDownloadStarted { get; set; }
		public Action<string> OnProcessEnded { get; set; }

		/// <summary>
		/// The behaviour of the function is such that all exceptions are always caught within and the OnProcessEnded method is always called.
		/// </summary>
		/// <param name="api">The AAComm object.</param>
		/// <param name="connData">AAComm connection data.</param>
		/// <param name="fpgaDataFile">The FPGA binary data full file path.</param>
		/// <param name="verFile">The FPGA binary 'version' file full file path.</param>
		/// <param name="password">The FPGA download command password.</param>
		public void StartDownloading(CommAPI api, ConnectionData connData, string fpgaDataFile, string verFile, string password)
		{
			bool connected = false;
			try
			{
				// Any rejected input throws, so control goes to the catch and _InProcess stays
				// false.
				Validate(_InProcess, api, connData, password);

				switch (connData.CommChannelType)
				{
					case ChannelType.RS_232:
						_Password = password;
						break;
					case ChannelType.Ethernet:
						_Password = "@#" + password; // As of 01-May-2024 this extra characters are needed over Ethernet
						break;
					default:
						throw new ArgumentException($"FPGA Download is not supported over selected connection type: {connData.CommChannelType}");
				}

				ConnectResult res = api.Connect(connData, false);
				if (res == ConnectResult.FailControllerInBootMode)
					throw new ArgumentException($"FPGA download not supported in BOOT mode");
				if (res != ConnectResult.Success)
					throw new ArgumentException($"Open connection failed: {res}");
				connected = true;

				SyvaZo.Services.MessageData md = api.MessagesContainer.GetDataFromMnemonic("DownloadFPGA");
				if (md == null || md.Implemented == 0)
					throw new ArgumentException($"FPGA download not supported by controller FW version {api.IdentityContainer.Versions.FirmwareVersionStr}");
				// The boot version is an integer scaled by 1000. For example, 1012 is rejected and
				// shown as 1.012.
				if (api.IdentityContainer.Versions.BootFirmwareVersion < 1013)
					throw new ArgumentException($"FPGA download not supported by controller BOOT FW version {api.IdentityContainer.Versions.BootFirmwareVersion / 1000.0:F3}");

				ReadDataFiles(fpgaDataFile, verFile);

				// A ProductType of 0, or no ProductType line at all, accepts any controller type.
				if (_ProductType != 0 && _ProductType != connData.ControllerType)
					throw new ArgumentException($"Selected FPGA file is intended for '{ProductTypes.IdToName(_ProductType)}' but attempted to flash '{ProductTypes.IdToName(connData.ControllerType)}'");

				InternalServices.FwFpgaMatchDB.Instance.VerifyExistingFwSupportsNewFpga(connData.ControllerType, _Version, api.IdentityContainer.Versions.FirmwareSystemVersion);

				_VerifySingleAACommClient.SendQuerySync(api);

				_API = api;
				_ConnectionData = connData.Clone();
				_IsCanceled = false;
				_InProcess = true;
				// StartDownloading returns as soon as the task starts, and the result arrives only
				// through OnProcessEnded.
				Task tsk = new Task(DownloadFPGA);
				tsk.Start();
			}
			catch (Exception exc)
			{
				if (connected)
					api.Disconnect();
				// Start-up errors are also delivered on a task, so callers see OnProcessEnded
				// asynchronously on both paths.
				Task tsk = new Task(() => OnProcessEnded?.Invoke(exc.Message));
				tsk.Start();
			}
		}

		public void CancelProcess()
		{
			_IsCanceled = true;
		}

		internal static void Validate(bool inProcess, CommAPI api, ConnectionData connData, string password)
		{
			if (inProcess)
				throw new ArgumentException("FPGA Download is already in progress!");

			if (api == null)
				throw new ArgumentException("Invalid input argument: CommAPI");
			if (connData == null)
				throw new ArgumentException("Invalid input argument: ConnectionData");
			if (password == null)
				throw new ArgumentException("Invalid input argument: Password");
			
			if (api.IsConnected)
				throw new ArgumentException("AAComm must be disconnected!");

			if (connData.IsAGM800)
				throw new ArgumentException($"FPGA download not supported for AGM800");

			// Over Ethernet, only the default IP address is accepted.
			if (connData.CommChannelType == ChannelType.Ethernet && connData.ET_IP_Str != ConnectionData.ET_IP_Default)
				throw new Exception($"FPGA download is supported only over {ConnectionData.ET_IP_Default } IP address");

			// A null or empty return means the subnet is acceptable. Otherwise the returned text
			// becomes the error message.
			string badSubnet = InternalServices.FwFpgaMatchDB.IsSubnetValidForFwFpgaDL(connData);
			if (!string.IsNullOrEmpty(badSubnet))
				throw new ArgumentException(badSubnet);

		}

		private void ReadDataFiles(string datFile, string verFile)
		{
			// Resets every value first so that values left from an earlier call cannot satisfy the
			// missing-data check.
			_Version = "";
			_AlgoSize = _DataSize = _CRC = _ProductType = 0;

			string[] lines = File.ReadAllLines(verFile);
			foreach (string l in lines)
			{
				// Lines are trimmed, and blank lines and lines starting with "//" are skipped.
				// Keys match by prefix, a repeated key overwrites the earlier value, and Version
				// keeps the text between the first and second colon.
				string line = l.Trim();
				if (line.StartsWith("//") || line.Length == 0)
					continue;
				else if (line.StartsWith("Version:"))
					_Version = line.Split(':')[1].Trim();
				else if (line.StartsWith("Algo size:"))
					_AlgoSize = GetValue(line);
				else if (line.StartsWith("Data size:"))
					_DataSize = GetValue(line);
				else if (line.StartsWith("CRC:"))
					_CRC = GetValue(line);
				else if (line.StartsWith("ProductType:"))
					_ProductType = GetValue(line);
			}
			// ProductType is optional, but Version, Algo size, Data size and CRC must all be
			// present and non-zero.
			if (_Version.Length == 0 || _AlgoSize == 0 || _DataSize == 0 || _CRC == 0)
				throw new ArgumentException("Missing data in 'version' file");

			string[] datLines = File.ReadAllText(datFile).Split(',');
			_DataBytes = new List<byte>();

			// The check value is a plain byte sum, so bytes 0x10 and 0xF0 give 256.
			uint CRC = 0;
			foreach (string l in datLines)
			{
				// Each comma-separated token loses its first two characters and the rest is parsed
				// as hex, so "0x1F" becomes 31. An empty token, such as one after a trailing
				// comma, throws.
				byte b = byte.Parse(l.Trim().Substring(2), NumberStyles.HexNumber);
				CRC += b;
				_DataBytes.Add(b);
			}
			// Padding depends on the declared Data size, not on the parsed byte count. The pad
			// byte is added after the sum, so it does not affect the CRC comparison.
			if (_DataSize % 2 == 1) // Is odd - FPGA operates on double bytes...
				_DataBytes.Add(0);

			if (CRC != _CRC)
				throw new ArgumentException($"CRC mismatch: version file: {_CRC} vs. data file: {CRC}");
		}

		private void DownloadFPGA()
		{
			// OnDownloadStarted is raised here and again once the data link is ready, so handlers
			// run twice.
			OnDownloadStarted?.Invoke();
			OnStatus?.Invoke("Initializing FPGA download...");

			try
			{
				TrySend(new AACommMessage("ADownloadFPGA"), "Initialize FPGA download");

				AACommEventArgs reply = _API.SendReceive(new AACommMessage(_Password, MessageType.Firmware, 1000));
				if (reply.IsError && !reply.MsgReceived.Contains("!@#FATAL: ")) // Since the following controller *labels* this error as "Fatal" we ignore this error as we're going to reset anyway...
					throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(reply));

				// The link is dropped and rebuilt silently at a fixed address and port. A failed
				// reconnect aborts with the connect result.
				if (_ConnectionData.CommChannelType == ChannelType.Ethernet)
				{
					_API.Disconnect();
					Thread.Sleep(100);
					ConnectionData myConn = _ConnectionData.Clone();
					myConn.ET_IP_1 = 172;
					myConn.ET_IP_2 = 1;
					myConn.ET_IP_3 = 1;
					myConn.ET_IP_4 = 101;
					myConn.ET_Port = 50000;
					IPAddress ipAddr = IPAddress.Parse(myConn.ET_IP_Str);
					ARPTools.PingAddress(ipAddr);
					ARPTools.PingAddress(ipAddr);
					ARPTools.PingAddress(ipAddr); // Seems like the ARP *table* does not really update w/ FW that includes direct connection between PC an controller - Let's try pinging the controller to update ARP...
					ConnectResult res = _API.ConnectSilent(myConn);
					if (res != ConnectResult.Success)
						throw new Exception($"Failed reconnecting in boot mode: {res}");
				}

				OnDownloadStarted?.Invoke();
				OnStatus?.Invoke("Downloading FPGA data...");

				// Both sizes are sent as eight uppercase hex digits, so 1000 becomes "000003E8".
				TrySend(new AACommMessage($"{_AlgoSize:X8}", MessageType.Firmware, 1000), "Algo size");
				TrySend(new AACommMessage($"{_DataSize:X8}", MessageType.Firmware, 1000), "Data size");

				// When the algorithm size is odd, one "00" slot is inserted once the index reaches
				// _AlgoSize. This happens only once because isOdd is then cleared.
				bool isOdd = _AlgoSize % 2 == 1;
				for (int i = 0; i < _DataBytes.Count;)
				{
					if (_IsCanceled)
						throw new Exception("Operation canceled");
					StringBuilder sb = new StringBuilder("0");
					// Each packet holds "0", then up to 400 two-digit slots, then this sum as four
					// hex digits.
					ushort crc16 = 0; // `unsigned short` - 2 bytes packed into a 16 bit variable
					// A byte in an even slot is added as a high byte and a byte in an odd slot as
					// a low byte, with the sum wrapping at 65536. For example, 0x12 then 0x34 adds
					// 0x1234. An inserted pad slot adds nothing but shifts the parity of the bytes
					// after it.
					for (int j = 0; j < 400; j++)
					{
						if (isOdd && i == _AlgoSize)
						{
							sb.Append("00");
							isOdd = false;
						}
						else
						{
							byte b = _DataBytes[i];
							sb.Append(b.ToString("X2"));
							if (j % 2 == 1)
								crc16 += b;
							else
								crc16 += (ushort)(b << 8);
							i++;
							// The loop stops when the data runs out, so the last packet can be
							// shorter than 400 slots.
							if (i == _DataBytes.Count)
								break;
						}
					}
					sb.Append(crc16.ToString("X4"));
					TrySend(new AACommMessage(sb.ToString(), MessageType.Firmware, 1000), "FPGA data packet");
					// Progress is in thousandths: after 200 of 800 bytes it reports 250.
					OnProgress?.Invoke((int)Math.Round(i * 1000.0 / _DataBytes.Count));
				}

				// While the end-of-file command waits up to 60 seconds, RollPBar cycles the
				// progress until EndProcess clears _InProcess.
				new Task(RollPBar).Start();
				OnStatus?.Invoke("Finalizing download (about 15 seconds)...");
				TrySend(new AACommMessage("1", MessageType.Firmware, 60000), "End of file command");
				OnStatus?.Invoke("Waiting for controller to reset (6 seconds)...");

				Thread.Sleep(6000); // Let the controller reset

				EndProcess("");
			}
			catch (Exception exc)
			{
				// An error text containing "-30" gets a note appended saying a security key is
				// programmed in the FPGA.
				string more = !exc.Message.Contains("-30") ? "" : ":\nSecurity key is programmed in the FPGA.\nPlease contact Cynevex for support.";
				EndProcess("Failed FPGA download: " + exc.Message + more);
			}
		}

		private void EndProcess(string status)
		{
			// Disconnecting and clearing _InProcess before the callback means a handler can call
			// StartDownloading again, since Validate requires both.
			_API.Disconnect();
			_InProcess = false;
			OnProcessEnded?.Invoke(status);
		}

		private void TrySend(AACommMessage msg, string what)
		{
			// Any error reply becomes an exception prefixed with the step name, so the failure
			// message shows which step failed.
			AACommEventArgs reply = _API.SendReceive(msg);
			if (reply.IsError)
				throw new Exception(what + ": " + ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(reply));
		}

		private int GetValue(string line)
		{
			// A line needs exactly one colon and a decimal value: "Data size: 123" gives 123,
			// while "CRC: 0x1A" throws.
			string[] items = line.Split(':');
			if (items.Length != 2)
				throw new ArgumentException("Invalid version line format: " + line);
			if (!int.TryParse(items[1].Trim(), out int ret))
				throw new ArgumentException("Invalid version line format: " + line);
			return ret;
		}

		private void RollPBar()
		{
			// The value rises by 5 every 100 ms and wraps after 995, so one full cycle takes 20
			// seconds.
			int i = 0;
			while (_InProcess)
			{
				OnProgress?.Invoke(i);
				i = (i + 5) % 1000;
				Thread.Sleep(100);
			}
		}
	}
}
