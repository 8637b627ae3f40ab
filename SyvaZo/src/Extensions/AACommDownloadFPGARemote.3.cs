/*
 * Validates the arguments and controller, connects over Ethernet, then on a background task checks
 * the remote unit's type and CiIdentity revisions against the supplied FPGA info before handing
 * the transfer to a DownloadFPGA instance. StartDownloading runs on the caller's thread and
 * returns once that task is started. Failures in either stage, and the end of the transfer itself,
 * go to EndProcess, which clears _InProgress, disconnects any connection opened here and reports
 * through OnProcessEnded. Status and progress from DownloadFPGA are forwarded to this class's own
 * callbacks.
 */
using System;
using SyvaZo.InternalServices;
using SyvaZo.InternalServices.RemoteDownloadFPGA;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions
{
    public class AACommDownloadFPGARemote
    {
        public Action<string> OnStatus { get; set; }
        public Action<int> OnProgress { get; set; }
        public Action<string> OnProcessEnded { get; set; }


        /// <summary>
        /// Set only after a successful connect, so EndProcess disconnects only a link that this
        /// class opened.
        /// </summary>
        private CommAPI _API;
        /// <summary>
        /// Set just before the background task starts and cleared only in EndProcess.
        /// </summary>
        private bool _InProgress;

        private readonly VerifySingleAACommClient _VerifySingleAACommClient = new VerifySingleAACommClient();

        public void StartDownloading(CommAPI api, ConnectionData connData, AACommRemoteFpgaInfo fpgaInfo)
        {
            try
            {
                if (_InProgress)
                {
                    // Report without ending the running download.
                    System.Threading.Tasks.Task.Run(() => OnProcessEnded?.Invoke("Remote FPGA Download is already in progress!"));
                    // Returning here bypasses the catch block, whose EndProcess would clear
                    // _InProgress and disconnect the download that is already running.
                    return;
                }
                // Cleared first so that a validation failure does not make EndProcess disconnect a
                // CommAPI left from an earlier run.
                _API = null;
                if (api == null)
                    throw new ArgumentException("Invalid input argument: CommAPI");
                if (connData == null)
                    throw new ArgumentException("Invalid input argument: ConnectionData");
                // Ports 0 to 12 map to the axis letters 'A' to 'M' when the queries are built.
                if (fpgaInfo.Port < 0 || fpgaInfo.Port > 12)
                    throw new ArgumentException($"Invalid input argument: Axis must be between '0' and '{12}'");
                
                if (api.IsConnected)
                    throw new ArgumentException("AAComm must be disconnected!");

                if (!ControllerIdentityContainer.IsCiMasterExt(connData.ControllerType))
                    throw new ArgumentException("Remote FPGA download is only supported for AGM400 and AGM800");

                if (connData.CommChannelType != ChannelType.Ethernet)
                    throw new ArgumentException($"Remote FPGA Download is not supported over selected connection type: {connData.CommChannelType}");

                //Try connecting
                ConnectResult connRes = api.Connect(connData);
                if (connRes == ConnectResult.FailControllerInBootMode)
                    throw new ArgumentException("Remote FPGA download not supported in BOOT mode");

                if (connRes != ConnectResult.SUCCESS_Connected)
                    throw new ArgumentException($"Open connection failed: {connRes}");

                // Assigned right after connecting so that a failure in the single-client query
                // still disconnects through EndProcess.
                _API = api;

                //Double check that it's a single controller we are about to connect:
                _VerifySingleAACommClient.SendQuerySync(api);

                //Ready to download
                _InProgress = true;

                //Start a parallel thread to do the actual download and return to avoid blocking the calling thread (GUI)
                System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(() => StartDownload(fpgaInfo));
                task.Start();
            }
            catch (Exception ex)
            {
                // EndProcess runs on its own task, so OnProcessEnded is not invoked on the
                // caller's thread.
                System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(() => EndProcess(ex.Message));
                task.Start();
            }

        }


        
        private void StartDownload(AACommRemoteFpgaInfo fpgaInfo)
        {
            try
            {
                // For example, Port 2 gives 'C', so the query sent is "CCiDeviceType".
                char axisChar = (char)('A' + fpgaInfo.Port);

                //Get current unit type/sub-type
                AACommEventArgs res = _API.SendReceive(new AACommMessage($"{axisChar}CiDeviceType"));
                if (res.IsError)
                    throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(res));

                // A reply that does not parse leaves 0, which gives type 0 and sub-type 0. A reply
                // of 0x00030005 gives type 5 and sub-type 3.
                int.TryParse(res.MsgReceived, out int unitTypeInfo);
                int unitType    = unitTypeInfo & 0xFFFF;
                int unitSubType = unitTypeInfo >> 16;
                if (unitType != fpgaInfo.UnitType || unitSubType != fpgaInfo.UnitSubType)
                    throw new Exception($"Remote Unit Type/Sub-Type mismatch!\nPlease verify target Port and selected Remote FPGA file");

                //Verify that CiIdentity has at least 23 elements
                var ciIdentityMsgData = _API.MessagesContainer.GetDataFromMnemonic("CiIdentity");
                if (ciIdentityMsgData.MaxArrayIndex >= 22)
                {
                    CheckRevision($"{axisChar}CiIdentity[20]", fpgaInfo.CommVersion, "Comm", fpgaInfo.AllowForce);
                    CheckRevision($"{axisChar}CiIdentity[21]", fpgaInfo.AmpVersion, "Amplifier", fpgaInfo.AllowForce);
                    CheckRevision($"{axisChar}CiIdentity[22]", (int)fpgaInfo.FlashSize, "FPGA size", fpgaInfo.AllowForce, $"{fpgaInfo.FlashSize}");
                }

                // Index 23 is gated separately, so a controller whose array ends at index 22 still
                // gets the Comm, Amplifier and size checks.
                if (ciIdentityMsgData.MaxArrayIndex >= 23)
                {
                    CheckRevision($"{axisChar}CiIdentity[23]", fpgaInfo.Variant, "Variant", fpgaInfo.AllowForce);
                }

            }
            catch (Exception ex)
            {
                // The return skips creating the downloader. EndProcess has already disconnected.
                EndProcess(ex.Message);
                return;
            }

            //All good! Perform Remote Download
            DownloadFPGA downloadFPGA = new DownloadFPGA(_API, (AxisRef)fpgaInfo.Port, fpgaInfo.BinaryData, fpgaInfo.FlashSize);

            downloadFPGA.OnStatus   += s => OnStatus?.Invoke(s);
            downloadFPGA.OnProgress += t => OnProgress?.Invoke(t);
            // The downloader's end event is wired to EndProcess before Download starts, so the
            // flag is cleared and the link is dropped when the transfer finishes or fails.
            downloadFPGA.OnProcessEnded += EndProcess;

            downloadFPGA.Download();
        }

        /// <summary>
        /// A reported value of 0 means 'NA'. Unit 0x12 with file 0x12 passes, and unit 0 with file
        /// 0 passes. Unit 0x12 with file 0 fails. Unit 0 with file 0x12 passes only when allowForce
        /// is set. Two non-zero values that differ always fail.
        /// </summary>
        private void CheckRevision(string query, int expInt, string who, bool allowForce, string expStr = null)
        {
            AACommEventArgs    res    = _API.SendReceive(new AACommMessage(query));
            if (res.IsError)
                throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(res));

            // A non-numeric reply throws here, and StartDownload's catch turns it into EndProcess.
            int retInt = int.Parse(res.MsgReceived);

            // When expStr is given, the reported value is shown through GetSizeByEnum and the
            // expected value as the caller's text, not as hex.
            string retStr = expStr == null ? $"0x{retInt:X}": GetSizeByEnum(retInt); 
            string expOut = expStr == null ? $"0x{expInt:X}": expStr; 

            if (retInt != 0 && expInt == 0) 
                throw new Exception($"{who} mismatch! (Remote Unit reports {retStr}, VER file indicates 'NA'");
            if (retInt == 0 && expInt != 0 && !allowForce)
                throw new Exception($"{who} mismatch! (Remote Unit reports 'NA', VER file indicates {expOut}\nIt's possible to 'force download' the FPGA file.\nPlease retry download with the corresponding flag set to 'true'");
            if (retInt != 0 && expInt != retInt)
                throw new Exception($"{who} mismatch! (Remote Unit reports {retStr}, VER file indicates {expOut}");
        }

        private void EndProcess(string status)
        {
            _InProgress = false;
            // The null check covers validation failures that happen before _API is assigned.
            _API?.Disconnect();
            OnProcessEnded?.Invoke(status);
        }

        /// <summary>
        /// Only the codes 1 and 2 have labels. Any other code is shown as Unknown with its number.
        /// </summary>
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
