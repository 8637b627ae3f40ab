/*
 * Runs one firmware download at a time on a background task. StartDownloading records the
 * connection, password and target, then starts either the raw-byte AGM800 path or the line-based
 * path for other controllers; StartDownloadingSafe first checks the files. Both paths use
 * ValidateDataAndConnect to check the link and network, connect, and load _FwInfo and the file
 * data. SendPassword then makes the controller erase flash, and data is streamed with cancel
 * checks and per-mille progress. Some runs reconnect midway, over Ethernet or to CAN address 64.
 * Every exit goes through EndProcess, which reports an empty string on success.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions;

public class SyvaZoDownloadFW {
    private CommAPI _API;
    private bool _InProcess;
    private bool _IsCanceled;
    private string _FilePath;
    private string[] _FileLines;
    private byte[] _MAS02FileData;
    /// <summary>
    /// Index of the next line to send; SendFileLine advances it, so it is also the count of lines
    /// already sent.
    /// </summary>
    private int _FileCurrentLineIndex;
    private string _Password;
    private ConnectionData _ConnectionData;
    /// <summary>
    /// Set only for Ethernet runs, from the slot 17 reply; when true, SendFileLine packs up to ten
    /// file lines into one message.
    /// </summary>
    private bool _EthernetBulkSupported;
    /// <summary>
    /// True for CAN when the send address isn't 64; the run then moves to address 64 after the
    /// password, and SendPassword skips its reply check.
    /// </summary>
    private bool _ForceCAN_BootOver64;
    private AACommFwInfo _FwInfo;
    private AACommFwInfo.Targets _Target;
    private readonly AACommVerifySingleClient _VerifySingleSyvaZoClient = new();

    public Action<string> OnStatus {get;set;}
    public Action<int> OnProgress {get;set;}
    public Action OnDownloadStarted {get;set;}
    /// <summary>
    /// Gets an empty string when the download completes and an error or cancel text otherwise; it
    /// is called from a worker task.
    /// </summary>
    public Action<string> OnProcessEnded {get;set;}

    private bool IsEC => _ConnectionData.IsEC;
    /// <summary>
    /// The command is chosen by the parsed file's target; while _FwInfo is null it falls back to
    /// ADownloadFW.
    /// </summary>
    private string DlFwCommand {
        get {
            if (_FwInfo?.Target == AACommFwInfo.Targets.EC_CM)  return "ADownloadCM";
            if (_FwInfo?.Target == AACommFwInfo.Targets.EC_ESI) return "ADownloadESI";
            return "ADownloadFW";
        }
    }

    /// <summary>
    /// A MAS02 packet is two marker chars followed by up to this many file bytes, each byte widened
    /// to one char.
    /// </summary>
    private const int MAS02PacketSize = 700;
    private const char MAS02EOF = (char)0xFFFF;
    private const char MAS02Header = (char)0;
    /// <summary>
    /// Seconds allowed for the flash erase; also used as a password reply timeout and as the base
    /// of the 20 s wait after a MAS02 download.
    /// </summary>
    private const int EraseFlashSec = 22;
    private const string DontDownload = "DontDownload";

    /// <summary>
    /// Checks the arguments and both FW files, and optionally the current ratings, before
    /// StartDownloading. Any exception is reported as "Error: " plus its message through
    /// OnProcessEnded on a separate task, so the callback never runs on the caller's thread.
    /// </summary>
    public void StartDownloadingSafe(CommAPI api, ConnectionData connData, string fwDataFile, string verFile, string password, bool verifyCurrentRatings, AACommFwInfo.Targets target = AACommFwInfo.Targets.Legacy) {
        try {
            if (api         == null) throw new ArgumentException("Invalid input argument: CommAPI");
            if (connData    == null) throw new ArgumentException("Invalid input argument: ConnectionData");
            if (password    == null) throw new ArgumentException("Invalid input argument: Password");
            var fwInfo = new AACommFwInfo(fwDataFile, connData);
            fwInfo.ValidateFwFiles(connData, verFile);
            if (verifyCurrentRatings) fwInfo.VerifyCurrents(api, connData);
            StartDownloading(api, connData, fwDataFile, password, target);
        }
        catch (Exception ex) {
            new Task(() => { OnProcessEnded?.Invoke("Error: " + ex.Message); }).Start();
        }
    }

    public void StartDownloading(CommAPI api, ConnectionData connData, string fwDataFile, string password, AACommFwInfo.Targets target = AACommFwInfo.Targets.Legacy) {
        if (_InProcess) {
            new Task(() => { OnProcessEnded?.Invoke("FW Download is already in progress!"); }).Start();
            return;
        }

        var mfrMatchErr = FwFpgaMatchDB.IsSubnetValidForFwFpgaDL(connData);
        if (!string.IsNullOrEmpty(mfrMatchErr)) {
            new Task(() => { OnProcessEnded?.Invoke(mfrMatchErr); }).Start();
            return;
        }

        switch (connData.CommChannelType) {
            case ChannelType.Ethernet:
            case ChannelType.RS_232:
                // Ethernet and RS232 links send the password with an "@#" prefix; other channels
                // send it as given.
                _Password = "@#" + password;
                break;
            default:
                _Password = password;
                break;
        }

        _API = api;
        _ConnectionData = connData.Clone();
        _FilePath = fwDataFile;
        _Target = target;
        _ForceCAN_BootOver64 = connData.CommChannelType == ChannelType.CAN && connData.CAN_SendAddress != 64;
        _FileCurrentLineIndex = 0;
        // Cleared so ValidateFwInfo parses the file again for this run.
        _FwInfo = null;
        _IsCanceled = false;
        // Set before the task starts, so a second call arriving now is rejected by the _InProcess
        // check.
        _InProcess = true;
        if (connData.IsAGM800)
            new Task(DownloadFW_MAS02).Start();
        else new Task(DownloadFW).Start();
    }

    public void CancelProcess() {
        // Only sets a flag; the loops check it before each packet or line, so the transfer in
        // flight finishes first, and the controller is left without working firmware.
        _IsCanceled = true;
    }

    private void DownloadFW_MAS02() {
        if (!ValidateDataAndConnect()) return;

        //slot available only in AGM800 v2
        if (_API.MessagesContainer.Contains(DontDownload)) {
            var msgDone = _API.SendReceive(new SyvaZoMessage("ADontDownload"));
            if (!msgDone.IsError && msgDone.MsgReceived == "1") {
                DisconnectAndEndProcess("Please move DIP Switch 2 to 'off' position and power cycle the controller before downloading FW");
                return;
            }
        }

        var msg = _API.SendReceive(new SyvaZoMessage("AIdentity[4]"));
        if (msg.IsError) {
            DisconnectAndEndProcess("Failed reading controller BOOT version: " + msg.MsgReceived);
            return;
        }
        // A controller in BOOT skips the type check; otherwise AIdentity[1] must equal the
        // expected controller type.
        if (!msg.IsBoot) {
            if (!ValidateControllerType()) return;
        }

        //Send Passowrd
        if (!SendPassword(false)) return;

        //about 22 sec has to be waited after sending the passwrod
        //to let the device erase the FW and UP
        Thread.Sleep(EraseFlashSec*1000);

        OnDownloadStarted?.Invoke();
        OnStatus?.Invoke("Downloading FW data...");

        var i = 0;
        while (i < _MAS02FileData.Length) {

            if (_IsCanceled) {
                DisconnectAndEndProcess("Download canceled.\nController isn't operational.\nPlease download firmware again.");
                return;
            }

            //first two bytes determine if it's midle or the last data packet
            var msgText = new StringBuilder();
            // When at most 700 bytes remain, the packet carries two 0xFFFF markers; otherwise it
            // carries two zero chars. For 1500 bytes, the packets at 0 and 700 get zero markers,
            // and the one at 1400 carries 100 bytes with EOF markers.
            if (i + MAS02PacketSize >= _MAS02FileData.Length) {
                msgText.Append(MAS02EOF);
                msgText.Append(MAS02EOF);
            }
            else {
                msgText.Append(MAS02Header);
                msgText.Append(MAS02Header);
            }

            //append max 700 byets at a time
            var e = Math.Min(i + MAS02PacketSize, _MAS02FileData.Length);
            while (i < e) {
                msgText.Append((char)_MAS02FileData[i]);
                i++;
            }

            //send control character surrodugted data stream
            var resp = _API.SendReceive(new SyvaZoMessage(msgText.ToString(), MessageType.Firmware, 6000));
            // Any reply without "OK" (case-insensitive) disconnects and ends the run.
            if (resp.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) {
                DisconnectAndEndProcess("Failed downloading FW packet. Reply: " + resp.MsgReceived);
                return;
            }

            // Progress is per mille: after 700 of 1500 bytes it reports round(466.7) = 467.
            OnProgress?.Invoke((int)(Math.Round(i * 1000.0 / _MAS02FileData.Length)));
        }

        //MAS02 DEV / AGM800 v1 needs close to 20s for wrap up;
        OnStatus?.Invoke($"Waiting for controller to reboot (about {EraseFlashSec-2} seconds)...");
        Thread.Sleep((EraseFlashSec - 2) * 1000);
        // An empty status tells OnProcessEnded the download succeeded.
        DisconnectAndEndProcess("");
    }

    private void DownloadFW() {
        if (!ValidateDataAndConnect()) return;

        var msg = _API.SendReceive(new SyvaZoMessage("AIdentity[17]"));     //Slot 17 - booted program type
        if (msg.IsError) {
            DisconnectAndEndProcess("Failed reading controller BOOT version: " + msg.MsgReceived);
            return;
        }

        if (msg.IsBoot) {
            //this is a mechanism allowing to downgrade FW v.2.0.0 to v.1.x.x
            //controller needs to be in BOOT when this is done
            int.TryParse(_API.SendReceive(new SyvaZoMessage("AIdentity[1]")).MsgReceived.Replace("BOOT", ""), out int bootPt);
            // If the reply doesn't parse, bootPt stays 0, so a non-EC controller in BOOT is
            // rejected; EC controllers skip this check.
            if (!IsEC && bootPt != 1005) {
                DisconnectAndEndProcess($"Connected product in BOOT mode ({ProductTypes.IdToName(bootPt)}) doesn't match target type ({ProductTypes.IdToName(_ConnectionData.ControllerType)})");
                return;
            }
        }
        else {
            //Verify the connected controller product type
            if (!ValidateControllerType()) return;
        }

        //Pre-cleanup steps for Ethernet
        var isEthernet = _ConnectionData.CommChannelType == ChannelType.Ethernet;
        if (isEthernet) {
            // The slot 17 reply, with BOOT removed, decides bulk mode: 999, or 1006 and above
            // except 65535, enables it. For example, "BOOT1005" gives 1005, so lines are sent one
            // per message.
            int.TryParse(msg.MsgReceived.Replace("BOOT", ""), out var bootPt);
            _EthernetBulkSupported = bootPt == 999 || (bootPt >= 1006 && bootPt != 65535);
        }

        //Send Passowrd
        if (!SendPassword(isEthernet)) return;

        //Post-cleanup steps for Ethernet
        if (isEthernet && !msg.IsBoot) {
            // A controller that was running firmware is reached again after reconnecting. The
            // command and password are sent again on the new link, this time waiting up to
            // EraseFlashSec for OK.
            if (!ReconnectEthernetInBoot()) return;
            msg = _API.SendReceive(new SyvaZoMessage(DlFwCommand));
            if (msg.MsgReceived.IndexOf("PASSWORD:", StringComparison.OrdinalIgnoreCase) < 0) {
                DisconnectAndEndProcess("Failed sending " + msg.MsgSent + ". Reply: " + msg.MsgReceived);
                return;
            }
            msg = _API.SendReceive(new SyvaZoMessage(_Password, MessageType.Firmware, EraseFlashSec*1000));
            if (msg.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) {
                DisconnectAndEndProcess("Failed sending Password. Reply: " + msg.MsgReceived);
                return;
            }
        }

        // Forced CAN rebuilds the link at send address 64 and receive address 65, whatever address
        // was used to connect.
        if (_ForceCAN_BootOver64) {
            if (!ReconnectCAN(64)) return;
        }

        SendFwData();
    }

    private bool SendPassword(bool isEthernet) {
        // The download command must answer with a "PASSWORD:" prompt before the password is sent.
        var msg = _API.SendReceive(new SyvaZoMessage(DlFwCommand));
        if (msg.MsgReceived.IndexOf("PASSWORD:", StringComparison.OrdinalIgnoreCase) < 0) {
            DisconnectAndEndProcess("Failed sending " + msg.MsgSent + ". Reply: " + msg.MsgReceived);
            return false;
        }

        OnStatus?.Invoke($"Erasing flash (FW and User Program)..." + (_ConnectionData.IsAGM800 ? $" (about {EraseFlashSec} seconds)" : ""));

        //need to wait due to the amount of time needed to erase the flash
        var timeout = (isEthernet || _ForceCAN_BootOver64) ? 1000 : EraseFlashSec*1000;
        // Ethernet and forced-CAN runs wait only 1 s and ignore the reply, because DownloadFW then
        // reconnects or goes straight to the data. Other runs wait up to 22 s for the erase and
        // require OK.
        msg = _API.SendReceive(new SyvaZoMessage(_Password, MessageType.Firmware, timeout));
        if (!(isEthernet || _ForceCAN_BootOver64)) {
            if (msg.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) {
                DisconnectAndEndProcess("Failed sending Password. Reply: " + msg.MsgReceived);
                return false;
            }
        }
        return true;
    }

    private void SendFwData() {
        OnDownloadStarted?.Invoke();
        OnStatus?.Invoke("Downloading FW data...");

        // Each pass sends one line, or up to ten in Ethernet bulk mode, and needs OK in the reply.
        while (_FileCurrentLineIndex < _FileLines.Length) {
            if (_IsCanceled) {
                DisconnectAndEndProcess("Download canceled.\nController isn't operational.\nPlease download firmware again.");
                return;
            }

            var msg = SendFileLine();
            if (msg.MsgReceived.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0) {
                DisconnectAndEndProcess("Failed downloading FW line. Reply: " + msg.MsgReceived);
                return;
            }

            // Per mille, so with 2000 lines, 10 sent gives round(10*1000/2000) = 5.
            OnProgress?.Invoke((int)(Math.Round(_FileCurrentLineIndex * 1000.0 / _FileLines.Length)));
        }

        OnStatus?.Invoke("Restarting controller...");
        Thread.Sleep(3000);
        DisconnectAndEndProcess("");
    }

    private bool ReconnectCAN(int sendAddress) {
        _API.Disconnect();
        // Only the channel and addresses are set here; the other fields keep their defaults.
        var csData = new ConnectionData {
            CommChannelType     = ChannelType.CAN,
            CAN_SendAddress     = sendAddress,
            CAN_ReceiveAddress  = sendAddress + 1
        };
        var ret = _API.ConnectSilent(csData);
        if (ret != ConnectResult.Success) DisconnectAndEndProcess($"Failed reconnecting CAN to {sendAddress}: {ret}");
        return ret == ConnectResult.Success;
    }

    private bool ReconnectEthernetInBoot() {
        _API.Disconnect();

        var csData = _ConnectionData.Clone();
        csData.SetET_IP(ConnectionData.ET_IP_Default);
        csData.ET_Port  = 50000;

        var statusBase = "Reconnecting TCP/IP...";
        OnStatus?.Invoke(statusBase);

        var ip = IPAddress.Parse(csData.ET_IP_Str);
        const int MAX_TRIES = 20;
        // Pings the BOOT IP up to 19 times, 100 ms apart, and stops at the first reply. The
        // connect below is tried even when no ping answered, and the attempt numbers shown start
        // at 2.
        for (var i = 2; i <= MAX_TRIES; i++) {
            Thread.Sleep(100);
            if (ARPTools.PingAddress(ip)) break;
            OnStatus?.Invoke(statusBase + $" (Attempt {i}/{MAX_TRIES})");
        }

        var ret = _API.ConnectSilent(csData);
        if (ret != ConnectResult.Success)
            DisconnectAndEndProcess($"Failed reconnecting Ethernet to IP={csData.ET_IP_Str}: {ret}");
        return ret == ConnectResult.Success;
    }

    private AACommEventArgs SendFileLine() {
        var sb = new StringBuilder(); 
        // Post-increment: the line at the current index is taken and the index moves past it.
        sb.Append(_FileLines[_FileCurrentLineIndex++]);
        if (_ConnectionData.CommChannelType == ChannelType.Ethernet && _EthernetBulkSupported) {
            if (_FwInfo?.Target != AACommFwInfo.Targets.EC_CM && _FwInfo?.Target != AACommFwInfo.Targets.EC_ESI) {
                var maxBulkLines = Math.Min(_FileCurrentLineIndex + 9, _FileLines.Length);
                while (_FileCurrentLineIndex < maxBulkLines) {
                    sb.Append(_FileLines[_FileCurrentLineIndex]);
                    _FileCurrentLineIndex++;
                }
            }
        }
        return _API.SendReceive(new SyvaZoMessage(sb.ToString(), MessageType.Firmware, 6000));
    }

    /// <summary>
    /// Runs the pre-download checks, then connects and loads _FwInfo and the file data. Any
    /// exception ends the process with its message and returns false, after disconnecting if the
    /// connection was opened here.
    /// </summary>
    private bool ValidateDataAndConnect() {
        var connected = false;
        try {
            if (_API.IsConnected) throw new Exception("SyvaZo is connected. Disconnect, and try again.");

            bool isEthernet = _ConnectionData.CommChannelType == ChannelType.Ethernet;

            if (_ConnectionData.IsAGM800 && !isEthernet)
                throw new Exception("AGM800 FW can be downloaded over Ethernet only");

            if (IsEC && _ConnectionData.CommChannelType == ChannelType.CAN)
                throw new Exception("EC products don't support FW DL over CAN");

            // For forced CAN, a probe with default CAN settings that connects means a device
            // already answers there, which stops the run.
            if (_ForceCAN_BootOver64) {
                if (_API.TestConnection(new ConnectionData { CommChannelType = ChannelType.CAN }, false) == ConnectResult.Success)
                    throw new Exception($"Can't perform Download Firmware in a daisy chain if there is a device with address {64} in the chain");
            }

            // When the target isn't on the default IP, any device answering a ping on the default
            // IP stops the run.
            if (isEthernet && _ConnectionData.ET_IP_Str != ConnectionData.ET_IP_Default) {
                if (ARPTools.PingAddress(ConnectionData.ET_IP_Default))
                    throw new Exception($"Can't perform Download Firmware if there is a device with IP address {ConnectionData.ET_IP_Default} on the network");
            }

            var ret = _API.ConnectSilent(_ConnectionData);
            if (ret != ConnectResult.Success) throw new Exception($"Open connection failed: {ret}");
            connected = true;

            _VerifySingleSyvaZoClient.SendQuerySync(_API);
            ValidateFwInfo();
            ReadFileData();
            return true;
        }
        catch (Exception ex) {
            if (connected) _API.Disconnect();
            EndProcess(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// AGM800 files are read as raw bytes for DownloadFW_MAS02, EC_ESI files are converted to hex
    /// lines, and other files are read as text lines. Read errors are rethrown with a "Failed
    /// reading FW file: " prefix.
    /// </summary>
    private void ReadFileData() {
        try {
            if (_ConnectionData.IsAGM800) {
                _MAS02FileData = System.IO.File.ReadAllBytes(_FilePath);
            }
            else if (_FwInfo?.Target == AACommFwInfo.Targets.EC_ESI) {
                _FileLines = _FwInfo.Convert_ESI_BinToHex(_FilePath).ToArray();
            }
            else {
                _FileLines = System.IO.File.ReadAllLines(_FilePath);
            }
        }
        catch(Exception ex) {
            throw new Exception("Failed reading FW file: " + ex.Message);
        }
    }

    /// <summary>
    /// A parse failure stops the run only for EC products; otherwise _FwInfo stays null and the
    /// checks below are skipped.
    /// </summary>
    private void ValidateFwInfo() {
        try {
            _FwInfo = new AACommFwInfo(_FilePath, _ConnectionData);
        }
        catch(Exception ex) {
            if (IsEC)
                throw new Exception("Failed parsing FW data for an EC product: " + ex.Message);
        }
        if (_FwInfo == null) return;

        if (_FwInfo.Target != _Target)
            throw new Exception($"Selected target ({_Target}) doesn't match selected FW file ({_FwInfo.Target})");

        if (!_FwInfo.DataValid) return;

        // The running version is built as "slot31.slot32.slot33"; if it doesn't parse as a
        // Version, the FPGA check is skipped.
        var fwSys = _API.SendReceive(new SyvaZoMessage("AIdentity[31]"));
        var fwApp = _API.SendReceive(new SyvaZoMessage("AIdentity[32]"));
        var fwSpa = _API.SendReceive(new SyvaZoMessage("AIdentity[33]"));
        if (Version.TryParse($"{fwSys.MsgReceived}.{fwApp.MsgReceived}.{fwSpa.MsgReceived}", out var currVersion))
            FwFpgaMatchDB.Instance.VerifyExistingFpgaSupportsNewFw(_ConnectionData.ControllerType, _FwInfo.FwSystemVersion, currVersion);
    }

    /// <summary>
    /// An error reply, a non-numeric reply or a different number each disconnect and end the run.
    /// </summary>
    private bool ValidateControllerType() {
        var msg = _API.SendReceive(new SyvaZoMessage("AIdentity[1]"));
        if (msg.IsError) {
            DisconnectAndEndProcess("Failed reading controller type: " + msg.MsgReceived);
            return false;
        }
        if (!int.TryParse(msg.MsgReceived, out var constrollerType) || constrollerType != _ConnectionData.ControllerType) {
            DisconnectAndEndProcess($"Connected controller type ({msg.MsgReceived}) doesn't match expected type ({_ConnectionData.ControllerType}).");
            return false;
        }
        return true;
    }

    //End process (Disconnect)
    private void DisconnectAndEndProcess(string status) {
        _API.Disconnect();
        EndProcess(status);
    }

    //End process (No Disconnect)
    private void EndProcess(string status) {
        // _InProcess is cleared before the callback, so OnProcessEnded can start a new download.
        _InProcess = false;
        OnProcessEnded?.Invoke(status);
    }
}
