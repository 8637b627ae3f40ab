/*
 * Holds the settings for one controller connection on any channel type and converts them to a
 * single text line and back. Serialize writes the name and controller type, then the fields of the
 * current channel, all joined by a fixed separator. Deserialize splits on that separator and picks
 * the channel from the field count: 3 for simulator, 4 for Ethernet, 5 for RS232 and 7 for CAN.
 * Each channel has its own property group, and only the group for CommChannelType is written or
 * read. The other methods produce display text, key text and a copy.
 */
using System;
using SyvaZo.Shared;
using System.IO.Ports;

namespace SyvaZo.Services
{
    public class ConnectionData
    {
        public string Name { get; set; } = "New Connection";

        /// <summary>
        /// Defaults to -1; IsAGM800 and IsEC pass this value to ProductTypes for classification.
        /// </summary>
        public int ControllerType { get; set; } = -1;

        public ChannelType CommChannelType { get; set; } = ChannelType.Ethernet;

        #region RS232 members

        public string Rs232_PortName { get; set; } = "COM4";

        public int Rs232_BaudRate { get; set; } = 115200;

        public StopBits Rs232_StopBit { get; set; } = StopBits.One;

        public int Rs232_DataBits { get; set; } = 8;

        public Parity Rs232_Parity { get; set; }

        public int Rs232_CableType { get; set; }

        #endregion

        #region CAN members

        public int CAN_BaudRate { get; set; } = 1000000;

        public int CAN_Channel { get; set; }

        public int CAN_SendAddress { get; set; } = 0x40;

        public int CAN_ReceiveAddress { get; set; } = 0x41;

        public int CAN_Delay { get; set; } = 6;

        #endregion

        #region Ethernet members

        public int ET_Port { get; set; } = 50000;

        /// <summary>
        /// Computed rather than stored: always ten above ET_Port, e.g. 50000 gives 50010, so it is
        /// neither serialized nor copied on its own.
        /// </summary>
        public int ET_Push_Port => this.ET_Port + 10;

        public int ET_IP_1 { get; set; } = 172;

        public int ET_IP_2 { get; set; } = 1;

        public int ET_IP_3 { get; set; } = 1;

        public int ET_IP_4 { get; set; } = 101;

        /// <summary>
        /// Dotted form of the four octet properties; the defaults give 172.1.1.101.
        /// </summary>
        public string ET_IP_Str => $"{this.ET_IP_1}.{this.ET_IP_2}.{this.ET_IP_3}.{this.ET_IP_4}";

        /// <summary>
        /// The address of a controller at delivery and in BOOT mode, which the firmware and FPGA
        /// downloads reconnect to; a program may set another.
        /// </summary>
        public static string ET_IP_Default { get; set; } = "172.1.1.101";

        /// <summary>
        /// The default address without its last octet, in the same three-octet form that
        /// GetSubnetActiveIPs and the subnet prefix checks take.
        /// </summary>
        public static string ET_IP_DefaultSubnet => ET_IP_Default.Substring(0, ET_IP_Default.LastIndexOf('.'));

        /// <summary>
        /// Sets the four octet properties from a dotted address; fewer than four parts makes the
        /// indexing throw.
        /// </summary>
        internal void SetET_IP(string ip)
        {
            string[] ipar = ip.Split('.');
            ET_IP_1 = int.Parse(ipar[0]);
            ET_IP_2 = int.Parse(ipar[1]);
            ET_IP_3 = int.Parse(ipar[2]);
            ET_IP_4 = int.Parse(ipar[3]);
        }


        #endregion

        public bool IsAGM800 => ProductTypes.IsAGM800(this.ControllerType);

        public bool IsEC => ProductTypes.IsEtherCAT(this.ControllerType);

        /// <summary>
        /// Split needs a string array. This is built from the constant declared below it, which
        /// works because a const is substituted at compile time rather than assigned in declaration
        /// order.
        /// </summary>
        private static readonly string[] _ConnDataSeparatorArr = new string[] { ConnDataSeparator };
        private const string ConnDataSeparator = "!@!";

        public string Serialize()
        {
            string baseString = $"{this.Name}{ConnDataSeparator}{this.ControllerType}{ConnDataSeparator}";

            switch (this.CommChannelType)
            {
                case ChannelType.Simulator:
                    {
                        return baseString + "Simulator";
                    }
                case ChannelType.CAN:
                    {

                        return baseString
                            + $"{CAN_BaudRate}{ConnDataSeparator}"
                            + $"{CAN_Channel}{ConnDataSeparator}"
                            + $"{CAN_SendAddress}{ConnDataSeparator}"
                            + $"{CAN_ReceiveAddress}{ConnDataSeparator}"
                            + $"{CAN_Delay}";
                    }
                // RS232 writes three fields: port name, baud rate and parity.
                case ChannelType.RS_232:
                    {
                        return baseString + $"{Rs232_PortName}{ConnDataSeparator}"
                            + $"{Rs232_BaudRate}{ConnDataSeparator}"
                            + $"{Rs232_Parity}";
                    }
                case ChannelType.Ethernet:
                    {
                        return baseString + $"{ET_Port}{ConnDataSeparator}" + ET_IP_Str;
                    }
                default:
                    {
                        throw new Exception($"Invalid CommChannelType: {this.CommChannelType}");
                    }
            }
        }

        /// <summary>
        /// Empty entries are kept so every field stays in its position, and int.Parse throws
        /// FormatException on non-numeric fields. Any field count other than 3, 4, 5 or 7 throws
        /// FormatException.
        /// </summary>
        public static ConnectionData Deserialize(string serialized)
        {
            var ar = serialized.Split(_ConnDataSeparatorArr, StringSplitOptions.None);

            var output = new ConnectionData()
            {
                Name = ar[0],
                ControllerType = int.Parse(ar[1])
            };

            switch (ar.Length)
            {
                case 3:
                    {
                        //SimulatorMessage
                        output.CommChannelType = ChannelType.Simulator;
                    }
                    break;
                case 7:
                    {
                        //CanData
                        output.CommChannelType = ChannelType.CAN;
                        output.CAN_BaudRate = int.Parse(ar[2]);
                        output.CAN_Channel = int.Parse(ar[3]);
                        output.CAN_SendAddress = int.Parse(ar[4]);
                        output.CAN_ReceiveAddress = int.Parse(ar[5]);
                        output.CAN_Delay = int.Parse(ar[6]);
                    }
                    break;
                // The port name, baud rate and parity are read back. Data bits and stop bits
                // are set to fixed values.
                case 5:
                    {
                        //RS232
                        output.CommChannelType = ChannelType.RS_232;
                        output.Rs232_PortName = ar[2];
                        output.Rs232_BaudRate = int.Parse(ar[3]);
                        output.Rs232_Parity = (Parity)Enum.Parse(typeof(Parity), ar[4]);
                        output.Rs232_DataBits = 8;
                        output.Rs232_StopBit = StopBits.One;
                    }
                    break;
                case 4:
                    {
                        //EthernetMessages
                        output.CommChannelType = ChannelType.Ethernet;
                        output.ET_Port = int.Parse(ar[2]);
                        output.SetET_IP(ar[3]);
                    }
                    break;
                default:
                    {
                        throw new FormatException("Failed parsing SocketMessageData: " + serialized);
                    }
            }
            return output;
        }

        public string GetChannelTypeStr()
        {
            switch (this.CommChannelType)
            {
                case ChannelType.Simulator:
                    {
                        return "Simulator";
                    }
                case ChannelType.CAN:
                    {
                        return $"{this.CommChannelType} ({this.CAN_SendAddress})";
                    }
                case ChannelType.RS_232:
                    {
                        return $"{this.CommChannelType} ({this.Rs232_PortName})";
                    }
                case ChannelType.Ethernet:
                    {
                        return $"{this.CommChannelType} ({this.ET_IP_Str})";
                    }
                default:
                    {
                        throw new ArgumentException($"invalid type! {this.CommChannelType}");
                    }
            }
        }

        /// <summary>
        /// Short identifying text for the channel: CAN_ with the send address, the port name, the
        /// IP text or Simulator. The default send address 0x40 gives CAN_64.
        /// </summary>
        public string GetChannelKeyStr()
        {
            switch (this.CommChannelType)
            {
                case ChannelType.Simulator:
                    {
                        return "Simulator";
                    }
                case ChannelType.CAN:
                    {
                        return $"CAN_{this.CAN_SendAddress}";
                    }
                case ChannelType.RS_232:
                    {
                        return $"{this.Rs232_PortName}";
                    }
                case ChannelType.Ethernet:
                    {
                        return $"{this.ET_IP_Str}";
                    }
                default:
                    {
                        throw new ArgumentException($"invalid type! {this.CommChannelType}");
                    }
            }
        }

        /// <summary>
        /// Builds a separate instance by copying each listed property; ET_Push_Port and ET_IP_Str
        /// follow from the copied port and octets.
        /// </summary>
        public ConnectionData Clone()
        {
            return new ConnectionData
            {
                CAN_BaudRate = this.CAN_BaudRate,
                CAN_Channel = this.CAN_Channel,
                CAN_Delay = this.CAN_Delay,
                CAN_ReceiveAddress = this.CAN_ReceiveAddress,
                CAN_SendAddress = this.CAN_SendAddress,
                CommChannelType = this.CommChannelType,
                ControllerType = this.ControllerType,
                ET_IP_1 = this.ET_IP_1,
                ET_IP_2 = this.ET_IP_2,
                ET_IP_3 = this.ET_IP_3,
                ET_IP_4 = this.ET_IP_4,
                ET_Port = this.ET_Port,
                Name = this.Name,
                Rs232_BaudRate = this.Rs232_BaudRate,
                Rs232_CableType = this.Rs232_CableType,
                Rs232_DataBits = this.Rs232_DataBits,
                Rs232_PortName = this.Rs232_PortName,
                Rs232_Parity = this.Rs232_Parity,
                Rs232_StopBit = this.Rs232_StopBit
            };
        }
    }
}
