/*
 * Default connection settings as compile-time constants. Being const, they are copied into calling
 * assemblies at build time, so a changed default needs those callers rebuilt.
 */
namespace SyvaZo.Shared
{
    public static class ConnectionDataDefaults
    {
        public const int DCD_ControllerType = -1;
        /// <summary>
        /// Taken from ChannelType as an int, so it follows any renumbering of Ethernet.
        /// </summary>
        public const int DCD_ChannelType = (int)ChannelType.Ethernet;

        public const int DCD_Rs232_BaudRate = 115200;
        public const int DCD_Rs232_Parity = 0;
        public const int DCD_Rs232_DataBits = 8;
        public const int DCD_Rs232_StopBits = 1;

        public const int DCD_CAN_BaudRate = 1000000;
        public const int DCD_CAN_Channel = 0;
        public const int DCD_CAN_SendAddress = 64;
        public const int DCD_CAN_ReceiveAddress = 65;
        public const int DCD_CAN_Delay = 6;

        public const int DCD_ET_Port = 50000;
        /// <summary>
        /// The four parts of the default Ethernet address, in order, used together with
        /// DCD_ET_Port.
        /// </summary>
        public const int DCD_IP_1 = 172;
        public const int DCD_IP_2 = 1;
        public const int DCD_IP_3 = 1;
        public const int DCD_IP_4 = 101;   
    }
}
