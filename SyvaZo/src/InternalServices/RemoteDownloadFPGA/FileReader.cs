/*
 * Hands out fixed-size slices of an in-memory file for the download loop.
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
            var PaddingBytes = 0;
            // Past the end the padding is negative and shortens the copy, and the slice is padded
            // with zeros: with length 10, offset 8 and 4 bytes requested it is -2, so the 2 bytes
            // left come back followed by 2 zeros.
            if (NumOfBytes + Offset > _FileBytes.Length)
                PaddingBytes = _FileBytes.Length - (NumOfBytes + Offset);

            var Data = new byte[NumOfBytes];
            Array.Copy(_FileBytes, Offset, Data, 0, NumOfBytes + PaddingBytes);
            return Data;
        }

    }
}
