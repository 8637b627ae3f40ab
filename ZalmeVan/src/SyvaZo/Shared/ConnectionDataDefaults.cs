namespace SyvaZo.Shared
{
    public static class ConnectionDataDefaults
    {
        /// <summary>
        /// All of these consts are defaults. These exact numbers are not necessarily what any DC Drive uses.
        /// </summary>
        public const int DCD_ControllerType = -1;

        /// <summary>
        /// Indicates the default ChannelType by index: 2 is Ethernet.
        /// </summary>
        public const int DCD_ChannelType = 2;
        #region RS-232
        /// <summary>
        /// Indicates the Baud Rate of the RS-232 connection.
        /// </summary>
        public const int DCD_Rs232_BaudRate = 115200;

        /// <summary>
        /// Indicates the the Parity bit of the RS-232 connection. 0 = None
        /// </summary>
        public const int DCD_Rs232_Parity = 0;

        /// <summary>
        /// Indicates the number of bits of the RS-232 connection (8 bits or 7 bits).
        /// </summary>
        public const int DCD_Rs232_DataBits = 8;

        /// <summary>
        /// Indicates the number of stop bits of the RS-232 connection (1 or 2).
        /// </summary>
        public const int DCD_Rs232_StopBits = 1;
        #endregion RS-232
        #region CAN
        /// <summary>
        /// Indicates the Baud Rate of the USB-to-CAN connection.
        /// </summary>
        public const int DCD_CAN_BaudRate = 1000000;

        /// <summary>
        /// Indicates the CAN channel number.
        /// </summary>
        public const int DCD_CAN_Channel = 0;

        /// <summary>
        /// Indicates the CAN SendAddress.
        /// </summary>
        public const int DCD_CAN_SendAddress = 64;

        /// <summary>
        /// Indicates the CAN ReceiveAddress.
        /// </summary>
        public const int DCD_CAN_ReceiveAddress = 65;

        /// <summary>
        /// Indicates the CAN Delay.
        /// </summary>
        public const int DCD_CAN_Delay = 6;
        #endregion CAN
        #region Ethernet
        /// <summary>
        /// The default port number to use for connection
        /// </summary>
        public const int DCD_ET_Port = 50000;

        /// <summary>
        /// The default IP first Part to use for connection
        /// </summary>
        public const int DCD_IP_1 = 172;

        /// <summary>
        /// The default IP second part to use for connection
        /// </summary>
        public const int DCD_IP_2 = 1;

        /// <summary>
        /// The default IP third part to use for connection
        /// </summary>
        public const int DCD_IP_3 = 1;

        /// <summary>
        /// The default IP Fourth part to use for connection
        /// </summary>
        public const int DCD_IP_4 = 101;
        #endregion Ethernet
    }
}
