using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Convert;
using static AAComm.CommAPI;

namespace SyvaZo.Extensions
{
	/// <summary>
	/// Class that can asynchronously download FW to a target device.
	/// <para>When download is in progress, 2 callbacks are reporting progress: OnProgress reports it on the GUI, OnStatus on the Output window log.</para>
	/// <para>Function StartDownloading shouldn't be called while download is in progress!</para>
	/// <para>Once download is complete, callback OnProcessEnded will return a status containing either an empty string, or an error if download failed.</para>
	/// </summary>
	public class AACommDownloadFW
	{
		private CommAPI _API;
		private bool _InProcess;
		private bool _IsCanceled;
		private string _FilePath;
		private string[] _FileLines;
		private byte[] _MAS02FileData;
		private int _FileCurrentLineIndex;
		private string _Password;
		private ConnectionData _ConnectionData;
		private bool _EthernetBulkSupported;
		private bool _ForceCAN_BootOver64;
		private AACommFwInfo _FwInfo;
		private AACommFwInfo.Targets _Target;
		private readonly VerifySingleAACommClient _VerifySingleAACommClient = new VerifySingleAACommClient();

		private const int MAS02PacketSize = 700;
		private const char MAS02EOF = (char)65535;
		private const char MAS02Header = (char)0;
		private const int EraseFlashSec = 22;
		private const string DontDownload = "DontDownload";

		#region Delegates/Events

		public Action<string> OnStatus { get; set; }

		/// <summary>
		/// Percentage callback. Value is in range of 0-1000.
		/// </summary>
		public Action<int> OnProgress { get; set; }

		/// <summary>
		/// Callback invoked once FW data start downloading. Reason for reporting this is, before FW data start downloading, controller takes about 20 second to erase flash.
		/// </summary>
		public Action OnDownloadStarted { get; set; }

		/// <summary>
		/// Callback invoked once DownloadFW function completes its run. The returned value is an error message in case process was stopped due to an error, or an empty string in case of successful download.
		/// </summary>
		public Action<string> OnProcessEnded { get; set; }

		/// <summary>
		/// String to return in case of a timeout during process
		/// </summary>
		public static string User1Timeout { get { return "User1Timeout"; } }

		#endregion

		private bool IsMAS02 => _ConnectionData.ControllerType == 10; //ligh controller MAS-02
		private bool IsEC => ControllerIdentityContainer.IsEtherCATExt(_ConnectionData.ControllerType);
		private string DlFwCommand => _FwInfo != null && _FwInfo.Target == AACommFwInfo.Targets.EC_CM ? "ADownloadCM" : _FwInfo != null && _FwInfo.Target == AACommFwInfo.Targets.EC_ESI ? "ADownloadESI" : "ADownloadFW";

		/// <summary>
		/// Validates the FW files and then asynchronously downloads FW into a target device connected via an open connection.
		/// </summary>
		/// <param name="api">AAComm.CommAPI object of an open connection</param>
		/// <param name="connData">A new instance of the AAComm.ConnectionData containing the required information for Download FW</param>
		/// <param name="fwDataFile">Filename and path to the FW data file</param>
		/// <param name="password">ASCII string (up to 8 letters/digits) to authorize Download FW</param>
		public void StartDownloadingSafe(CommAPI api, ConnectionData connData, string fwDataFile, string verFile, string password, bool verifyCurrentRatings, AACommFwInfo.Targets target = AACommFwInfo.Targets.Legacy)
		{
			// Every failure before the download task starts, including validation exceptions, is
			// reported only through OnProcessEnded on a new task, so this method never throws to
			// the caller.
			try
			{
				if (api == null)
				{
					throw new ArgumentException("Invalid input argument: CommAPI");
				}
				if (connData == null)
				{
					throw new ArgumentException("Invalid input argument: ConnectionData");
				}
				if (password == null)
				{
					throw new ArgumentException("Invalid input argument: Password");
				}
				//validate file information
				var fwInfo = new AACommFwInfo(fwDataFile, connData);
				fwInfo.ValidateFwFiles(connData.ControllerType, verFile);
				if (verifyCurrentRatings)
				{
					fwInfo.VerifyCurrents(api, connData);
				}

				StartDownloading(api, connData, fwDataFile, password, target);
			}
			catch (Exception ex)
			{
				// The callback runs on a separate task so the caller always receives the result
				// asynchronously, the same way as for a download that actually started.
				new Task(() => OnProcessEnded?.Invoke("Error: " + ex.Message)).Start();
			}
		}

		/// <summary>
		/// Asynchronously downloads FW into a target device connected via an open connection.
		/// </summary>
		/// <param name="api">AAComm.CommAPI object of an open connection</param>
		/// <param name="connData">A new instance of the AAComm.ConnectionData containing the required information for Download FW</param>
		/// <param name="password">ASCII string (up to 8 letters/digits) to authorize Download FW</param>
		/// <param name="fwDataFile">Filename and path to the FW data file</param>
		public void StartDownloading(CommAPI api, ConnectionData connData, string fwDataFile, string password, AACommFwInfo.Targets target = AACommFwInfo.Targets.Legacy)
		{
			// _InProcess is only reset by EndProcess, so a second call is rejected until the
			// running download reports its end.
			if (_InProcess)
			{
				new Task(() => OnProcessEnded?.Invoke("FW Download is already in progress!")).Start();
				return;
			}

			// A non-empty result is an error message that ends the process before any member is
			// changed or any connection is made.
			var fltFirmwareFpgaResult = FwFpgaMatchDB.IsSubnetValidForFwFpgaDL(connData);
			if (!string.IsNullOrEmpty(fltFirmwareFpgaResult))
			{
				new Task(() => OnProcessEnded?.Invoke(fltFirmwareFpgaResult)).Start();
				return;
			}

			//set all local members
			switch (connData.CommChannelType)
			{
				case ChannelType.RS232:
				case ChannelType.RS485:
					// On serial links the password is sent with an "@#" prefix; on Ethernet and
					// UDP it is sent as Base64 of the text plus CR; on any other channel it is
					// sent as given.
					_Password = "@#" + password;
					break;
				case ChannelType.Ethernet:
				case ChannelType.UDP:
					_Password = Get64BaseStringWithCR(password);
					break;
				default:
					_Password = password;
					break;
			}
			_API = api;
			// The connection data is cloned, so changes the caller makes during the download do
			// not affect it, and the reconnect helpers can change addresses without touching the
			// caller's copy.
			_ConnectionData = connData.Clone();
			_FilePath = fwDataFile;
			_Target = target;
			// CAN with any send address other than 64 is treated as a daisy-chain download, which
			// later switches to address 64, the BOOT address.
			_ForceCAN_BootOver64 = connData.CommChannelType == ChannelType.CAN && connData.CAN_SendAddress != 64;
			_FileCurrentLineIndex = 0;
			_FwInfo = null;
			_IsCanceled = false;
			// _InProcess is set before the worker task starts, so a call right after this one is
			// already rejected.
			_InProcess = true;
			//MAS-02 DL NR190 - MAS-02 has two firmware downloads: a MainController and UsrController, marked USER1
			//User1 FW DL is identical to GPx00 MAS-02 FW (see below)
			if (connData.IsUser1)
			{
				new Task(DownloadFW_User1).Start();
				return;
			}
			//MAS-02 DL - The following specific code to MAS-02 has been added outside the "normal" FW DL cycle due to the major changes of the controller at firmware level.
			//Mnemonic, protocol, firmware file version and packets are different from the existing product (GP300,et)
			if (IsMAS02)
			{
				new Task(DownloadFW_MAS02).Start();
				return;
			}

			new Task(DownloadFW).Start();
		}

		/// <summary>
		/// Requests cancellation of the FW download process in progress.
		/// </summary>
		public void CancelProcess()
		{
			_IsCanceled = true;
		}

		#region Private functions

		/// <summary>
		/// MAS-02 path: it sends raw file bytes in packets of up to 700 bytes instead of file
		/// lines, and waits a fixed erase time because SendPassword does not wait for erasing here.
		/// </summary>
		private void DownloadFW_MAS02()
		{
			if (!ValidateDataAndConnect())
			{
				return;//message was sent to callback
			}

			// The query is sent only when the mnemonic table knows DontDownload, and a reply of
			// "1" aborts the download.
			if (_API.MessagesContainer.AllMnemonicsHashLow.Contains(DontDownload.ToLower())) //query command to check if AAComm version is compatible to the FW
			{
				var testResult = _API.SendReceive(new AACommMessage("ADontDownload"));
				if (!testResult.IsError && testResult.MsgReceived == "1")
				{
					DisconnectAndEndProcess("Please move DIP Switch 2 to 'off' position and power cycle the controller before downloading FW");
					return; //"DontDownload" message was sent to callback
				}
			}

			var retVal = _API.SendReceive(new AACommMessage("AIdentity[4]")); //the product with FW download should be checked before start downloading the FW, we send error on condition that we couldn't check it or if we fail to get the reply
			if (retVal.IsError)
			{
				DisconnectAndEndProcess("Failed reading controller BOOT version: " + retVal.MsgReceived);
				return; //error message was sent to callback
			}

			// In BOOT mode the controller type check is skipped.
			if (!retVal.IsBoot) //if in boot, no need to do further checks
			{
				if (!ValidateControllerType())
				{
					return; //error message was sent to callback
				}
			}

			if (!SendPassword(false))
			{
				return; //error message was sent to callback
			}

			//MAS-02 DL NR311 - No specific code is required, since the "normal" flow of the FW DL is used
			//wait while erasing
			Thread.Sleep(EraseFlashSec * 1000);

			OnDownloadStarted?.Invoke();
			OnStatus?.Invoke("Downloading FW data...");


			//Packets in new proprietary protocol :
			//last packet in download is flagged by '65535' '65535'
			//every other packet is flagged by '00' '00', sending up to 700 Bytes in each packet

			for (int fileIndex = 0; fileIndex < _MAS02FileData.Length;)
			{
				if (_IsCanceled)
				{
					DisconnectAndEndProcess("Download canceled.\nController isn't operational.\nPlease download firmware again.");
					return; //request to cancel came from the user
				}

				var sb = new StringBuilder();

				//set flags
				if (fileIndex + MAS02PacketSize >= _MAS02FileData.Length)
				{
					//if it's the last packet we expect to have different flags
					sb.Append(MAS02EOF);
					sb.Append(MAS02EOF);
				}
				else
				{
					//set normal flags
					sb.Append(MAS02Header);
					sb.Append(MAS02Header);
				}

				//add the data for this packet(which should be limited by size of MAS02PacketSize)
				for (int innerPacketBytes = Math.Min(fileIndex + MAS02PacketSize, _MAS02FileData.Length); fileIndex < innerPacketBytes; fileIndex++)
				{
					sb.Append((char)_MAS02FileData[fileIndex]);
				}

				//send packet
				var ansMsg = _API.SendReceive(new AACommMessage(sb.ToString(), MessageType.Firmware, 6000));
				//check result
				if (ansMsg.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
				{
					DisconnectAndEndProcess("Failed downloading FW packet. Reply: " + ansMsg.MsgReceived);
					return; //error message was sent to callback
				}

				// Progress runs from 0 to 1000; for example, after 700 of 2800 bytes it is 250.
				OnProgress?.Invoke((int)Math.Round(fileIndex * 1000.0 / _MAS02FileData.Length));
			}

			OnStatus?.Invoke(string.Format("Waiting for controller to reboot (about {0} seconds)...", 12)); //MAS-02 DL NR269 - the sendReceive function is not used since no answer is needed. 
			// No reply is awaited after the last packet; the fixed 12-second wait covers the
			// reboot before disconnecting.
			Thread.Sleep(12 * 1000);
			//02DL NR278 - Close the comm.
			DisconnectAndEndProcess(""); 
		}


		/// <summary>
		/// USER1 skips the identity and type checks and goes straight to the download command and
		/// data lines.
		/// </summary>
		private void DownloadFW_User1()
		{
			if (!ValidateDataAndConnect())
			{
				return; //error message was sent to callback
			}

			if (!SendPassword(false))
			{
				return; //error message was sent to callback
			}

			SendFwData();
		}

		private void DownloadFW()
		{
			if (!ValidateDataAndConnect())
			{
				return; //error message was sent to callback
			}

			// AIdentity[17] tells whether the controller is in BOOT mode, and on Ethernet its
			// number decides whether bulk sending is used.
			var retVal = _API.SendReceive(new AACommMessage("AIdentity[17]")); //the product with FW download should be checked before start downloading the FW, we send error on condition that we couldn't check it or if we fail to get the reply
			if (retVal.IsError)
			{
				DisconnectAndEndProcess("Failed reading controller BOOT version: " + retVal.MsgReceived);
				return; //error message was sent to callback
			}

			if (retVal.IsBoot)
			{
				var typeResult = _API.SendReceive(new AACommMessage("AIdentity[1]")); //get product type
				int currentType;
				// If parsing fails, currentType stays 0, which fails every type match below.
				int.TryParse(typeResult.MsgReceived.Replace("BOOT", ""), out currentType);
				bool hasErr = false;
				//verify that boot version matches initial product, since switch to boot works for any product
				if (_ConnectionData.ControllerType == 12) //GP310
				{
					if (currentType != 12)
					{
						hasErr = true;
					}
				}
				else if (_ConnectionData.ControllerType == 14) //GP420
				{
					if (currentType != 14)
					{
						hasErr = true;
					}
				}
				else if (_ConnectionData.ControllerType == 13) //GP520
				{
					if (currentType != 13)
					{
						hasErr = true;
					}
				}
				else if (!IsEC) //EtherCAT is not covered, other types will be validated by function ValidateControllerType below
				{ //controller types above 1005 are too many to check here one by one
					if (currentType != 1005)
					{ //1005 BOOT (GP300B)
						hasErr = true;
					}
				}
				if (hasErr)
				{
					DisconnectAndEndProcess("Connected product in BOOT mode (" + ProductTypes.IdToName(currentType) + ") doesn't match target type (" + ProductTypes.IdToName(_ConnectionData.ControllerType) + ")");
					return; //error message was sent to callback
				}
			}

			if (!retVal.IsBoot)
			{
				//verify correct product type
				if (!ValidateControllerType())
				{
					return; //error message was sent to callback
				}
			}

			//check if under Ethernet
			var isEthernet = (_ConnectionData.CommChannelType == ChannelType.Ethernet);
			//if under Ethernet, check version for sending bulks or lines
			if (isEthernet)
			{
				int currentType;
				int.TryParse(retVal.MsgReceived.Replace("BOOT", ""), out currentType);
				// Bulk lines are enabled for a version of 999, or for 1006 and above except 65535.
				_EthernetBulkSupported = (currentType == 999) || (currentType >= 1006 && currentType != 65535);
			}

			//send password
			if (!SendPassword(isEthernet))
			{
				return; //error message was sent to callback
			}
			// When an Ethernet controller is not in BOOT, the first password only switches it to
			// BOOT. It is then reached at the default address and the download command and
			// password are sent again, this time waiting the full erase time.
			if (isEthernet && !retVal.IsBoot)
			{
				//change IP to factory default (172.1.1.101)
				if (!ReconnectEthernetInBoot())
				{
					return; //error message was sent to callback
				}

				//send download command
				var result = _API.SendReceive(new AACommMessage(DlFwCommand));
				if (result.MsgReceived.IndexOf("PASSWORD:", StringComparison.OrdinalIgnoreCase) < 0)
				{
					DisconnectAndEndProcess(String.Format("Failed sending {0}. Reply: {1}", result.MsgSent, result.MsgReceived));
					return; //error message was sent to callback
				}
				//send password
				result = _API.SendReceive(new AACommMessage(_Password, MessageType.Firmware, EraseFlashSec * 1000));
				if (result.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
				{
					DisconnectAndEndProcess("Failed sending Password. Reply: " + result.MsgReceived);
					return; //error message was sent to callback
				}
			}

			//under CAN when not in BOOT, need to reset to BOOT communication address, since sending a message to BOOT address resets controller to BOOT mode.
			if (_ForceCAN_BootOver64)
			{
				if (!ReconnectCAN(64))
				{
					return; //error message was sent to callback
				}
			}

			SendFwData();
		}

		//return true if we can continue, or false if send/receive returned error
		private bool SendPassword(bool isEthernet)
		{
			// For USER1 the command is sent as Base64 with CR over the non-13 UDP message, and
			// debug echo is ignored.
			var isUser1 = _API.CurrentConnectionData.IsUser1;
			var downloadCommand = isUser1 ?
				GetNon13_UdpMessageWithCR(DlFwCommand) : new AACommMessage(DlFwCommand); //download command. USER1 uses fixed UDP 13
			var result = _API.SendReceive(downloadCommand);
			if (result.MsgReceived.IndexOf("PASSWORD:", StringComparison.OrdinalIgnoreCase) < 0)
			{
				DisconnectAndEndProcess(String.Format("Failed sending {0}. Reply: {1}", result.MsgSent, result.MsgReceived));
				return false;
			}
			OnStatus?.Invoke("Erasing flash (FW and User Program)..." + (IsMAS02 ? string.Format(" (about {0} seconds)", EraseFlashSec) : "")); //MAS-02 DL NR324 - Message to the user

			// For Ethernet and CAN daisy chains the reply is not awaited for long, because erasing
			// is handled later (after the BOOT reconnect) or not checked at all.
			var timeout = (isEthernet || _ForceCAN_BootOver64) ?
				1000 : //quick response if Ethernet or daisy CAN
				EraseFlashSec * 1000; //controller needs about 20 seconds to erase flash - verified 22 maximum

			//password message may need to be sent encoded
			result = _API.SendReceive(
				new AACommMessage(_Password, MessageType.Firmware, timeout) { IgnoreDebug13 = isUser1 });
			if (!(isEthernet || _ForceCAN_BootOver64)) //if Ethernet or CAN Daisy, don't check on result for performance
			{
				if (result.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
				{
					DisconnectAndEndProcess("Failed sending Password. Reply: " + result.MsgReceived);
					return false; //error message was sent to callback
				}
			}
			return true;
		}

		//main send FW loop for thhree target product groups: User1, Ethernet (TCP/IP and UDP), and CAN
		private void SendFwData()
		{
			OnDownloadStarted?.Invoke();
			OnStatus?.Invoke("Downloading FW data...");

			// _FileCurrentLineIndex is moved forward inside SendFileLine, by one line or by a bulk
			// of up to 10 lines.
			while (_FileCurrentLineIndex < _FileLines.Length)
			{
				if (_IsCanceled)
				{
					DisconnectAndEndProcess("Download canceled.\nController isn't operational.\nPlease download firmware again.");
					return; //request to cancel came from the user
				}
				var result = SendFileLine();
				if (result.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
				{
					DisconnectAndEndProcess("Failed downloading FW line. Reply: " + result.MsgReceived);
					return; //error message was sent to callback
				}
				OnProgress?.Invoke((int)Math.Round(_FileCurrentLineIndex * 1000.0 / _FileLines.Length));
			}

			OnStatus?.Invoke("Restarting controller...");
			Thread.Sleep(3000);
			DisconnectAndEndProcess("");
		}

		//return true if we can continue, or false if send/receive returned error
		private bool ReconnectCAN(int sendAddress)
		{
			// This always builds CAN connection data with only the addresses set, so other channel
			// settings come from the ConnectionData defaults.
			_API.Disconnect();
			var newConn = new ConnectionData
			{
				CommChannelType = ChannelType.CAN,
				CAN_SendAddress = sendAddress,
				CAN_ReceiveAddress = sendAddress + 1,
			};
			//change CAN address to BOOT (64)
			var retVal = _API.ConnectSilent(newConn);
			if (retVal != ConnectResult.Success)
			{
				DisconnectAndEndProcess(string.Format("Failed reconnecting CAN to {0}: {1}", sendAddress, retVal));
			}
			return retVal == ConnectResult.Success;
		}
		//return true if we can continue, or false if send/receive returned error
		private bool ReconnectEthernetInBoot()
		{
			_API.Disconnect();
			var newConn = _ConnectionData.Clone();
			newConn.ET_IP_1 = 172;
			newConn.ET_IP_2 = 1;
			newConn.ET_IP_3 = 1;
			newConn.ET_IP_4 = 101;
			newConn.ET_Port = 50000;
			OnStatus?.Invoke("Reconnecting TCP/IP...");
			var ip = System.Net.IPAddress.Parse(newConn.ET_IP_Str);
			// Polls up to 19 times, 100 ms apart, for the default address to answer a ping, then
			// tries to connect whether or not it answered.
			for (int i = 2; i <= 20; i++)
			{
				Thread.Sleep(100);
				if (ARPTools.PingAddress(ip))
				{
					break;
				}
				OnStatus?.Invoke(string.Format("Reconnecting TCP/IP... (Attempt {0}/{1})", i, 20));
			}
			var retVal = _API.ConnectSilent(newConn); //make sure device recovered before downloading FW
			if (retVal != ConnectResult.Success)
			{
				DisconnectAndEndProcess(string.Format("Failed reconnecting Ethernet to IP={0}: {1}", newConn.ET_IP_Str, retVal));
			}
			return retVal == ConnectResult.Success;
		}

		//build the data to send for each loop cycle
		private AACommEventArgs SendFileLine()
		{
			var dataToSend = "";
			var sb = new StringBuilder();
			// The index is moved forward before the bulk loop, so the bulk adds at most 9 more
			// lines, 10 in total.
			sb.Append(_FileLines[_FileCurrentLineIndex++]); //read current line and add it to memory
																	//if Ethernet and supported, send bulk (10 lines or until done)
			if (_ConnectionData.CommChannelType == ChannelType.Ethernet && _EthernetBulkSupported)
			{
				//ESI identifies and handshake lines differently, bulk lines not supported
				if (_FwInfo == null || (_FwInfo.Target != AACommFwInfo.Targets.EC_CM && _FwInfo.Target != AACommFwInfo.Targets.EC_ESI))
				{
					var lineEndIndex = Math.Min(_FileCurrentLineIndex + 9, _FileLines.Length);
					while (_FileCurrentLineIndex < lineEndIndex)
					{
						sb.Append(_FileLines[_FileCurrentLineIndex]);
						_FileCurrentLineIndex++;
					}
				}
			}
			//must convert line to send as Base64 + CR encoded over UDP 13
			dataToSend = _ConnectionData.IsUser1 ? Get64BaseStringWithCR(sb.ToString()) : sb.ToString();
			return _API.SendReceive(new AACommMessage(dataToSend, MessageType.Firmware, 6000)
			{ IgnoreDebug13 = _ConnectionData.IsUser1 }); //USER1 must send UDP 13 Base64 or debug echo may override the OK on receive
		}

		//return true if we can continue, or false if send/receive returned error
		private bool ValidateDataAndConnect()
		{
			var connectedHere = false;
			try
			{
				// The download opens its own connection, so an already open connection is refused.
				if (_API.IsConnected)
				{
					throw new Exception("AAComm is connected. Disconnect, and try again.");
				}
				var isEthernet = (_ConnectionData.CommChannelType == ChannelType.Ethernet);
				if (IsMAS02 && !isEthernet)
				{
					throw new Exception("MAS02 FW can be downloaded over Ethernet only");
				}
				if (IsEC && _ConnectionData.CommChannelType == ChannelType.CAN)
				{
					throw new Exception("EC products don't support FW DL over CAN");
				}
				if (_ForceCAN_BootOver64)
				{
					//verify CAN 64 is not connected or else FW download could destroy some user's device
					var testResult = _API.TestConnection(new ConnectionData { CommChannelType = ChannelType.CAN }, false);
					if (testResult == ConnectResult.Success)
					{
						throw new Exception(string.Format("Can't perform Download Firmware in a daisy chain if there is a device with address {0} in the chain", 64));
					}
				}

				if (isEthernet)
				{
					//verify that device in BOOT IP (172.1.1.101) is not connected, or else FW download process could destroy some user's device
					if (_ConnectionData.ET_IP_Str != ConnectionData.ET_IP_Default && ARPTools.PingAddress(ConnectionData.ET_IP_Default))
					{
						throw new Exception(string.Format("Can't perform Download Firmware if there is a device with IP address {0} on the network", ConnectionData.ET_IP_Default));
					}
				}
				//open connection to the controller
				var connectResult = _API.ConnectSilent(_ConnectionData);
				if (connectResult != ConnectResult.Success)
				{
					//Exceptions are not thrown in case of connection failure. Will return the status to the OnProcessEnded callback.
					throw new Exception(string.Format("Open connection failed: {0}", connectResult));
				}
				connectedHere = true;

				//verify if no other user connected to controller
				_VerifySingleAACommClient.SendQuerySync(_API);
				
				ValidateFwInfo();
				// The file is read only after connecting and validation pass, so a bad file is
				// reported after the connection is opened.
				ReadFileData();
				return true;
			}
			catch (Exception ex)
			{
				// A connection opened here is closed again; a connection that was already open
				// before this call is left untouched.
				if (connectedHere)
				{
					_API.Disconnect();
				}
				EndProcess(ex.Message);
				return false;
			}
		}

		private void ReadFileData()
		{
			try
			{
				if (IsMAS02)
				{
					_MAS02FileData = File.ReadAllBytes(_FilePath);
				}
				else if (_FwInfo != null && _FwInfo.Target == AACommFwInfo.Targets.EC_ESI)
				{
					// ESI firmware is binary and is turned into hex lines, so it goes through the
					// line loop like other files.
					_FileLines = _FwInfo.Convert_ESI_BinToHex(_FilePath).ToArray();
				}
				else
				{
					_FileLines = File.ReadAllLines(_FilePath);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed reading FW file: " + ex.Message);
			}
		}

		private void ValidateFwInfo()
		{
			//check new EC targets
			try
			{
				_FwInfo = new AACommFwInfo(_FilePath, _ConnectionData);
			}
			catch (Exception ex)
			{
				// Parsing failures matter only for EC products; for other products _FwInfo stays
				// null and the legacy flow continues.
				if (IsEC)
				{
					throw new Exception("Failed parsing FW data for an EC product: " + ex.Message);
				}
			}
			//if not an EC product, null is possible thrown above
			if (_FwInfo != null)
			{
				//if EC product, make sure it matches the selected target
				if (_FwInfo.Target != _Target)
				{
					throw new Exception(string.Format("Selected target ({0}) doesn't match selected FW file ({1})", _Target, _FwInfo.Target));
				}
				if (!_FwInfo.DataValid)
				{
					return;
				}

				//check cross version for new FW to target
				var verMajor = _API.SendReceive(new AACommMessage("AIdentity[31]"));
				var verMinor = _API.SendReceive(new AACommMessage("AIdentity[32]"));
				var verRefNum = _API.SendReceive(new AACommMessage("AIdentity[33]"));

				// The FPGA check is skipped when the three identity replies do not make a valid
				// version string, for example on error replies.
				if (Version.TryParse(verMajor.MsgReceived + "." + verMinor.MsgReceived + "." + verRefNum.MsgReceived, out Version fpgaVer))
				{
					FwFpgaMatchDB.Instance.VerifyExistingFpgaSupportsNewFw(_ConnectionData.ControllerType, _FwInfo.FwSystemVersion, fpgaVer);
				}
			}
		}

		private bool ValidateControllerType()
		{
			var retVal = _API.SendReceive(new AACommMessage("AIdentity[1]"));//product type
			if (retVal.IsError)
			{
				DisconnectAndEndProcess("Failed reading controller type: " + retVal.MsgReceived);
				return false;
			}
			//get product type value from reply string
			int type;
			// A reply that is not a number fails the same way as a type mismatch.
			if (!int.TryParse(retVal.MsgReceived, out type) || type != _ConnectionData.ControllerType)
			{
				DisconnectAndEndProcess(string.Format("Connected controller type ({0}) doesn't match expected type ({1}).", retVal.MsgReceived, _ConnectionData.ControllerType));
				return false;
			}
			return true;
		}

		private void DisconnectAndEndProcess(string status)
		{
			_API.Disconnect();
			EndProcess(status);
		}

		private void EndProcess(string status)
		{
			// The flag is cleared before the callback, so a new download can be started from
			// inside OnProcessEnded.
			_InProcess = false;
			//MAS-02 DL NR322 - this callback recieves on input the msg that is written in the output box.
			OnProcessEnded?.Invoke(status);
		}
		private string Get64BaseStringWithCR(string src)
		{
			// The CR is added before encoding, so it is part of the Base64 payload.
			return ToBase64String(Encoding.UTF8.GetBytes(src + "\r"));
		}

		public static AACommMessage GetNon13_UdpMessageWithCR(string message)
		{
			return GetNon13_UdpMessage(Encoding.UTF8.GetBytes(message + "\r"));
		}
		public static AACommMessage GetNon13_UdpMessage(byte[] bytes)
		{
			return new AACommMessage(ToBase64String(bytes)) { IgnoreDebug13 = true };
		}

		#endregion
	}
}
