/*
 * Issues offline register accesses for the internal flash: status is read from 0x302, writes go to
 * 0x30A (address), 0x308 (data) and 0x306 (command), and 0x30C is toggled by the auto-increment
 * methods. ExecuteFullErase writes command 2, the address and then 1 to 0x304. The CFM0 start
 * address depends on the model and is used for both erasing and write addressing.
 */
using System;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal class InternalFlash
    {
        private readonly CICommunications _CiComm;
        private readonly int _CFM0StartAddress;

        public InternalFlash(CommAPI commAPI, FlashSizes model)
        {
            _CiComm = new CICommunications(commAPI);
            // Model8K uses 44032, and every other FlashSizes value uses 39936.
            _CFM0StartAddress = model == FlashSizes.Model8K ? 44032 : 39936;
        }

        /// <summary>
        /// Sets the write address to the base address for the primary image
        /// </summary>
        public void SetAddrCFM0(AxisRef axis)
        {
            SetAddress(_CFM0StartAddress, axis);
        }

        public void SetWriteCommand(AxisRef axis)
        {
            _CiComm.OfflineWrite(0x306, 0x1, axis);
        }

        public void SetAutoIncrement(AxisRef axis)
        {
            _CiComm.OfflineWrite(0x30C, 0x1, axis);
        }
        
        public void DisableAutoIncrement(AxisRef axis)
        {
            _CiComm.OfflineWrite(0x30C, 0x0, axis);
        }

        /// <summary>
        /// Erases the contents of flash in the primary image
        /// </summary>
        public void EraseCFM0(AxisRef axis)
        {
            ExecuteFullErase(_CFM0StartAddress, axis);
        }
        
        /// <summary>
        /// Returns the low byte of register 0x302 on a little-endian host. The read leaves the
        /// offline flag at read.
        /// </summary>
        public byte GetStatus(AxisRef axis)
        {
            return BitConverter.GetBytes(_CiComm.OfflineRead(0x302, axis))[0];
        }

        /// <summary>
        /// Data needs at least 4 bytes. The command is not sent here but returned, so DownloadFPGA
        /// can concatenate many of them into one bulk message.
        /// </summary>
        public string GenerateFastWrite(byte[] Data, AxisRef axis)
        {
            return GenerateOfflineWrite(0x308, BitConverter.ToInt32(Data, 0), axis);
        }

        private void ExecuteFullErase(int Address, AxisRef axis)
        {
            _CiComm.OfflineWrite(0x306, 0x2, axis);
            _CiComm.OfflineWrite(0x30A, Address, axis);
            _CiComm.OfflineWrite(0x304, 0x1, axis);
        }

        private void SetAddress(int Addr, AxisRef axis)
        {
            _CiComm.OfflineWrite(0x30A, Addr, axis);
        }
        
        /// <summary>
        /// Unlike CICommunications.OfflineWrite, this never sets CIOfflineData[1], so each write
        /// uses whatever flag was set last. Each command ends in ';' so they can be joined.
        /// </summary>
        private string GenerateOfflineWrite(int Addr, int Data, AxisRef axis)
        {
            return axis + "CIOfflineData[3]=" + Data + ";"
                + axis + "CIOfflineData[2]=" + Addr + ";"
                + axis + "CIOfflineSend;";
          
        }
    }
}
