/*
 * Channel kinds 0 to 4; ConnectionDataDefaults picks Ethernet, value 2.
 */
namespace SyvaZo.Shared
{
    public enum ChannelType: int
    {
        RS_232,
        CAN,
        Ethernet,
        Simulator,
        User1UDP
    }
}
