/*
 * Drives a firmware download for one controller at a time, reporting every outcome through
 * OnProcessEnded, where an empty string means success. StartDownloadingSafe checks the file pair
 * and then calls StartDownloading, which stores the connection state and runs DownloadFW_MAS02 for
 * AGM800 or DownloadFW for other controllers on a pool thread. Both paths first call
 * ValidateDataAndConnect, then read controller identity, send the download command and password
 * through SendPassword, and stream data with cancel checks and progress. Every exit goes through
 * EndProcess, which clears _InProcess so another download can start.
 */
using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyvaZo.Extensions
{
    public class AACommDownloadFW
    {
        private CommAPI _API;
        /// <summary>
        /// Set only by StartDownloading, after all its guards pass, and cleared only by EndProcess;
        /// a second start while it is set is refused.
        /// </summary>
        private bool _InProcess;
        /// <summary>
        /// Checked once before each packet or line is sent, so a cancel takes effect only after the
        /// send in flight finishes.
        /// </summary>
        private bool _IsCanceled;

        /// <summary>
        /// Each AGM800 packet carries up to this many file bytes after a two-character marker.
        /// </summary>
        private const int MAS02PacketSize = 700;
        /// <summary>
        /// The final packet starts with two of these characters instead of MAS02Header.
        /// </summary>
        private const char MAS02EOF = (char)65535;
        private const char MAS02Header = (char)0;
        /// <summary>
        /// Used both as the timeout for the password reply and, on the AGM800 path, as a fixed
        /// 22000 ms wait after the password.
        /// </summary>
        private const int EraseFlashSec = 22;
        private const int FwReload_MAS02_ResetDelaySec = 20;

        private string _FilePath;
        private string[] _FileLines;
        private byte[] _MAS02FileData;
        /// <summary>
        /// Index of the next line to send; SendFileLine advances it and StartDownloading resets it
        /// to 0.
        /// </summary>
        private int _FileCurrentLineIndex;
        private string _Password;
        private ConnectionData _ConnectionData;
        private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();
        private bool _EthernetBulkSupported;
        /// <summary>
        /// True for CAN links whose send address isn't 64: the password is sent without waiting for
        /// a reply, and DownloadFW reconnects to address 64 before sending data.
        /// </summary>
        private bool _ForceCAN_BootOver64;
        private AACommFwInfo _FwInfo;
        private AACommFwInfo.Targets _Target;

        public Action<string> OnStatus { get; set; }
        public Action<int> OnProgress { get; set; }
        public Action OnDownloadStarted { get; set; }
        public Action<string> OnProcessEnded { get; set; }
        private bool IsEC => _ConnectionData.IsEC;

        /// <summary>
        /// _FwInfo stays null until ValidateFwInfo sets it, so before that point, or for other
        /// targets, the command is "ADownloadFW".
        /// </summary>
        private string DlFwCommand
        {
            get
            {
                if (_FwInfo != null && _FwInfo.Target == AACommFwInfo.Targets.EC_CM)
                    return "ADownloadCM";
                if (_FwInfo != null && _FwInfo.Target == AACommFwInfo.Targets.EC_ESI)
                    return "ADownloadESI";
                return "ADownloadFW";
            }
        }


        /// <summary>
        /// Argument and file checks run before anything starts; any exception becomes an "Error:
        /// ..." callback on a pool thread, and StartDownloading is then not called.
        /// </summary>
        public void StartDownloadingSafe(CommAPI api, ConnectionData connData, string fwDataFile, string verFile, string password, bool verifyCurrentRatings,
            AACommFwInfo.Targets target = AACommFwInfo.Targets.Legacy)
        {
            try
            {
                if (api == null)
                    throw new ArgumentException("Invalid input argument: CommAPI");
                if (connData == null)
                    throw new ArgumentException("Invalid input argument: ConnectionData");
                if (password == null)
                    throw new ArgumentException("Invalid input argument: Password");

                // A separate instance used only for these checks; ValidateFwInfo builds its own
                // instance later, after the connection is open.
                AACommFwInfo infoFromDataFile = new AACommFwInfo(fwDataFile, connData);
                infoFromDataFile.ValidateFwFiles(connData, verFile);
                if (verifyCurrentRatings)
                    infoFromDataFile.VerifyCurrents(api, connData);

                StartDownloading(api, connData, fwDataFile, password, target);
            }
            catch (Exception ex)
            {
                // The error is reported on a pool thread, so OnProcessEnded never runs on the
                // caller's thread.
                Task.Run(() => OnProcessEnded?.Invoke("Error: " + ex.Message));
            }
        }

        /// <summary>
        /// Returns at once; the download runs on a pool thread and reports its end only through
        /// OnProcessEnded.
        /// </summary>
        public void StartDownloading(CommAPI api, ConnectionData connData, string fwDataFile, string password, AACommFwInfo.Targets target = AACommFwInfo.Targets.Legacy)
        {
            if (_InProcess)
            {
                Task.Run(() => OnProcessEnded?.Invoke("FW Download is already in progress!"));
                return;
            }

            // Runs before any field changes, so a refusal leaves the state of an earlier run
            // untouched.
            string errMsg = FwFpgaMatchDB.IsSubnetValidForFwFpgaDL(connData);
            if (!string.IsNullOrEmpty(errMsg))
            {
                Task.Run(() => OnProcessEnded?.Invoke(errMsg));
                return;
            }

            if (connData.CommChannelType == ChannelType.RS_232)
                _Password = "@#" + password; // When serial port, send the password with two extra bytes
            else
                _Password = password;

            _API = api;
            // All later reads, including IsEC, use this clone and not the caller's object.
            _ConnectionData = connData.Clone();
            _FilePath = fwDataFile;
            _Target = target;
            // Example: CAN with send address 10 gives true; CAN with address 64, or any other
            // channel, gives false.
            _ForceCAN_BootOver64 = connData.CommChannelType == ChannelType.CAN && connData.CAN_SendAddress != 64;
            _FileCurrentLineIndex = 0;
            // Cleared so DlFwCommand falls back to "ADownloadFW" until ValidateFwInfo runs.
            _FwInfo = null;
            _IsCanceled = false;
            _InProcess = true;

            // AGM800 data is streamed as raw bytes in fixed-size packets; other controllers
            // receive the file line by line.
            if (connData.IsAGM800)
                Task.Run(DownloadFW_MAS02);
            else
                Task.Run(DownloadFW);
        }

        public void CancelProcess()
        {
            _IsCanceled = true;
        }

        /// <summary>
        /// AGM800 path: connect and validate, refuse if the controller reports its block flag,
        /// check type unless it is in boot mode, erase through the password, wait, then send
        /// 700-byte packets.
        /// </summary>
        private void DownloadFW_MAS02()
        {
            if (!ValidateDataAndConnect())
                return;

            AACommEventArgs e;
            // Only asked when the controller's message set has DontDownload; a reply of exactly
            // "1" stops the download.
            if (_API.MessagesContainer.Contains("DontDownload"))
            {
                e = _API.SendReceive(new SyvaZoMessage("ADontDownload"));
                if (!e.IsError && e.MsgReceived == "1")
                {
                    DisconnectAndEndProcess("Please move DIP Switch 2 to 'off' position and power cycle the controller before downloading FW");
                    return;
                }
            }

            // The IsBoot flag of this reply decides whether the controller type check is skipped.
            e = _API.SendReceive(new SyvaZoMessage("AIdentity[4]"));
            if (e.IsError)
            {
                DisconnectAndEndProcess("Failed reading controller BOOT version: " + e.MsgReceived);
                return;
            }

            if (!e.IsBoot)
            {
                // Verify this is the target controller type
                if (!ValidateControllerType())
                    return;
            }


            // The reply is awaited for up to EraseFlashSec seconds, because isEthernet is passed
            // as false.
            if (!SendPassword(false))
                return;

            // After the password reply, a further fixed wait of EraseFlashSec seconds passes
            // before the first packet.
            Thread.Sleep(EraseFlashSec * 1000);

            // Send FW data
            OnDownloadStarted?.Invoke();
            OnStatus?.Invoke("Downloading FW data...");

            // Example with 1500 bytes: bytes 0–699 and 700–1399 go with header markers; at pos
            // 1400, 1400+700 >= 1500, so bytes 1400–1499 go with the EOF marker (with 1400 bytes,
            // bytes 700–1399 do).
            int pos = 0;
            while (pos < _MAS02FileData.Length)
            {
                if (_IsCanceled)
                {
                    DisconnectAndEndProcess("Download canceled.\nController isn't operational.\nPlease download firmware again.");
                    return;
                }

                StringBuilder sb = new StringBuilder();
                if (pos + MAS02PacketSize >= _MAS02FileData.Length)
                {
                    // Include the EOF mark for the last packet
                    sb.Append(MAS02EOF);
                    sb.Append(MAS02EOF);
                }
                else
                {
                    sb.Append(MAS02Header);
                    sb.Append(MAS02Header);
                }

                // The loop moves pos itself; i holds the packet's end index, capped at the file
                // length.
                for (int i = Math.Min(pos + MAS02PacketSize, _MAS02FileData.Length); pos < i; pos++)
                {
                    // Each byte becomes one char with the same value, 0 to 255.
                    sb.Append((char)_MAS02FileData[pos]);
                }

                // Each packet waits up to 6000 ms, and the reply must contain "OK" in any case.
                AACommEventArgs resp = _API.SendReceive(new SyvaZoMessage(sb.ToString(), MessageType.Firmware, 6000));
                if (resp.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    DisconnectAndEndProcess("Failed downloading FW packet. Reply: " + resp.MsgReceived);
                    return;
                }

                // Progress uses a 0–1000 scale: pos 700 of 1500 bytes gives 467.
                OnProgress?.Invoke((int)Math.Round(pos * 1000.0 / _MAS02FileData.Length));
            }

            // Return
            OnStatus?.Invoke($"Waiting for controller to reboot (about {FwReload_MAS02_ResetDelaySec} seconds)...");
            // Waits a fixed FwReload_MAS02_ResetDelaySec seconds, then disconnects and reports
            // success with an empty string.
            Thread.Sleep(FwReload_MAS02_ResetDelaySec * 1000);
            DisconnectAndEndProcess(string.Empty);
        }

        /// <summary>
        /// Non-AGM800 path: connect and validate, check the product in boot mode or the type
        /// otherwise, send the password, reconnect for Ethernet or for CAN not at 64 when needed,
        /// then stream lines.
        /// </summary>
        private void DownloadFW()
        {
            if (!ValidateDataAndConnect())
                return;

            // IsBoot comes from this reply, and on Ethernet its text is parsed again below to get
            // the product id.
            AACommEventArgs e = _API.SendReceive(new SyvaZoMessage("AIdentity[17]"));
            if (e.IsError)
            {
                DisconnectAndEndProcess("Failed reading controller BOOT version: " + e.MsgReceived);
                return;
            }

            if (e.IsBoot)
            {
                // Verify this is the target controller type
                AACommEventArgs typeReply = _API.SendReceive(new SyvaZoMessage("AIdentity[1]"));
                // "BOOT" is removed before parsing; if parsing fails, productId is 0, which
                // doesn't match 1005.
                int.TryParse(typeReply.MsgReceived.Replace("BOOT", ""), out var productId);

                if (!IsEC && productId != 1005) // no BootSecOnly for EC 
                {
                    DisconnectAndEndProcess("Connected product in BOOT mode " +
                        $"({ProductTypes.IdToName(productId)}) doesn't match target type " +
                        $"({ProductTypes.IdToName(_ConnectionData.ControllerType)})");
                    return;
                }
            }


            if (!e.IsBoot)
            {
                // Verify this is the target controller type
                if (!ValidateControllerType())
                    return;
            }

            // _EthernetBulkSupported is assigned only here; SendFileLine also checks for Ethernet,
            // so a value left from an earlier run is not used on other channels.
            bool isEthernet = _ConnectionData.CommChannelType == ChannelType.Ethernet;

            if (isEthernet)
            {
                // Example: 1005 gives false, 1010 gives true, and 65535 gives false.
                int.TryParse(e.MsgReceived.Replace("BOOT", ""), out var productId);
                _EthernetBulkSupported = productId == 999 ||         // Opal TCP/IP
                    (productId >= 1006 && productId != 65535);       // Gen Two
            }

            // On Ethernet this call doesn't wait for the password reply.
            if (!SendPassword(isEthernet))
                return;

            // When the controller was running firmware and not boot code, it is reached again over
            // TCP/IP, and the command and password are sent again; this time the code waits for OK
            // up to EraseFlashSec seconds.
            if (isEthernet && !e.IsBoot)
            {
                if (!ReconnectEthernetInBoot())
                    return;

                e = _API.SendReceive(new SyvaZoMessage(DlFwCommand));
                if (e.MsgReceived.IndexOf("PASSWORD:", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    DisconnectAndEndProcess("Failed sending " + e.MsgSent + ". Reply: " + e.MsgReceived);
                    return;
                }
                else
                {
                    e = _API.SendReceive(new SyvaZoMessage(_Password, MessageType.Firmware, EraseFlashSec * 1000));
                    if (e.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        DisconnectAndEndProcess("Failed sending Password. Reply: " + e.MsgReceived);
                        return;
                    }
                }
            }

            // Special Case: Reconnect (back) to CAN 64
            if (_ForceCAN_BootOver64)
            {
                // Data must go to address 64, while the command and password went to the
                // configured address.
                if (!ReconnectCAN(64))
                    return;
            }

            // Send FW data
            SendFwData();
        }

        /// <summary>
        /// Sends DlFwCommand, requires "PASSWORD:" in the reply, then sends _Password; it returns
        /// false after it has already disconnected and reported the failure.
        /// </summary>
        private bool SendPassword(bool isEthernet)
        {
            // Send the Password command
            AACommEventArgs e = _API.SendReceive(new SyvaZoMessage(DlFwCommand));
            if (e.MsgReceived.IndexOf("PASSWORD:", StringComparison.OrdinalIgnoreCase) < 0)
            {
                DisconnectAndEndProcess("Failed sending " + e.MsgSent + ". Reply: " + e.MsgReceived);
                return false;
            }

            // Send the Password
            OnStatus?.Invoke("Erasing flash (FW and User Program)..." + (_ConnectionData.IsAGM800 ? $" (about {EraseFlashSec} seconds)" : ""));

            // If using Ethernet, don't wait for reply
            // If using CAN to address 64, don't wait for reply
            bool noReplyRequired = isEthernet || _ForceCAN_BootOver64;
            // With no reply required, the reply after 1000 ms is ignored; otherwise it is awaited
            // for up to 22000 ms.
            int responseTimeout = noReplyRequired ? 1000 : EraseFlashSec * 1000; // Wait up to EraseFlashSec sec before getting reply
            e = _API.SendReceive(new SyvaZoMessage(_Password, MessageType.Firmware, responseTimeout));
            if (!noReplyRequired)
            {
                if (e.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    DisconnectAndEndProcess("Failed sending Password. Reply: " + e.MsgReceived);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends lines until the index reaches the end or a cancel is seen; any reply without OK
        /// ends the run with the controller left mid-download.
        /// </summary>
        private void SendFwData()
        {
            OnDownloadStarted?.Invoke();
            OnStatus?.Invoke("Downloading FW data...");
            while (_FileCurrentLineIndex < _FileLines.Length)
            {
                if (_IsCanceled)
                {
                    DisconnectAndEndProcess("Download canceled.\nController isn't operational.\nPlease download firmware again.");
                    return;
                }

                // Advances _FileCurrentLineIndex by one, or by up to ten for Ethernet bulk.
                AACommEventArgs e = SendFileLine();

                if (e.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    DisconnectAndEndProcess("Failed downloading FW line. Reply: " + e.MsgReceived);
                    return;
                }

                // Progress uses a 0–1000 scale: 250 of 1000 lines sent gives 250.
                OnProgress?.Invoke((int)Math.Round(_FileCurrentLineIndex * 1000.0 / _FileLines.Length));
            }

            // Return
            OnStatus?.Invoke("Restarting controller...");
            // A fixed 3 s wait before the connection is dropped and success is reported.
            Thread.Sleep(3000);
            DisconnectAndEndProcess(string.Empty);
        }

        /// <summary>
        /// Builds a connection that sets only the CAN fields; the receive address is the send
        /// address plus 1, so 64 gives 65. On failure it reports the error itself, so callers only
        /// return.
        /// </summary>
        private bool ReconnectCAN(int sendAddress)
        {
            _API.Disconnect();
            ConnectionData connectData = new ConnectionData()
            {
                CommChannelType = ChannelType.CAN,
                CAN_SendAddress = sendAddress,
                CAN_ReceiveAddress = sendAddress + 1
            };
            ConnectResult result = _API.ConnectSilent(connectData);
            if (result != ConnectResult.Success)
            {
                DisconnectAndEndProcess($"Failed reconnecting CAN to {sendAddress}: {result}");
            }
            return (result == ConnectResult.Success);
        }

        /// <summary>
        /// Reconnects to the BOOT address ET_IP_Default:50000 after up to 19 pings, 100 ms apart (i
        /// from 2 to 20); it connects whether or not a ping answered.
        /// </summary>
        private bool ReconnectEthernetInBoot()
        {
            _API.Disconnect();
            ConnectionData connectData = _ConnectionData.Clone();
            connectData.SetET_IP(ConnectionData.ET_IP_Default);
            connectData.ET_Port = 50000;

            int retry = 20;
            OnStatus?.Invoke("Reconnecting TCP/IP...");
            IPAddress address = IPAddress.Parse(connectData.ET_IP_Str);
            for (int i = 2; i <= retry; i++)
            {
                Thread.Sleep(100);
                if (ARPTools.PingAddress(address))
                    break;
                OnStatus?.Invoke($"Reconnecting TCP/IP... (Attempt {i}/{retry})");
            }

            ConnectResult result = _API.ConnectSilent(connectData);
            if (result != ConnectResult.Success)
            {
                DisconnectAndEndProcess($"Failed reconnecting Ethernet to IP={connectData.ET_IP_Str}: {result}");
            }
            return (result == ConnectResult.Success);
        }

        private AACommEventArgs SendFileLine()
        {
            // The normal operation mode is to send a single line (except Gen2 g-command)
            StringBuilder sb = new StringBuilder();
            sb.Append(_FileLines[_FileCurrentLineIndex++]);

            // Special Optimization: Send multiple g commands in one packet
            if (_ConnectionData.CommChannelType == ChannelType.Ethernet && _EthernetBulkSupported &&
                (_FwInfo == null || (_FwInfo.Target != AACommFwInfo.Targets.EC_CM && _FwInfo.Target != AACommFwInfo.Targets.EC_ESI)))
            {
                // The first line is already taken, so nine more make a maximum of ten per message.
                int max = Math.Min(_FileCurrentLineIndex + 9, _FileLines.Length); // Send UP to 10 g commands in one packet
                while (_FileCurrentLineIndex < max)
                {
                    sb.Append(_FileLines[_FileCurrentLineIndex]);
                    _FileCurrentLineIndex++;
                }
            }

            return _API.SendReceive(new SyvaZoMessage(sb.ToString(), MessageType.Firmware, 6000));
        }

        /// <summary>
        /// Checks the channel preconditions, opens the connection, then validates the firmware info
        /// and reads the file; any exception ends the process through EndProcess and returns false,
        /// after disconnecting if the connection was opened here.
        /// </summary>
        private bool ValidateDataAndConnect()
        {
            bool connected = false;
            try
            {
                // The method opens its own connection from _ConnectionData, so an existing
                // connection is refused.
                if (_API.IsConnected)
                    throw new Exception("AAComm is connected. Disconnect, and try again.");

                bool isEthernet = _ConnectionData.CommChannelType == ChannelType.Ethernet;

                if (_ConnectionData.IsAGM800 && !isEthernet)
                    throw new Exception("AGM800 FW can be downloaded over Ethernet only");

                if (IsEC && _ConnectionData.CommChannelType == ChannelType.CAN)
                    throw new Exception("EC products don't support FW DL over CAN");

                // Check to see if there is a device with CAN address 64
                if (_ForceCAN_BootOver64)
                {
                    // A CAN connection that sets only the channel type; a successful test is
                    // reported as a device at address 64 in the chain.
                    ConnectionData testCD = new ConnectionData() { CommChannelType = ChannelType.CAN };
                    if (_API.TestConnection(testCD, false) == ConnectResult.Success)
                        throw new Exception($"Can't perform Download Firmware in a daisy chain if there is a device with address {64} in the chain");
                }

                // Checked only when the target IP isn't the default; a reply from the default IP
                // on the network blocks the download.
                if (isEthernet && _ConnectionData.ET_IP_Str != ConnectionData.ET_IP_Default && ARPTools.PingAddress(ConnectionData.ET_IP_Default))
                {
                    throw new Exception("Can't perform Download Firmware if there is a device with IP address " + ConnectionData.ET_IP_Default + " on the network");
                }

                // Establish new connection with entered connection data
                ConnectResult connResult = _API.ConnectSilent(_ConnectionData);
                if (connResult != ConnectResult.Success)
                    throw new Exception($"Open connection failed: {connResult}");
                connected = true;

                _VerifySingleAACommClient.SendQuerySync(_API);

                // ReadFileData must follow ValidateFwInfo, because choosing the EC_ESI conversion
                // depends on _FwInfo.
                ValidateFwInfo();
                ReadFileData();

                return true;
            }
            catch (Exception ex)
            {
                if (connected)
                    _API.Disconnect();
                EndProcess(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any read or conversion error is thrown again with a "Failed reading FW file" prefix,
        /// which ValidateDataAndConnect turns into the end message.
        /// </summary>
        private void ReadFileData()
        {
            try
            {
                if (_ConnectionData.IsAGM800)
                    _MAS02FileData = File.ReadAllBytes(_FilePath);
                else if (_FwInfo != null && _FwInfo.Target == AACommFwInfo.Targets.EC_ESI)
                    _FileLines = _FwInfo.Convert_ESI_BinToHex(_FilePath).ToArray();
                else
                    _FileLines = File.ReadAllLines(_FilePath);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed reading FW file: " + ex.Message);
            }
        }

        /// <summary>
        /// For non-EC controllers a parse failure leaves _FwInfo null and skips all checks.
        /// Otherwise the target must match the file, and when DataValid is set, identities 31–33
        /// form an FPGA version: "2", "1" and "5" give 2.1.5. If that text doesn't parse, the FPGA
        /// check is skipped.
        /// </summary>
        private void ValidateFwInfo()
        {
            try
            {
                _FwInfo = new AACommFwInfo(_FilePath, _ConnectionData);
            }
            catch (Exception ex)
            {
                // EC can error without FW info class initializing successfully (unknown product, checksum failure, etc.).
                // Let normal parsing methods fail for these cases.
                if(IsEC)
                    throw new Exception("Failed parsing FW data for an EC product: " + ex.Message);
            }

            if (_FwInfo == null)
                return;

            // Target selection must match file data
            if (_FwInfo.Target != this._Target)
                throw new Exception($"Selected target ({_Target}) doesn't match selected FW file ({_FwInfo.Target})");

            // No validation is performed for known products
            if (!_FwInfo.DataValid)
                return;

            // Make sure there is an adequate FPGA version for the new FW
            AACommEventArgs vMajor = _API.SendReceive(new SyvaZoMessage("AIdentity[31]"));
            AACommEventArgs vRev = _API.SendReceive(new SyvaZoMessage("AIdentity[32]"));
            AACommEventArgs vSub = _API.SendReceive(new SyvaZoMessage("AIdentity[33]"));
            if (Version.TryParse(vMajor.MsgReceived + "." + vRev.MsgReceived + "." + vSub.MsgReceived, out var fpgaVer))
            {
                FwFpgaMatchDB.Instance.VerifyExistingFpgaSupportsNewFw(
                    _ConnectionData.ControllerType, _FwInfo.FwSystemVersion, fpgaVer);
            }
        }

        /// <summary>
        /// Reads identity 1 and requires it to parse to ControllerType; on mismatch or error it
        /// disconnects and reports, then returns false.
        /// </summary>
        private bool ValidateControllerType()
        {
            // Verify this is the target controller type
            AACommEventArgs e = _API.SendReceive(new SyvaZoMessage("AIdentity[1]"));
            if (e.IsError)
            {
                DisconnectAndEndProcess("Failed reading controller type: " + e.MsgReceived);
                return false;
            }
            else if (!int.TryParse(e.MsgReceived, out int ctrlType) || ctrlType != _ConnectionData.ControllerType)
            {
                DisconnectAndEndProcess($"Connected controller type ({e.MsgReceived}) doesn't match expected type ({_ConnectionData.ControllerType}).");
                return false;
            }
            return true;
        }

        private void DisconnectAndEndProcess(string status)
        {
            _API.Disconnect();
            EndProcess(status);
        }

        /// <summary>
        /// _InProcess is cleared before the callback, so a handler may start a new download.
        /// </summary>
        private void EndProcess(string status)
        {
            _InProcess = false;
            OnProcessEnded?.Invoke(status);
        }
    }
}
