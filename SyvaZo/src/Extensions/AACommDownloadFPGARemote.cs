/*
 * Flashes an FPGA image onto a remote unit behind an AGM800 controller, addressed by a port from 0
 * to 12. StartDownloading checks the arguments and channel, connects, and starts StartDownload on
 * a worker task. StartDownload reads the unit's device type and identity entries and compares them
 * with fpgaInfo; only when all match does it pass the image to DownloadFPGA in remote mode. Every
 * failure, start errors included, ends in EndProcess, which clears _InProgress, disconnects and
 * reports the text; only a start refused while a download runs just reports.
 */
using System;
using System.Threading.Tasks;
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

        private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();
        
        private CommAPI _API;
        /// <summary>
        /// Set only after a successful connect and cleared in EndProcess, which runs for every
        /// outcome.
        /// </summary>
        private bool _InProgress;

        public void StartDownloading(CommAPI api, ConnectionData connData, AACommRemoteFpgaInfo fpgaInfo)
        {
            try
            {
                if (_InProgress)
                {
                    throw new ArgumentException("Remote FPGA Download is already in progress!");
                }
                _API = null;
                if(api == null)
                {
                    throw new ArgumentException("Invalid input argument: CommAPI");
                }
                if( connData == null)
                {
                    throw new ArgumentException("Invalid input argument: ConnectionData");
                }
                // Both limits are inclusive, so 13 ports are valid.
                if(fpgaInfo.Port < 0 || fpgaInfo.Port > 12)
                {
                    throw new ArgumentException(string.Format("Invalid input argument: Axis must be between '0' and '{0}'", 12));
                }
                if(api.IsConnected)
                {
                    throw new ArgumentException("AAComm must be disconnected!");
                }

                // Unlike the controller and EtherCAT paths, which reject AGM800, this path accepts
                // nothing else.
                if (!connData.IsAGM800)
                {
                    throw new ArgumentException("Remote FPGA download is only supported for AGM800");
                }

                if (connData.CommChannelType != ChannelType.Ethernet)
                {
                    throw new ArgumentException(string.Format("Remote FPGA Download is not supported over selected connection type: {0}", connData.CommChannelType));
                }

                // Assigned before connecting, so that EndProcess closes the link of a start that
                // fails after connecting.
                _API = api;
                var res = api.Connect(connData, false);
                if (res == ConnectResult.FailControllerInBootMode)
                {
                    throw new ArgumentException("Remote FPGA download not supported in BOOT mode");
                }
                if (res != ConnectResult.Success)
                {
                    throw new ArgumentException(string.Format("Open connection failed: {0}", res));
                }
                _VerifySingleAACommClient.SendQuerySync(api);
                
                _InProgress = true;
                var task = Task.Run(() => StartDownload(fpgaInfo));
            }
            catch (Exception exc)
            {
                // Unlike the other download classes, start errors here go through EndProcess, so
                // any open connection is also closed; a start refused while a download runs only
                // reports, leaving that download alone.
                var task = _InProgress ? Task.Run(() => { OnProcessEnded?.Invoke(exc.Message); }) : Task.Run(() => {EndProcess(exc.Message);});
            }
        }

        private void StartDownload(AACommRemoteFpgaInfo fpgaInfo)
        {
            try
            {
                var axis = AACommAxisHelper.ToAxis(fpgaInfo.Port);
                // Queries are built as the axis text from AACommAxisHelper followed by the
                // mnemonic.
                var query = string.Format("{0}{1}", axis, "CiDeviceType");

                var devReply = _API.SendReceive(new SyvaZoMessage(query));
                if (devReply.IsError)
                {
                    throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(devReply));
                }
                var deviceType = 0;
                // If the reply does not parse, deviceType stays 0 and both the id and the sub-type
                // are compared as 0.
                var parseRes = int.TryParse(devReply.MsgReceived, out deviceType);
                // The low 16 bits hold the unit id and the higher bits the sub-type, e.g.
                // 0x00030012 gives id 0x12 and sub-type 3.
                var deviceId = deviceType & 0xffff;
                var deviceSubType = deviceType >> 16;
                if(deviceId != fpgaInfo.UnitType || deviceSubType != fpgaInfo.UnitSubType)
                {
                    throw new Exception("Remote Unit Type/Sub-Type mismatch!\nPlease verify target Port and selected Remote FPGA file");
                }

                var cid = _API.MessagesContainer.GetDataFromMnemonic("CiIdentity");
                // The size of the identity array decides which checks run: entries 20 to 22 need
                // an index of at least 22, and the variant at 23 needs at least 23.
                if(cid.MaxArrayIndex >= 22)
                {
                    CheckRevision(string.Format("{0}{1}[20]", axis, "CiIdentity"), fpgaInfo.CommVersion, "Comm", fpgaInfo.AllowForce);
                    CheckRevision(string.Format("{0}{1}[21]", axis, "CiIdentity"), fpgaInfo.AmpVersion, "Amplifier", fpgaInfo.AllowForce);
                    // Flash size is compared as the enum's integer value, and its name is passed
                    // so mismatches are shown as text.
                    CheckRevision(string.Format("{0}{1}[22]", axis, "CiIdentity"), (int)fpgaInfo.FlashSize, "FPGA size", fpgaInfo.AllowForce, fpgaInfo.FlashSize.ToString());
                }
                if(cid.MaxArrayIndex >= 23)
                {
                    CheckRevision(string.Format("{0}{1}[23]", axis, "CiIdentity"), fpgaInfo.Variant, "Variant", fpgaInfo.AllowForce);
                }
            }
            catch (Exception exc)
            {
                EndProcess(exc.Message);
                return;
            }
            // Reached only after every check passes; exceptions from here on are not caught by
            // this method.
            var download = new DownloadFPGA(_API, (AxisRef)fpgaInfo.Port, fpgaInfo.BinaryData, fpgaInfo.FlashSize, true);
            download.OnStatus += (s) => OnStatus?.Invoke(s);
            download.OnProgress += (p) => OnProgress?.Invoke(p);
            download.OnProcessEnded += EndProcess;
            download.Download(true);
        }

        /// <summary>
        /// A value of 0 means 'NA'. The check fails when the unit reports a value but the file has
        /// 0, when the unit reports 0 but the file has a value and forcing is off, or when both are
        /// set and differ; for example, unit 0 and file 5 pass only with allowForce, and both 0
        /// always pass.
        /// </summary>
        private void CheckRevision(string query, int expInt, string who, bool allowForce, string expStr = null)
        {
            var devReply = _API.SendReceive(new SyvaZoMessage(query));
            if (devReply.IsError)
            {
                throw new Exception(ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(devReply));
            }
            // A non-numeric reply throws here; StartDownload catches it and reports it through
            // EndProcess.
            var actInt = int.Parse(devReply.MsgReceived);
            // A non-null expStr means the value is a flash size, so the unit's value is shown
            // through GetSizeByEnum instead of as hex.
            var actStr = (expStr == null) ? string.Format("0x{0:X}", actInt) : GetSizeByEnum(actInt);
            var expStrAct = (expStr == null) ? string.Format("0x{0:X}", expInt) : expStr;
            if (actInt != 0 && expInt == 0)
            {
                throw new Exception(who + " mismatch! (Remote Unit reports " + actStr + ", VER file indicates 'NA'");
            }
            if (actInt == 0 && expInt != 0 && !allowForce)
            {
                throw new Exception(who + " mismatch! (Remote Unit reports 'NA', VER file indicates " + expStrAct + "\nIt's possible to 'force download' the FPGA file.\nPlease retry download with the corresponding flag set to 'true'");
            }
            if (actInt != 0 && expInt != actInt)
            {
                throw new Exception(who + " mismatch! (Remote Unit reports " + actStr + ", VER file indicates " + expStrAct);
            }
        }

        private void EndProcess(string status)
        {
            _InProgress = false;
            // The null check is needed because a start error can reach here before _API has been
            // assigned.
            _API?.Disconnect();
            OnProcessEnded?.Invoke(status);
        }

        /// <summary>
        /// Only 1 and 2 have names; any other value is shown as its raw number.
        /// </summary>
        private static string GetSizeByEnum(int verInt)
        {
            switch (verInt)
            {
                case 1: return "size 4K";
                case 2: return "size 8K";
                default: return "Unknown (" + verInt + ")";
            }
        }
    }
}
