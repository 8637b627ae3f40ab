/*
 * Serves slices of an in-memory file and shortens any slice that would run past the end. For
 * example, Get(4, 8) on a 10-byte file returns 2 bytes.
 */
using System;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
	internal class FileReader
	{
		private readonly byte[] _FileBytes;
		public int FileSize => _FileBytes.Length;

		public FileReader(byte[] fileBytes)
		{
			_FileBytes = fileBytes;
		}

		public byte[] Get(int NumOfBytes, int Offset)
		{
			int ExtraBytes = 0;

			if (NumOfBytes + Offset > _FileBytes.Length)
			{
				ExtraBytes = _FileBytes.Length - (NumOfBytes + Offset);
			}

			byte[] retData = new byte[NumOfBytes + ExtraBytes];

			Array.Copy(_FileBytes, Offset, retData, 0, NumOfBytes + ExtraBytes);

			return retData;
		}
	}
}
