/*
 * Flashes an FPGA image onto an EtherCAT product over Ethernet. StartDownloading reuses
 * AACommDownloadFPGA.Validate, then requires an Ethernet channel and EtherCAT connection data and
 * connects. It then passes binaryData to the shared DownloadFPGA service, forwarding that
 * service's status and progress. When the service ends, EndProcess resets the unit, disconnects,
 * clears _InProcess and reports the status.
 */
using SyvaZo.InternalServices.RemoteDownloadFPGA;
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Threading.Tasks;

namespace SyvaZo.Extensions
{
    public class AACommDownloadFPGAEtherCat
    {
        public Action<string> OnStatus { get; set; }
        public Action<int> OnProgress { get; set; }
        public Action OnDownloadStarted { get; set; }
        public Action<string> OnProcessEnded { get; set; }

        private readonly AACommVerifySingleClient _VerifySingleAACommClient = new AACommVerifySingleClient();
        
        CommAPI _API;
        /// <summary>
        /// Set only once all checks and the connection succeed, and cleared in EndProcess.
        /// </summary>
        private bool _InProcess;

        public void StartDownloading(CommAPI api, ConnectionData connData, string password, byte[] binaryData)
        {
            var connected = false;
            try
            {
                AACommDownloadFPGA.Validate(_InProcess, api, connData, password);
                if (connData.CommChannelType != ChannelType.Ethernet)
                {
                    throw new ArgumentException(string.Format("EC FPGA Download is not supported over selected connection type: {0}", connData.CommChannelType));
                }

                if (!connData.IsEC)
                {
                    throw new ArgumentException("EC FPGA download is only supported for EtherCAT products");
                }

                var res = api.Connect(connData, false);
                if (res == ConnectResult.FailControllerInBootMode)
                {
                    throw new ArgumentException("EC FPGA download not supported in BOOT mode");
                }

                if (res != ConnectResult.Success)
                {
                    throw new ArgumentException(string.Format("Open connection failed: {0}", res));
                }
                connected = true;

                _VerifySingleAACommClient.SendQuerySync(api);
                _API = api;
                _InProcess = true;
                // Axis A and the 8K flash size are fixed, and the image is passed unchanged; the
                // false flags here and in Download(false) differ from the remote-unit path, which
                // passes true.
                var download = new InternalServices.RemoteDownloadFPGA.DownloadFPGA(_API, AxisRef.A, binaryData, FlashSizes.Model8K, false);
                download.OnStatus += (s) => OnStatus?.Invoke(s);
                download.OnProgress += (p) => OnProgress?.Invoke(p);
                download.OnProcessEnded += EndProcess;
                download.Download(false);
            }
            catch (Exception exc)
            {
                // A start that fails after connecting closes the link again, so that the next
                // start is not refused as connected.
                if (connected) api.Disconnect();
                // Start errors are reported on a separate task, so the caller always gets
                // OnProcessEnded asynchronously.
                var task = Task.Run(() => { OnProcessEnded?.Invoke(exc.Message); });
            }
        }

        private void EndProcess(string status)
        {
            // A reset request with a 10-second timeout is sent before disconnecting, on success
            // and failure alike; its reply is not checked.
            _API.SendReceive(new SyvaZoMessage("AReset", MessageType.ResetRequest, 10000));
            _API.Disconnect();
            _InProcess = false;
            OnProcessEnded?.Invoke(status);
        }
    }
}
