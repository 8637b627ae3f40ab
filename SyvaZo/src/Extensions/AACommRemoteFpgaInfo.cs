/*
 * What AACommDownloadFPGARemote reads about one remote FPGA image: the port of the remote unit
 * behind the AGM800, the unit type, sub-type, revisions, variant and flash size the image was
 * built for (0 meaning 'NA' for the revisions and the variant), whether a unit that reports 'NA'
 * may be forced, and the image bytes. The program that starts the download fills it in.
 */
using SyvaZo.InternalServices.RemoteDownloadFPGA;

namespace SyvaZo.Extensions
{
    public class AACommRemoteFpgaInfo
    {
        /// <summary>
        /// 0 to 12; the unit is addressed by the axis letter of its port, e.g. 1 gives "BCiDeviceType".
        /// </summary>
        public int Port { get; set; }
        public int UnitType { get; set; }
        public int UnitSubType { get; set; }
        public int CommVersion { get; set; }
        public int AmpVersion { get; set; }
        public int Variant { get; set; }
        public FlashSizes FlashSize { get; set; }
        public bool AllowForce { get; set; }
        public byte[] BinaryData { get; set; }
    }
}
