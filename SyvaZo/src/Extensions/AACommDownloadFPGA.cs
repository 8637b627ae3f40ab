/*
 * Flashes a new FPGA image onto a controller over RS-232 or Ethernet. StartDownloading validates
 * the arguments, connects, checks firmware and boot support, parses the version and data files,
 * and checks product type and firmware compatibility; only then does it start DownloadFPGA on a
 * worker task. DownloadFPGA sends the start command and password, and on Ethernet reconnects to a
 * fixed download address. It then sends the algo and data sizes, streams the bytes in checksummed
 * hex packets, sends the end command and waits for the reset. Every outcome, validation errors
 * included, arrives through OnProcessEnded, with an empty string meaning success; _InProcess
 * blocks a second start and also stops RollPBar once EndProcess clears it.
 */
using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace SyvaZo.Extensions
{
    public class AACommDownloadFPGA
    {
        /// <summary>
        /// All callbacks are invoked from worker tasks, never on the thread that called
        /// StartDownloading.
        /// </summary>
        public Action<string> OnStatus { get; set; }
        /// <summary>
        /// Values are tenths of a percent, 0 to 1000, while data streams; during finalization
        /// RollPBar sends a cycling value instead.
        /// </summary>
        public Action<int> OnProgress { get; set; }
        /// <summary>
        /// Invoked twice in a run: once when the worker starts and again just before data streaming
        /// begins.
        /// </summary>
        public Action OnDownloadStarted { get; set; }
        public Action<string> OnProcessEnded { get; set; }

        private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();

        private CommAPI _API;
        /// <summary>
        /// Set true only after every start check passes and cleared only by EndProcess; RollPBar
        /// uses it as its loop condition.
        /// </summary>
        private bool _InProcess;
        /// <summary>
        /// Read once per packet in the streaming loop, so cancellation takes effect at the next
        /// packet boundary and has no effect before or after streaming.
        /// </summary>
        private bool _IsCanceled;
        private string _Password;
        private ConnectionData _ConnectionData;

        private string _Version;
        private int _AlgoSize;
        private int _DataSize;
        /// <summary>
        /// Plain sum of all data bytes as stated in the version file; ReadDataFiles compares it
        /// with the sum it computes itself.
        /// </summary>
        private int _CRC;
        private int _ProductType;
        /// <summary>
        /// Holds the parsed data bytes, plus one trailing zero when the declared data size is odd.
        /// </summary>
        private List<byte> _DataBytes;

        public void StartDownloading(CommAPI api, ConnectionData connData, string fpgaDataFile, string verFile, string password)
        {
            var connected = false;
            try
            {
                // Runs before anything touches the connection, so a call made while a run is
                // active fails without side effects.
                Validate(_InProcess, api, connData, password);
                switch (connData.CommChannelType)
                {
                    case ChannelType.RS_232: _Password = password; break;
                    // On Ethernet the password is sent with a prefix; any other channel type is
                    // rejected before connecting.
                    case ChannelType.Ethernet: _Password = "@#" + password; break;
                    default: throw new ArgumentException(string.Format("FPGA Download is not supported over selected connection type: {0}", connData.CommChannelType));
                }

                var res = api.Connect(connData, false);
                if(res == ConnectResult.FailControllerInBootMode) throw new ArgumentException("FPGA download not supported in BOOT mode");
                if (res != ConnectResult.Success) throw new ArgumentException(string.Format("Open connection failed: {0}", res));
                connected = true;

                var downFpga = api.MessagesContainer.GetDataFromMnemonic("DownloadFPGA");
                if (downFpga == null || downFpga.Implemented == 0) throw new ArgumentException("FPGA download not supported by controller FW version " + api.IdentityContainer.Versions.FirmwareVersionStr);
                // Boot version is held multiplied by 1000, e.g. 1012 is shown as 1.012 and
                // rejected, while 1013 or higher passes.
                if (api.IdentityContainer.Versions.BootFirmwareVersion < 1013) throw new ArgumentException(string.Format("FPGA download not supported by controller BOOT FW version {0:F3}", api.IdentityContainer.Versions.BootFirmwareVersion / 1000.0));
                
                // Both files are parsed and checked before anything is written to the device; a
                // missing field or checksum mismatch throws here.
                ReadDataFiles(fpgaDataFile, verFile);
                
                // A ProductType of 0, or no ProductType line, means the file is not tied to a
                // product.
                if (_ProductType != 0 && _ProductType != connData.ControllerType) 
                    throw new ArgumentException("Selected FPGA file is intended for '" + ProductTypes.IdToName(_ProductType) + "' but attempted to flash '" + ProductTypes.IdToName(connData.ControllerType) + "'");

                FwFpgaMatchDB.Instance.VerifyExistingFwSupportsNewFpga(connData.ControllerType, _Version, api.IdentityContainer.Versions.FirmwareSystemVersion);
                _VerifySingleAACommClient.SendQuerySync(api);
                
                // Run state is assigned only after every check has passed, so a failed start
                // leaves _InProcess false.
                _API = api;
                _ConnectionData = connData.Clone();
                _IsCanceled = false;
                _InProcess = true;
                // StartDownloading returns at once; the rest of the run happens on this task.
                var task = Task.Run(new Action(DownloadFPGA));
            }
            catch (Exception exc)
            {
                // A start that fails after connecting closes the link again, so that the next
                // start is not refused as connected.
                if (connected) api.Disconnect();
                // Start errors are reported on a separate task, so OnProcessEnded always fires
                // asynchronously, even for argument errors.
                var task = Task.Run(() => { OnProcessEnded?.Invoke(exc.Message); });
            }
        }

        public void CancelProcess()
        {
            _IsCanceled = true;
        }

        /// <summary>
        /// Shared with AACommDownloadFPGAEtherCat. Checks run in order and the first failure
        /// throws; on Ethernet only the default IP is accepted, which the download reconnects to,
        /// except for an EtherCAT product, whose download stays on its link; the subnet check
        /// signals failure by returning non-empty text.
        /// </summary>
        internal static void Validate(bool inProcess, CommAPI api, ConnectionData connData, string password)
        {
            if (inProcess)
            {
                throw new ArgumentException("FPGA Download is already in progress!");
            }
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
            if (api.IsConnected)
            {
                throw new ArgumentException("AAComm must be disconnected!");
            }
            if (connData.IsAGM800)
            {
                throw new ArgumentException("FPGA download not supported for AGM800");
            }
            if (connData.CommChannelType == ChannelType.Ethernet && !connData.IsEC && connData.ET_IP_Str != ConnectionData.ET_IP_Default)
            {
                throw new Exception("FPGA download is supported only over " + ConnectionData.ET_IP_Default + " IP address");
            }
            var error = FwFpgaMatchDB.IsSubnetValidForFwFpgaDL(connData);
            if (!string.IsNullOrEmpty(error))
            {
                throw new ArgumentException(error);
            }
        }

        /// <summary>
        /// Version file lines take the form "Key: value"; blank lines and lines starting with "//"
        /// are skipped, and a repeated key overwrites the earlier value. The data file is a
        /// comma-separated list of hex tokens, each with a two-character prefix, e.g. "0x01, 0xFF"
        /// gives bytes 1 and 255, whose sum of 256 must equal the CRC line.
        /// </summary>
        private void ReadDataFiles(string datFile, string verFile)
        {
            _Version = "";
            _ProductType = _CRC = _DataSize = _AlgoSize = 0;
            var ver = File.ReadAllLines(verFile);
            for (int i = 0; i < ver.Length; i++)
            {
                var line = ver[i].Trim();
                if (line.StartsWith("//") || line.Length == 0) continue;
                // Version keeps only the text between the first and second colon; the numeric keys
                // go through GetValue, which rejects any extra colon.
                if (line.StartsWith("Version:")) _Version = line.Split(':')[1].Trim();
                else if (line.StartsWith("Algo size:")) _AlgoSize = GetValue(line);
                else if (line.StartsWith("Data size:")) _DataSize = GetValue(line);
                else if (line.StartsWith("CRC:")) _CRC = GetValue(line);
                else if (line.StartsWith("ProductType:")) _ProductType = GetValue(line);
            }

            // A zero value counts as missing; ProductType is optional and not checked here.
            if (_Version.Length == 0 || _AlgoSize == 0 || _DataSize == 0 || _CRC == 0)
                throw new ArgumentException("Missing data in 'version' file");

            var text = File.ReadAllText(datFile);
            var dat = text.Split(',');
            _DataBytes = new List<byte>();
            uint crcValue = 0;
            foreach (var value in dat)
            {
                // Substring(2) drops the two-character prefix, e.g. "0x1F" parses as 31.
                byte b = byte.Parse(value.Trim().Substring(2), NumberStyles.HexNumber);
                crcValue += b;
                _DataBytes.Add(b);
            }
            //Odd number of bytes cannot be sent. Add one dummy byte
            if ((_DataSize % 2) == 1) _DataBytes.Add(0);

            if (crcValue != _CRC)
                throw new ArgumentException(string.Format("CRC mismatch: version file: {0} vs. data file: {1}", _CRC, crcValue));
        }

        /// <summary>
        /// Runs on a worker thread. Every step throws on error and the single catch routes to
        /// EndProcess, so each run ends in exactly one OnProcessEnded call.
        /// </summary>
        private void DownloadFPGA()
        {
            OnDownloadStarted?.Invoke();
            OnStatus?.Invoke("Initializing FPGA download...");
            try
            {
                TrySend(new SyvaZoMessage("ADownloadFPGA"), "Initialize FPGA download");
                // Sent directly rather than through TrySend, because an error reply containing the
                // fatal marker is accepted and the run continues; any other error aborts.
                var res = _API.SendReceive(new SyvaZoMessage(_Password, MessageType.Firmware, 1000));
                if(res.IsError && !res.MsgReceived.Contains("!@#FATAL: "))
                    throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(res));

                // After the start command on Ethernet, the link is rebuilt at ET_IP_Default, port
                // 50000: disconnect, short pause, three pings, then a silent connect; a failed
                // connect aborts the run.
                if (_ConnectionData.CommChannelType == ChannelType.Ethernet)
                {
                    _API.Disconnect();
                    Thread.Sleep(100);
                    var dlIpConnData = _ConnectionData.Clone();
                    dlIpConnData.SetET_IP(ConnectionData.ET_IP_Default);
                    dlIpConnData.ET_Port = 50000;
                    var remoteIp = System.Net.IPAddress.Parse(dlIpConnData.ET_IP_Str);
                    ARPTools.PingAddress(remoteIp);
                    ARPTools.PingAddress(remoteIp);
                    ARPTools.PingAddress(remoteIp);
                    var resB = _API.ConnectSilent(dlIpConnData);
                    if (resB != ConnectResult.Success)
                    {
                        throw new Exception(string.Format("Failed reconnecting in boot mode: {0}", resB));
                    }
                }

                OnDownloadStarted?.Invoke();
                OnStatus?.Invoke("Downloading FPGA data...");

                // Sizes go out as eight hex digits, e.g. 400 becomes "00000190".
                TrySend(new SyvaZoMessage(_AlgoSize.ToString("X8"), MessageType.Firmware, 1000), "Algo size");
                TrySend(new SyvaZoMessage(_DataSize.ToString("X8"), MessageType.Firmware, 1000), "Data size");

                // When the algo size is odd, one "00" byte is inserted into the stream right after
                // the algo section; clearing the flag makes it happen only once.
                bool oddAlgoSize = (_AlgoSize % 2) == 1;
                int sentBytes = 0;
                while (sentBytes < _DataBytes.Count)
                {
                    if (_IsCanceled)
                    {
                        throw new Exception("Operation canceled");
                    }
                    // Each packet is "0", then up to 400 hex byte pairs, then a four-digit hex
                    // checksum. Bytes at even positions are added shifted left by 8 and bytes at
                    // odd positions are added as they are, wrapping at 16 bits, e.g. 0x12 then
                    // 0x34 gives 0x1234.
                    var builder = new System.Text.StringBuilder("0");
                    ushort crc = 0;
                    for (int i = 0; i < 400; i++)
                    {
                        // The inserted pad uses up a slot in the packet but is not added to the
                        // checksum and does not advance sentBytes.
                        if (oddAlgoSize && (sentBytes == _AlgoSize))
                        {
                            builder.Append("00");
                            oddAlgoSize = false;
                            continue;
                        }
                        byte b = _DataBytes[sentBytes];
                        builder.Append(b.ToString("X2"));
                        if (i % 2 == 1) crc += b;
                        else crc += (ushort)(b << 8);

                        sentBytes++;
                        // Stops the final packet early, so the last packet can be shorter than 400
                        // bytes.
                        if (sentBytes == _DataBytes.Count) break;
                    }
                    builder.Append(crc.ToString("X4"));
                    
                    TrySend(new SyvaZoMessage(builder.ToString(), MessageType.Firmware, 1000), "FPGA data packet");
                    // For example, 200 of 800 bytes sent reports 250.
                    OnProgress?.Invoke((int)Math.Round(sentBytes * 1000.0 / _DataBytes.Count));
                }

                // Animates progress while the controller finalizes; the loop ends when EndProcess
                // clears _InProcess.
                var p = Task.Run(new Action(RollPBar));
                OnStatus?.Invoke("Finalizing download (about 15 seconds)...");
                // Gets a 60-second timeout because finalizing takes far longer than a data packet.
                TrySend(new SyvaZoMessage("1", MessageType.Firmware, 60000), "End of file command");

                OnStatus?.Invoke("Waiting for controller to reset (6 seconds)...");
                Thread.Sleep(6000);

                EndProcess("");
            }
            catch (Exception exc)
            {
                // Error text containing "-30" gets an extra hint about a programmed security key
                // appended.
                var msg = (exc.Message.Contains("-30")) ? ":\nSecurity key is programmed in the FPGA.\nPlease contact Cynevex for support." : "";
                EndProcess("Failed FPGA download: " + exc.Message + msg);
            }
        }
        /// <summary>
        /// Disconnects, then clears _InProcess, which also stops RollPBar, and finally notifies the
        /// caller; success and failure both end here.
        /// </summary>
        private void EndProcess(string status)
        {
            _API.Disconnect();
            _InProcess = false;
            OnProcessEnded?.Invoke(status);
        }
        /// <summary>
        /// Turns any error reply into an exception whose message starts with the step name, e.g.
        /// "Algo size: ...".
        /// </summary>
        private void TrySend(SyvaZoMessage msg, string what)
        {
            var res = _API.SendReceive(msg);
            if (res.IsError)
            {
                throw new Exception(what + ": " + ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(res));
            }
        }

        /// <summary>
        /// Requires exactly one colon and a decimal integer, e.g. "Data size: 1234" gives 1234,
        /// while "CRC: 0x10" throws.
        /// </summary>
        private int GetValue(string line)
        {
            var split = line.Split(':');
            if (split.Length != 2)
            {
                throw new ArgumentException("Invalid version line format: " + line);
            }
            int value;
            if (!int.TryParse(split[1].Trim(), out value))
            {
                throw new ArgumentException("Invalid version line format: " + line);
            }
            return value;
        }

        /// <summary>
        /// Steps from 0 to 995 in fives every 100 ms, so one full cycle takes 20 seconds.
        /// </summary>
        private void RollPBar()
        {
            var p = 0;
            while (_InProcess)
            {
                OnProgress?.Invoke(p);
                p = (p + 5) % 1000;
                Thread.Sleep(100);
            }
        }
    }
}
