/*
 * Issues flash-controller commands for one axis through offline register writes: an erase of the
 * CFM0 area, the write command, the start address, auto-increment and a status read. Data writes
 * are not sent here but returned as command strings by GenerateFastWrite, so the caller can batch
 * them into one bulk message. Register addresses come from a local or remote set chosen by
 * isRemote, and the CFM0 start address depends on the flash model.
 */
using System;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal class InternalFlash
    {
        private readonly CICommunications _CiComm;
        private readonly int _CFM0StartAddress;
        private bool _isRemote;
        /// <summary>
        /// For each register property, the remote address is 0x190 above the local one, e.g. 0x172
        /// and 0x302.
        /// </summary>
        private int nInternalFlashStatus
        {
            get
            {
                if (!_isRemote)
                    return 0x172;

                return 0x302;
            }
        }
        private int mInternalFlashStart
        {
            get
            {
                if (!_isRemote)
                    return 0x174;

                return 0x304;
            }
        }
        private int mInternalFlashCmd
        {
            get
            {
                if (!_isRemote)
                    return 0x176;

                return 0x306;
            }
        }
        private int mInternalFlashWrData
        {
            get
            {
                if (!_isRemote)
                    return 0x178;

                return 0x308;
            }
        }
        private int mInternalFlashAddr
        {
            get
            {
                if (!_isRemote)
                    return 0x17A;

                return 0x30A;
            }
        }
        private int mInternalFlashAutoIncrement
        {
            get
            {
                if (!_isRemote)
                    return 0x17C;

                return 0x30C;
            }
        }

        public InternalFlash(CommAPI commAPI, FlashSizes model, bool isRemote)
        {
            _CiComm = new CICommunications(commAPI);
            // Only Model8K uses 0xAC00; every other model gets 0x9C00.
            _CFM0StartAddress = (model == FlashSizes.Model8K) ? 0xAC00 : 0x9C00;
            _isRemote = isRemote;
        }

        public void SetAddrCFM0(AxisRef axis)
        {
           SetAddress(_CFM0StartAddress, axis);
        }

        public void SetWriteCommand(AxisRef axis)
        {
            _CiComm.OfflineWrite(mInternalFlashCmd, 1, axis);//pull down RE_WE in CFM
        }

        public void SetAutoIncrement(AxisRef axis)
        {
            _CiComm.OfflineWrite(mInternalFlashAutoIncrement, 1, axis);
        }

        public void DisableAutoIncrement(AxisRef axis)
        {
            _CiComm.OfflineWrite(mInternalFlashAutoIncrement, 0, axis);
        }

        public void EraseCFM0(AxisRef axis)
        {
            ExecuteFullErase(_CFM0StartAddress, axis);
        }

        public byte GetStatus(AxisRef axis)
        {
            // Keeps only the low byte of the value read, which on a little-endian host is its
            // least significant 8 bits.
            return BitConverter.GetBytes(_CiComm.OfflineRead(nInternalFlashStatus, axis))[0];
        }

        public string GenerateFastWrite(byte[] Data, AxisRef axis)
        {
            // Data must hold at least 4 bytes; the first four form the word in host byte order.
            return GenerateOfflineWrite(mInternalFlashWrData, BitConverter.ToInt32(Data, 0), axis);
        }

        private void ExecuteFullErase(int Address, AxisRef axis)
        {
            // Command 2 and the target address are both in place before the start register is
            // written.
            _CiComm.OfflineWrite(mInternalFlashCmd, 2, axis);
            _CiComm.OfflineWrite(mInternalFlashAddr, Address, axis);
            _CiComm.OfflineWrite(mInternalFlashStart, 1, axis);
        }

        private void SetAddress(int Addr, AxisRef axis)
        {
            _CiComm.OfflineWrite(mInternalFlashAddr, Addr, axis);
        }

        private string GenerateOfflineWrite(int Addr, int Data, AxisRef axis)
        {
            // Sets only data and register address before the send, relying on slot 1 already being
            // at write; each command ends with ';' so strings can be joined. Addr is a register
            // address, not a flash address.
            return $"{axis}CIOfflineData[3]={Data};{axis}CIOfflineData[2]={Addr};{axis}CIOfflineSend;";
        }
    }
}
