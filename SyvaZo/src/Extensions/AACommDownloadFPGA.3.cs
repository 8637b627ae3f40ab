using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;



namespace SyvaZo.Extensions
{
    /// <summary>
    /// Drives one local FPGA download at a time: StartDownloading validates and connects on the
    /// caller's thread, then DownloadFPGA runs on a task and always finishes through
    /// OnProcessEnded, with an empty string meaning success.
    /// </summary>
    public class AACommDownloadFPGA
    {
        //Callback methods
        public Action<string>  OnStatus          { get; set; }
        public Action<int>     OnProgress        { get; set; }
        public Action          OnDownloadStarted { get; set; }
        public Action<string>  OnProcessEnded    { get; set; }

        /// <summary>
        /// Set only once every check in StartDownloading has passed, so EndProcess never runs on an
        /// API this instance did not accept.
        /// </summary>
        private CommAPI _API;
        private bool _InProcess;
        private bool _IsCanceled;
        private string _Password;
        private ConnectionData _ConnectionData;

        //FPGA Data 
        private string _Version;
        private int _AlgoSize;
        private int _DataSize;
        private int _CRC;
        private int _ProductType;
        private List<byte> _DataBytes;

        private readonly VerifySingleAACommClient _VerifySingleAACommClient = new VerifySingleAACommClient();

        //Interface
        public void StartDownloading(CommAPI api, ConnectionData connData, string fpgaDataFile, string verFile, string password)
        {

            bool connectedHere = false;
            try
            {
                // _InProcess is cleared only by EndProcess, so a second call is rejected until the
                // previous download has reported its end.
                if (_InProcess)  
                    throw new ArgumentException("FPGA Download is already in progress!");
                if (api == null) 
                    throw new ArgumentException("Invalid input argument: CommAPI");
                if (connData == null) 
                    throw new ArgumentException("Invalid input argument: ConnectionData");
                if (password == null) 
                    throw new ArgumentException("Invalid input argument: Password");
                // The method opens its own connection below and closes it again in EndProcess, so
                // it refuses to take over a link that is already open.
                if (api.IsConnected)
                    throw new ArgumentException("AAComm must be disconnected!");
                if (connData.ControllerType == 10)
                    throw new ArgumentException("FPGA download not supported for AGM800");
                if (connData.CommChannelType == ChannelType.Ethernet && connData.ET_IP_Str != ConnectionData.ET_IP_Default)
                    throw new Exception("FPGA download is supported only over " + ConnectionData.ET_IP_Default + " IP address");
                string status = FwFpgaMatchDB.IsSubnetValidForFwFpgaDL(connData);
                if (!string.IsNullOrEmpty(status))
                    throw new ArgumentException(status);

                switch (connData.CommChannelType)
                {
                    case (ChannelType.RS_232):    _Password = password;       break;
                    // Over Ethernet the password travels with a "@#" prefix, while RS-232 sends it
                    // unchanged.
                    case (ChannelType.Ethernet):  _Password = "@#" + password; break;
                    default: throw new ArgumentException($"FPGA Download is not supported over selected connection type: {connData.CommChannelType}");
                }
                
                //Try connecting
                ConnectResult connRes = api.Connect(connData);
                if (connRes == ConnectResult.FailControllerInBootMode)
                    throw new ArgumentException("FPGA download not supported in BOOT mode");
                if (connRes != ConnectResult.SUCCESS_Connected)
                    throw new ArgumentException($"Open connection failed: {connRes}");
                connectedHere = true;
                
                //Verify that the mnemonic is implemented
                var msgData = api.MessagesContainer.GetDataFromMnemonic("DownloadFPGA");
                if (msgData == null || msgData.Implemented == 0)
                    throw new ArgumentException("FPGA download not supported by controller FW version " + api.IdentityContainer.FirmwareVersionStr);

                //Ensure the BOOT FW version supports FPGA download
                if (api.IdentityContainer.BootFirmwareVersion < 1013)
                    throw new ArgumentException($"FPGA download not supported by controller BOOT FW version {api.IdentityContainer.BootFirmwareVersion / 1000.0:F3}");

                //Load and verify data files
                ReadDataFiles(fpgaDataFile, verFile);

                // A ProductType of 0, meaning the line was absent from the version file, skips
                // this check, so older version files still load.
                if (_ProductType != 0 && _ProductType != connData.ControllerType)
                    throw new ArgumentException($"Selected FPGA file is intended for '{ProductTypes.IdToName(_ProductType)}' but attempted to flash '{ProductTypes.IdToName(connData.ControllerType)}'");

                // Some FPGA requires FW of this version to be flashed, check if FW is up to date. Give user a chance to abort.
                FwFpgaMatchDB.Instance.VerifyExistingFwSupportsNewFpga(connData.ControllerType, _Version, api.IdentityContainer.FirmwareSystemVersion);

                //Double check that it's a single controller we are about to connect:
                _VerifySingleAACommClient.SendQuerySync(api);

                //Ready to download
                _API = api;
                // Clone keeps the reconnect settings fixed even if the caller changes connData
                // while the download runs.
                _ConnectionData = connData.Clone();
                _IsCanceled = false;
                // This flag is raised only here, right before the task starts, so a failed check
                // leaves the instance ready for another try.
                _InProcess = true;

                //Start a parallel thread to do the actual download and return to avoid blocking the calling thread (GUI)
                Task task = new Task(DownloadFPGA);
                task.Start();
            }
            catch (Exception ex)
            {
                if (connectedHere && !_InProcess)
                    api.Disconnect();
                // Errors are reported on a separate task, so the callback fires after
                // StartDownloading returns, just as it does for the success path.
                Task task = new Task(() => (OnProcessEnded)?.Invoke(ex.Message) );
                task.Start();
            }

        }

        //Interface
        public void CancelProcess()
        {
            // Checked only between packets, so a cancel takes effect after the current packet has
            // been acknowledged.
            _IsCanceled = true;
        }

        //Read and verify the data and version files
        private void ReadDataFiles(string datFile, string verFile)
        {
            _Version = "";
            // Reset first so values from a previous file cannot satisfy the missing-data check
            // below.
            _AlgoSize = _DataSize = _CRC = _ProductType = 0;
            
            //Read the attributes from the version file (not tolerant regarding file content)
            var lines = File.ReadAllLines(verFile);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                //Skip lines that are empty or begin with //
                if (line.StartsWith("//") || line.Length == 0)
                    continue;
                // Only the second ':'-separated field is kept, so a version text that itself holds
                // ':' is cut off at that point.
                if (line.StartsWith("Version:"))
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

            //Check that all parameters are valid
            if (_Version.Length == 0 || _AlgoSize == 0 || _DataSize == 0 || _CRC == 0)
               throw new ArgumentException("Missing data in 'version' file");

            //Read data bytes
            var lineSplit = File.ReadAllText(datFile).Split(',');
            _DataBytes = new List<byte>();
            uint calculatedCrc = 0;
            foreach (var str in lineSplit)
            {
                // Each token must start with a two-character prefix such as "0x". The hex digits
                // after it must fit in one byte, or byte.Parse throws.
                byte b = byte.Parse(str.Trim().Substring(2), System.Globalization.NumberStyles.HexNumber);
                // Plain sum of all bytes, held in a uint. Example: bytes 0x10 and 0xF0 sum to 256,
                // which must equal the CRC line in the version file.
                calculatedCrc += b;
                _DataBytes.Add(b);
            }

            //Ensure that the last data byte is 'null' if the algo & data chunks together are odd
            if (_DataSize % 2 == 1)
                _DataBytes.Add(0);

            //Verify that the CRC is identical
            if (calculatedCrc != _CRC)
                throw new ArgumentException($"CRC mismatch: version file: {_CRC} vs. data file: {calculatedCrc}");

        }
        
        //Entry point for the download thread
        private void DownloadFPGA()
        {
            //Initiate download mode

            OnDownloadStarted?.Invoke();
            OnStatus?.Invoke("Initializing FPGA download...");

            try
            {
                //Initiate download mode on controller
                TrySend(new AACommMessage("ADownloadFPGA"), "Initialize FPGA download");
                // The password is sent as a separate firmware message with a 1 s timeout, after
                // the ADownloadFPGA command.
                AACommEventArgs res = _API.SendReceive(new AACommMessage(_Password, MessageType.Firmware, 1000));
                // A reply holding "!@#FATAL: " counts as success here, along with the timeout that
                // newer BOOT versions return.
                if (res.IsError && !res.MsgReceived.Contains("!@#FATAL: ")) //Timeout is expected from BOOT version 1018 or later
                    throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(res));

                if (_ConnectionData.CommChannelType == ChannelType.Ethernet)
                {
                    // Over Ethernet the controller drops the link when it enters BOOT mode, so the
                    // connection is reopened at the fixed boot address and port.
                    _API.Disconnect();
                    Thread.Sleep(100);

                    //Make sure to use the original IP address to reconnect (in BOOT mode the IP address might be something else)
                    ConnectionData connData = _ConnectionData.Clone();
                    connData.ET_IP_1 = 172;
                    connData.ET_IP_2 = 1;
                    connData.ET_IP_3 = 1;
                    connData.ET_IP_4 = 101;
                    connData.ET_Port = 50000;
                    
                    //Fill cache with Static mapping of packet's destination IP to correct MAC
                    System.Net.IPAddress destIP = System.Net.IPAddress.Parse(connData.ET_IP_Str);
                    // Three pings fill the ARP cache for the boot address before the silent
                    // reconnect.
                    ARPTools.PingAddress(destIP);
                    ARPTools.PingAddress(destIP);
                    ARPTools.PingAddress(destIP);

                    ConnectResult connRes = _API.ConnectSilent(connData);
                    if (connRes != ConnectResult.SUCCESS_Connected)
                        throw new Exception($"Failed reconnecting in boot mode: {connRes}");
                }

                OnDownloadStarted?.Invoke();
                OnStatus?.Invoke("Downloading FPGA data...");

                //Send the Data file parameters to the controller
                TrySend(new AACommMessage(_AlgoSize.ToString("X8"), MessageType.Firmware, 1000), "Algo size");
                TrySend(new AACommMessage(_DataSize.ToString("X8"), MessageType.Firmware, 1000), "Data size");

                //Start sending data packets (up to 400 per packet)
                bool addFakeByte = _AlgoSize % 2 == 1;
                int sentDataBytes = 0;
                while (sentDataBytes < _DataBytes.Count)
                {
                    if (_IsCanceled)
                        throw new Exception("Operation canceled");

                    //Create a data packet
                    StringBuilder strb = new StringBuilder("0");            //"0" according to protocol specification
                    ushort crc = 0;
                    // A packet holds at most 400 byte slots, and the filler uses one of them.
                    // Example: 1000 bytes give packets of 400, 400 and 200.
                    for (int dataByteNum = 0; dataByteNum < 400; dataByteNum++)
                    {
                        //If the overall algo + data size is odd, get rid of the last data byte and put instead a fake '00' byte
                        if (addFakeByte && sentDataBytes == _AlgoSize)
                        {
                            // The filler is sent but left out of the packet CRC and of
                            // sentDataBytes.
                            strb.Append("00");
                            addFakeByte = false;
                        }
                        else
                        {
                            byte b = _DataBytes[sentDataBytes];
                            strb.Append(b.ToString("X2"));

                            //Calculate crc
                            if (dataByteNum % 2 == 1)
                                crc += b;
                            else
                                crc += (ushort)(b << 8);

                            sentDataBytes++;
                            if (sentDataBytes == _DataBytes.Count)
                                break;
                        }
                    }

                    //Append CRC
                    strb.Append(crc.ToString("X4"));
                    
                    //Send
                    TrySend(new AACommMessage(strb.ToString(), MessageType.Firmware, 1000), "FPGA data packet");
                    
                    // Progress runs from 0 to 1000, not 0 to 100. For example, 400 of 1000 bytes
                    // sent reports 400.
                    OnProgress?.Invoke((int)Math.Round(sentDataBytes * 1000.0 / _DataBytes.Count));
                }

                //Since the last data packet confirmation will take up to several seconds, initiate thread that will roll the progress bar while the packets are being processed
                Task task = new Task(RollPBar);
                task.Start();

                //Send "End of file" command
                OnStatus?.Invoke("Finalizing download (about 15 seconds)...");
                // The end-of-file command is given a 60 s timeout, since the controller writes the
                // flash before it replies.
                TrySend(new AACommMessage("1", MessageType.Firmware, 60000), "End of file command");

                //Wait for reset
                OnStatus?.Invoke("Waiting for controller to reset (6 seconds)...");
                Thread.Sleep(6000);

                //Done! 
                EndProcess("");
            }
            catch (Exception ex)
            {
                // Error texts that contain "-30" get an extra note about a security key programmed
                // in the FPGA.
                string supportStr = ex.Message.Contains("-30") ? ":\nSecurity key is programmed in the FPGA.\nPlease contact Cynevex for support." : "";
                EndProcess("Failed FPGA download: " + ex.Message + supportStr);
            }
        }
        
        private void EndProcess(string status)
        {
            // Disconnects before clearing the flag, so a new StartDownloading cannot find the old
            // link still open.
            _API.Disconnect();
            _InProcess = false;
            OnProcessEnded?.Invoke(status);
        }

        private void TrySend(AACommMessage msg, string what)
        {
            AACommEventArgs res = _API.SendReceive(msg);
            if (res.IsError)
                throw new Exception($"{what}: {ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(res)}");

        }

        //Read a value from a version file attribute line
        private int GetValue(string line)
        {
            // A value line must hold exactly one ':', and its value must be a decimal int.
            var lineSplit = line.Split(':');
            if (lineSplit.Length != 2)
                throw new ArgumentException("Invalid version line format: " + line);

            if (!int.TryParse(lineSplit[1].Trim(), out int val))
                throw new ArgumentException("Invalid version line format: " + line);

            return val;
        }

        //Thread entry point for progress bar rolling
        private void RollPBar()
        {
            int pVal = 0;
            while (_InProcess)
            {
                OnProgress?.Invoke(pVal);

                pVal = ((pVal + 5) % 1000);
                Thread.Sleep(100);
            }
        }

    }
}
