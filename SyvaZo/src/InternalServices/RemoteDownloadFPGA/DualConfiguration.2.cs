/*
 * Drives the dual-configuration block through offline register writes: SetAddress writes register
 * 784, SetWrData writes 786, and most sequences end by writing 1 then 0 to 782. GetMSM_CS reads a
 * 4-bit status that ParseMSM_CS names, and DownloadFPGA uses these methods to switch between image
 * 0 and image 1.
 */
namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
	internal class DualConfiguration
	{
		private CICommunications _CiComm;

		public DualConfiguration(CommAPI commAPI)
		{
			_CiComm = new CICommunications(commAPI);
		}

		/// <summary>
		/// Writes 1 to 782 without the trailing 0 that the other sequences use.
		/// </summary>
		public void TriggerReconfiguration(AxisRef axis)
		{
			_CiComm.OfflineSetWrite(axis);

			SetAddress(0, axis);
			SetWrData(1, axis);
			_CiComm.OfflineWrite(782, 1, axis);
		}

		public void ConfigureForImage0(AxisRef axis)
		{
			_CiComm.OfflineSetWrite(axis);
			
			SetAddress(1, axis);
			SetWrData(2, axis);
			_CiComm.OfflineWrite(782, 1, axis);
			_CiComm.OfflineWrite(782, 0, axis);
		}

		public void ConfigureForImage1(AxisRef axis)
		{
			_CiComm.OfflineSetWrite(axis);

			SetAddress(1, axis);
			SetWrData(3, axis);
			_CiComm.OfflineWrite(782, 1, axis);
			_CiComm.OfflineWrite(782, 0, axis);
		}

		/// <summary>
		/// Shifts the value read from 788 right by 13 and masks it with (2&lt;&lt;3)-1 = 15,
		/// keeping bits 13 to 16. For example, a raw 16384 gives 2, which means "Image 0 Loaded".
		/// The BitConverter round trip on the int leaves the value unchanged.
		/// </summary>
		public byte GetMSM_CS(AxisRef axis)
		{
			_CiComm.OfflineSetWrite(axis);
			TriggerGetRead(axis);

			_CiComm.OfflineSetRead(axis);
			SetAddress(4, axis);
			return System.BitConverter.GetBytes((System.BitConverter.ToInt32(System.BitConverter.GetBytes(_CiComm.OfflineRead(788, axis)), 0) >> 13) & ((2 << (4 - 1)) - 1))[0];
		}

		public string ParseMSM_CS(int value)
		{
			switch (value)
			{
				case 2:
					return "Image 0 Loaded";

				case 3:
					return "Error occurred loading image 0, reloaded image 1";

				case 4:
					return "Image 1 Loaded";

				case 5:
					return "Error occurred loading image 1, reloaded image 0";

				default:
					return "Invalid MSM_CS value";
			}
		}

		/// <summary>
		/// Loads address 2 and data 15, then writes 1 and 0 to 782 before register 788 is read.
		/// </summary>
		private void TriggerGetRead(AxisRef axis)
		{
			_CiComm.OfflineWrite(784, 2, axis);
			_CiComm.OfflineWrite(786, 15, axis);
			_CiComm.OfflineWrite(782, 1, axis);
			_CiComm.OfflineWrite(782, 0, axis);
		}

		private void SetAddress(int value, AxisRef axis)
		{
			_CiComm.OfflineWrite(784, value, axis);
		}

		private void SetWrData(int value, AxisRef axis)
		{
			_CiComm.OfflineWrite(786, value, axis);
		}    
	}
}
