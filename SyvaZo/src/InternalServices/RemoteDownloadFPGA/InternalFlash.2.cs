/*
 * Drives a controller's internal flash by writing its control registers: address, write command,
 * auto-increment and CFM0 erase go out at once through CICommunications.OfflineWrite, while
 * GenerateFastWrite only builds a command string for the caller to send. Every register number
 * comes from one of two fixed sets, and the constructor's isRemote choice picks which set is used.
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
		/// Each property checks _isRemote on every access, so all register numbers used by one
		/// instance come from the same set.
		/// </summary>
		private int nInternalFlashStatus    => _isRemote ? 770 : 370;
		private int mInternalFlashStart     => _isRemote ? 772 : 372;
		private int mInternalFlashCmd       => _isRemote ? 774 : 374;
		private int mInternalFlashWrData    => _isRemote ? 776 : 376;
		private int mInternalFlashAddr      => _isRemote ? 778 : 378;
		private int mInternalFlashAutoIncrement => _isRemote ? 780 : 380;

		public InternalFlash(CommAPI commAPI, FlashSizes model, bool isRemote)
		{
			_CiComm = new CICommunications(commAPI);
			// Only Model8K gets the first start address, and any other FlashSizes value gets the
			// second.
			_CFM0StartAddress = model == FlashSizes.Model8K ? 0xAC00 : 0x9C00;
			_isRemote = isRemote;
		}

		public void SetAddrCFM0(AxisRef axis)
		{
			SetAddress(_CFM0StartAddress, axis);
		}

		public void SetWriteCommand(AxisRef axis)
		{
			_ = _CiComm.OfflineWrite(mInternalFlashCmd, 1, axis);
		}

		public void SetAutoIncrement(AxisRef axis)
		{
			_ = _CiComm.OfflineWrite(mInternalFlashAutoIncrement, 1, axis);
		}

		public void DisableAutoIncrement(AxisRef axis)
		{
			_ = _CiComm.OfflineWrite(mInternalFlashAutoIncrement, 0, axis);
		}

		public void EraseCFM0(AxisRef axis)
		{
			ExecuteFullErase(_CFM0StartAddress, axis);
		}

		public byte GetStatus(AxisRef axis)
		{
			// On a little-endian host, element 0 of GetBytes is the least significant byte of the
			// read value, so the upper bytes are dropped.
			return BitConverter.GetBytes(_CiComm.OfflineRead(nInternalFlashStatus, axis))[0];
		}

		public string GenerateFastWrite(byte[] Data, AxisRef axis)
		{
			// Only the first four bytes of Data are packed into the data word, and
			// BitConverter.ToInt32 throws if Data has fewer than four.
			return GenerateOfflineWrite(mInternalFlashWrData, BitConverter.ToInt32(Data, 0), axis);
		}

		private void ExecuteFullErase(int Address, AxisRef axis)
		{
			// Command 2 and the address are written before the start register is set to 1, so the
			// erase is triggered with both already in place.
			_ = _CiComm.OfflineWrite(mInternalFlashCmd, 2, axis);
			_ = _CiComm.OfflineWrite(mInternalFlashAddr, Address, axis);
			_ = _CiComm.OfflineWrite(mInternalFlashStart, 1, axis);
		}

		private void SetAddress(int Addr, AxisRef axis)
		{
			_ = _CiComm.OfflineWrite(mInternalFlashAddr, Addr, axis);
		}

		private string GenerateOfflineWrite(int Addr, int Data, AxisRef axis)
		{
			// Puts the data in index 3 and the address in index 2, then ends with the send
			// command, and nothing is transmitted here.
			return $"{axis}CIOfflineData[3]={Data};{axis}CIOfflineData[2]={Addr};{axis}CIOfflineSend;";
		}
	}
}
