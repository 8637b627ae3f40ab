/*
 * Drives the dual-configuration block through the offline register interface. Every operation
 * writes an address register and a write-data register, then pulses nRE_WE, and status comes back
 * from the read-data register. The four register addresses come from one of two fixed sets chosen
 * by isRemote. DownloadFPGA calls ConfigureForImage1 or ConfigureForImage0 and then
 * TriggerReconfiguration to switch images, and GetMSM_CS to confirm the switch.
 */
using System;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal class DualConfiguration
    {
        private CICommunications _CiComm;
        private bool _isRemote;
        /// <summary>
        /// For each register property, the remote address is 0x190 above the local one, e.g. 0x017E
        /// and 0x030E.
        /// </summary>
        private int nRE_WE
        {
            get
            {
                if (!_isRemote)
                    return 0x017E;
                

                return 0x030E;
            }
        }
        private int DualConfigReadData
        {
            get
            {
                if (!_isRemote)
                    return 0x0184;
                

                return 0x0314;
            }
        }
        private int DualConfigAddr
        {
            get
            {
                if (!_isRemote)
                    return 0x0180;
                

                return 0x0310;
            }
        }
        private int DualConfigWrData
        {
            get
            {
                if (!_isRemote)
                    return 0x0182;
                

                return 0x0312;
            }
        }

        public DualConfiguration(CommAPI commAPI, bool isRemote)
        {
            _CiComm = new CICommunications(commAPI);
            _isRemote= isRemote;
        }

        /// <summary>
        /// Writes address 0 and data 1, then raises nRE_WE without lowering it, unlike the
        /// configure methods, which raise and then lower it.
        /// </summary>
        public void TriggerReconfiguration(AxisRef axis)
        {
            _CiComm.OfflineSetWrite(axis);
            SetAddress(0, axis);
            SetWrData(1, axis);
            _CiComm.OfflineWrite(nRE_WE, 1, axis);
        }

        public void ConfigureForImage0(AxisRef axis)
        {
            _CiComm.OfflineSetWrite(axis);
            SetAddress(1, axis);
            // Both configure methods use address 1; data 2 here and data 3 in ConfigureForImage1
            // are the only difference.
            SetWrData(2, axis);
            _CiComm.OfflineWrite(nRE_WE, 1, axis);
            _CiComm.OfflineWrite(nRE_WE, 0, axis);
        }

        public void ConfigureForImage1(AxisRef axis)
        {
            _CiComm.OfflineSetWrite(axis);
            SetAddress(1, axis);
            SetWrData(3, axis);
            _CiComm.OfflineWrite(nRE_WE, 1, axis);
            _CiComm.OfflineWrite(nRE_WE, 0, axis);
        }

        public byte GetMSM_CS(AxisRef axis)
        {
            _CiComm.OfflineSetWrite(axis);
            // The read is requested first through address 2 with data 15; address 4 is then set
            // before the read-data register is fetched.
            TriggerGetRead(axis);
            _CiComm.OfflineSetRead(axis);
            SetAddress(4, axis);

            var ReadData = BitConverter.ToInt32(BitConverter.GetBytes(_CiComm.OfflineRead(DualConfigReadData, axis)),0);
            // Example: a raw read of 0x8000 shifts to 4 and masks to 0x04, which ParseMSM_CS
            // reports as image 1 loaded; only bits 13 to 16 survive.
            ReadData = ReadData >> 13;
            ReadData = ReadData & 0x0000000F; //clear all bits that are not relevant
            // After masking the value lies between 0 and 15, so its low byte equals it.
            return BitConverter.GetBytes(ReadData)[0];
        }

        public string ParseMSM_CS(int value)
        {
            switch (value)
            {
                case 0x02: return "Image 0 Loaded";
                case 0x03: return "Error occurred loading image 0, reloaded image 1";
                case 0x04: return "Image 1 Loaded";
                case 0x05: return "Error occurred loading image 1, reloaded image 0";
                // Values outside 2 to 5, including 0 and 1, map to the invalid text.
                default: return "Invalid MSM_CS value";
            }
        }

        private void TriggerGetRead(AxisRef axis)
        {
            _CiComm.OfflineWrite(DualConfigAddr, 2, axis);
            _CiComm.OfflineWrite(DualConfigWrData, 15, axis);
            _CiComm.OfflineWrite(nRE_WE, 1, axis);
            _CiComm.OfflineWrite(nRE_WE, 0, axis);
        }

        private void SetAddress(int value, AxisRef axis)
        {
            _CiComm.OfflineWrite(DualConfigAddr, value, axis);
        }

        private void SetWrData(int value, AxisRef axis)
        {
            _CiComm.OfflineWrite(DualConfigWrData, value, axis);
        }
    }
}
