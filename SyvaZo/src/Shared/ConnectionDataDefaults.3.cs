/*
 * Compile-time defaults for connection settings: controller and channel type, serial line, CAN,
 * and the Ethernet port and IP address parts.
 */
namespace SyvaZo.Shared
{
    /// <summary>
    /// Const values are copied into calling assemblies at build time, so callers must be rebuilt to
    /// see any change.
    /// </summary>
    public static class ConnectionDataDefaults
    {
        public const int DCD_ControllerType = -1;
        /// <summary>
        /// Ethernet is the third implicit member of ChannelType, so this evaluates to 2.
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
        /// These four constants are separate octets of one IP address, from first to last.
        /// </summary>
        public const int DCD_IP_1 = 172;
        public const int DCD_IP_2 = 1;
        public const int DCD_IP_3 = 1;
        public const int DCD_IP_4 = 101;
    }
}
