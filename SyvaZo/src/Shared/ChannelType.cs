/*
 * Numbers the connection channel kinds; ConnectionDataDefaults picks Ethernet, value 2, as the
 * default.
 */
namespace SyvaZo.Shared
{
    public enum ChannelType
    {
        RS_232    = 0, //Connect via RS-232
        CAN       = 1, //Connect via CAN (from FTDI device)
        Ethernet  = 2, //Connect via Ethernet
        Simulator = 3, //Connect to simulator running in AAComm (for internal use only)
        User1UDP = 4,
        User1RS232 = 5,
    }
}
