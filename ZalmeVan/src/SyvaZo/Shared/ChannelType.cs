/*
 * Connection channel kinds; the implicit values start at zero, so Ethernet is 2.
 */
namespace SyvaZo.Shared
{
    public enum ChannelType
    {
        RS_232,
        CAN,
        Ethernet,
        Simulator,
        User1UDP,
        User1RS232
    }
}
