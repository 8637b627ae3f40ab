/*
 * Runs the whole image update for one axis. It makes sure the unit runs the boot image, erases the
 * primary flash area, streams the file as 32-bit words, then reconfigures back to the primary
 * image and checks that it loaded. Status text, percent progress and one final result go out
 * through the three callbacks, and an empty result string means success. It builds its own
 * InternalFlash, DualConfiguration and CICommunications on the same CommAPI. The constructor's
 * isRemote picks the register addresses, while Download's flag decides whether the link is
 * reconnected around each reconfiguration.
 */
using System;
using System.Threading;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal class DownloadFPGA
    {
        private readonly AxisRef _Axis;
        private readonly FileReader _FileReader;
        private readonly InternalFlash _InternalFlash;
        private readonly DualConfiguration _DualConfig;
        private readonly CICommunications _CiComm;
        private const int NumOfDataBytes = 4;

        public Action<string> OnStatus { get; set; }
        public Action<int> OnProgress { get; set; }
        public Action<string> OnProcessEnded { get; set; }

        /// <summary>
        /// isRemote selects the register map and is separate from Download's argument; both should
        /// describe the same target.
        /// </summary>
        public DownloadFPGA(CommAPI commAPI, AxisRef axis, byte[] fileBytes, FlashSizes model, bool isRemote)
        {
            _Axis = axis;
            _InternalFlash = new InternalFlash(commAPI, model, isRemote);
            _DualConfig = new DualConfiguration(commAPI, isRemote);
            _CiComm = new CICommunications(commAPI);
            _FileReader = new FileReader(fileBytes);
        }

        public void Download(bool is_a_Remote = true)
        {
            try
            {
                DownloadInternal(is_a_Remote);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed int.Parse of a reply, ends the run with its
                // message instead of propagating.
                EndProcess("Exception: " + ex.Message);
            }
        }

        private void DownloadInternal(bool is_a_Remote = true)
        {
            // For a remote target the link is checked, and connected if needed, before any
            // register access.
            if (is_a_Remote && !IsDeviceConnected())
            {
                if (!ConnectRemote())
                {
                    EndProcess("Failed Connecting to Remote");
                    return;
                }
            }

            OnStatus?.Invoke("Checking dual configuration IP status");
            var msmCs = _DualConfig.GetMSM_CS(_Axis);
            OnStatus?.Invoke($"MSM_CS = 0x{msmCs:X} ({_DualConfig.ParseMSM_CS(msmCs)})");

            // Per ParseMSM_CS, 0x03 and 0x04 both mean image 1 is running, which is treated here
            // as the boot image; any other value triggers a switch.
            if (msmCs != 0x03 && msmCs != 0x04)
            {
                OnStatus?.Invoke($"Not in boot (MSM_CS=0x{msmCs:X}), reconfiguring to boot image...");
                _DualConfig.ConfigureForImage1(_Axis);
                _DualConfig.TriggerReconfiguration(_Axis);

                if (is_a_Remote)
                {
                    _CiComm.Disconnect(_Axis);
                    // The reconfiguration drops the remote link, so it is disconnected, given time
                    // to restart and reconnected before MSM_CS is read again.
                    Thread.Sleep(1500);
                    _CiComm.Connect(_Axis);
                    Thread.Sleep(200);
                    if (!IsDeviceConnected())
                    {
                        EndProcess("Remote not connected after Triggering to move to Boot image");
                        return;
                    }
                }
                else
                {
                    Thread.Sleep(2000);
                }

                msmCs = _DualConfig.GetMSM_CS(_Axis);
                OnStatus?.Invoke($"After reconfigure: MSM_CS = 0x{msmCs:X} ({_DualConfig.ParseMSM_CS(msmCs)})");
                if (msmCs != 0x03 && msmCs != 0x04)
                {
                    EndProcess($"Failed reconfigure to boot image (MSM_CS=0x{msmCs:X}: {_DualConfig.ParseMSM_CS(msmCs)})");
                    return;
                }
            }
            else
            {
                OnStatus?.Invoke($"Already in boot (MSM_CS=0x{msmCs:X}), skipping reconfigure");
            }

            OnStatus?.Invoke("Erasing Flash");
            
            if (IsErrorOrBusy())
            {
                EndProcess("Pre-Erase Internal Flash step shows Internal Flash is in error");
                return;
            }
            
            // IsErrorOrBusy left the direction at read, so it is set back to write before the
            // erase.
            _CiComm.OfflineSetWrite(_Axis);
            _InternalFlash.EraseCFM0(_Axis);

            // Restores the write command, the CFM0 start address and auto-increment after the
            // erase command changed the command and address registers.
            Reset();
            
            if (IsErrorOrBusy())
            {
                EndProcess("Status of Internal flash is in error after erasing primary image");
                return;
            }
            
            // Repeated because the status check switched the direction to read, so the data phase
            // starts from the same controller state.
            Reset();

            OnStatus?.Invoke("Sending remote FPGA data");
            // DownloadData writes no flash address, so words land in order from the CFM0 start
            // address set by Reset.
            DownloadData();

            // The switch back to image 0 comes only after every word has been sent.
            _DualConfig.ConfigureForImage0(_Axis);
            _DualConfig.TriggerReconfiguration(_Axis);

            if (is_a_Remote)
            {
                OnStatus?.Invoke("Reconnecting to Remote");
                _CiComm.Disconnect(_Axis);
                Thread.Sleep(1000);

                if (!ConnectRemote())
                {
                    EndProcess("Failed reconnecting to Remote after Triggering to move back to primary image");
                    return;
                }
            }
            else
            {
                Thread.Sleep(1000);
            }

            msmCs = _DualConfig.GetMSM_CS(_Axis);
            if (msmCs != 0x02 && msmCs != 0x05) // 0x05 also indicates that there is an error occurred loading image 1, reloaded image 0
            {
                EndProcess("Failed moving to primary image. Reconfiguration failed (" +
                    _DualConfig.ParseMSM_CS(msmCs) +
                    "), may be due to fault in internal flash configuration");
                return;
            }

            // An empty reason marks success.
            EndProcess("");
        }

        private void EndProcess(string reason)
        {
            OnProcessEnded?.Invoke(reason);
        }

        private bool IsErrorOrBusy()
        {
            _CiComm.OfflineSetRead(_Axis);
            // Reads the low byte of the status register; only 0x02 counts as error or busy.
            return _InternalFlash.GetStatus(_Axis) == 0x02;
        }

        private bool ConnectRemote()
        {
            _CiComm.Connect(_Axis);
            return IsDeviceConnected();
        }

        private bool IsDeviceConnected()
        {
            // Every check waits 200 ms first, so the connect and reconnect paths always pause
            // before the status query.
            Thread.Sleep(200);
            var isConnected = _CiComm.IsConnected(_Axis);
            return isConnected;
        }

        /// <summary>
        /// Auto-increment is turned off while the command and start address are set, then turned on
        /// again for the data phase, which never writes an address.
        /// </summary>
        private void Reset()
        {
            _InternalFlash.DisableAutoIncrement(_Axis);
            _CiComm.OfflineSetWrite(_Axis);
            _InternalFlash.SetWriteCommand(_Axis);
            _InternalFlash.SetAddrCFM0(_Axis);
            _InternalFlash.SetAutoIncrement(_Axis);
        }

        private void DownloadData()
        {
            var currentValue = 0;

            for (var i = 0; i < _FileReader.FileSize; i += NumOfDataBytes)
            {
                // Get returns 4 bytes, the last chunk of a file whose length is not a multiple of 4
                // padded with zeros.
                var original = _FileReader.Get(NumOfDataBytes, i);

                var writeCommands = new byte[original.Length / 4][];
                for (int k = 0; k < original.Length / 4; k++)
                {
                    writeCommands[k] = new byte[4];
                }

                //reverse order, each 4 bytes separately
                for (int k = 0; k < original.Length / 4; k++)
                {
                    // Example: file bytes 12 34 56 78 become 78 56 34 12, which
                    // BitConverter.ToInt32 on a little-endian host reads as 0x12345678, so the
                    // file's first byte ends up most significant.
                    writeCommands[k][3] = original[k * 4];
                    writeCommands[k][2] = original[k * 4 + 1];
                    writeCommands[k][1] = original[k * 4 + 2];
                    writeCommands[k][0] = original[k * 4 + 3];
                }
               

                var AddInternalFlashConfigurationArray = new string[original.Length / 4];
                for (var j = 0; j < original.Length / 4; j++)
                {
                    AddInternalFlashConfigurationArray[j] = _InternalFlash.GenerateFastWrite(writeCommands[j], _Axis);
                }

                var AddInternalFlashConfiguration = "";
                for (var j = 0; j < original.Length / 4; j++)
                {
                    AddInternalFlashConfiguration += AddInternalFlashConfigurationArray[j];
                }

                // One bulk exchange per 4-byte word.
                _CiComm.OfflineBulkSend(AddInternalFlashConfiguration);

                // Example: with FileSize 400, i=4 reports 1 and i=8 reports 2, up to 99 at i=396;
                // the value rises by at most one per word.
                if (i * 100 / _FileReader.FileSize > currentValue)
                {
                    OnProgress?.Invoke(++currentValue);
                }
            }
        }
    }
}
