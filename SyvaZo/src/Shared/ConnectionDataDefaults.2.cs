/*
 * Default connection settings, all compile-time constants. Const values are copied into assemblies
 * that use them, so a change here needs those assemblies rebuilt.
 */
namespace SyvaZo.Shared
{
    public static class ConnectionDataDefaults
    {
        public const int DCD_ControllerType = -1;
        /// <summary>
        /// Stored as the int value of ChannelType.Ethernet, so reordering that enum changes this
        /// default.
        /// </summary>
        public const int DCD_ChannelType = (int)ChannelType.Ethernet;

        public const int DCD_Rs232_BaudRate = 115200; 
        public const int DCD_Rs232_Parity  = 0;  //0 - no parity, 1 - odd, 2 - even, 3 - mark ,4 - space
        public const int DCD_Rs232_DataBits = 8;
        public const int DCD_Rs232_StopBits = 1; //1 for 1, 2 for 1.5 and 4 for 2
        public const int DCD_CAN_BaudRate = 1000000;
        public const int DCD_CAN_Channel = 0;
        public const int DCD_CAN_SendAddress = 0x40;
        public const int DCD_CAN_ReceiveAddress = 0x41; //DO NOT change
        public const int DCD_CAN_Delay = 6;
        public const int DCD_ET_Port = 50000;

        /// <summary>
        /// The default IP address is kept as four separate octet values, with the first octet in
        /// DCD_IP_1.
        /// </summary>
        public const int DCD_IP_1 = 172;
        public const int DCD_IP_2 = 1;
        public const int DCD_IP_3 = 1;
        public const int DCD_IP_4 = 101;
    }
}
