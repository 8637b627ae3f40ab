/*
 * Holds the settings for one controller connection over a chosen channel: simulator, Ethernet,
 * CAN, RS-232, or one of the two User1 variants. It also turns those settings into a single text
 * line and back. Serialize writes Name and ControllerType, then only the fields of the current
 * channel, joined by "!@!". Deserialize rebuilds an object from that line and tells the channel
 * apart only by how many fields it finds, so each channel layout must keep a distinct count.
 * Fields of other channels, and the RS-232 data bits, stop bits and cable type, are not stored and
 * come back as defaults.
 */
using System;
using System.IO.Ports;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class ConnectionData
    {
        public string Name { get; set; } = "New Connection";
        public int ControllerType { get; set; } = -1;
        public ChannelType CommChannelType { get; set; } = ChannelType.Ethernet;

        // Serial
        public string Rs232_PortName { get; set; } = "COM4";
        public int Rs232_BaudRate { get; set; } = 115200;
        /// <summary>
        /// Data bits and stop bits are not part of the serialized text; Deserialize sets them back
        /// to 8 and One for both RS-232 layouts.
        /// </summary>
        public StopBits Rs232_StopBit { get; set; } = StopBits.One;
        public Parity Rs232_Parity { get; set; } = Parity.None;
        public int Rs232_DataBits { get; set; } = 8;
        /// <summary>
        /// Only Clone carries this value over; Serialize never writes it, so a deserialized object
        /// always has 0 here.
        /// </summary>
        public int Rs232_CableType { get; set; }

        // CAN
        public int CAN_BaudRate { get; set; } = 1000000;
        public int CAN_Channel { get; set; }
        public int CAN_SendAddress { get; set; } = 64;
        public int CAN_ReceiveAddress { get; set; } = 65;
        public int CAN_Delay { get; set; } = 6;

        // Ethernet
        public int ET_Port { get; set; } = 50000;
        public int ET_IP_1 { get; set; } = 172;
        public int ET_IP_2 { get; set; } = 1;
        public int ET_IP_3 { get; set; } = 1;
        public int ET_IP_4 { get; set; } = 101;
        public string ET_IP_Str => $"{ET_IP_1}.{ET_IP_2}.{ET_IP_3}.{ET_IP_4}";

        /// <summary>
        /// Built from the same numbers as the default octets, so it equals ET_IP_Str of a fresh
        /// instance; the subnet form below drops the last octet and gives "172.1.1".
        /// </summary>
        public static string ET_IP_Default => $"{172}.{1}.{1}.{101}";
        public static string ET_IP_DefaultSubnet => $"{172}.{1}.{1}";

        public bool IsUser1 => CommChannelType == ChannelType.User1UDP ||
            CommChannelType == ChannelType.User1RS232;

        /// <summary>
        /// The separator has several characters, so splitting uses the string-array overload of
        /// Split. A Name or RS-232 port name containing this text would add fields and change which
        /// channel Deserialize picks.
        /// </summary>
        private const string ConnDataSeparator = "!@!";
        private static readonly string[] _ConnDataSeparatorArr = new[] { ConnDataSeparator };

        public string Serialize()
        {
            // Every layout begins with these two fields and a separator, so the channel-specific
            // part always starts at index 2 after splitting.
            var basicStr = $"{Name}{ConnDataSeparator}{ControllerType}{ConnDataSeparator}";

            switch (CommChannelType)
            {
                case ChannelType.Simulator:
                    return $"{basicStr}Simulator";
                case ChannelType.User1UDP:
                    // The two placeholder fields raise the count to 6, and that count alone
                    // separates this layout from plain Ethernet, whose port and address fields are
                    // the same.
                    return $"{basicStr}{ET_Port}{ConnDataSeparator}{ET_IP_Str}" +
                        $"{ConnDataSeparator}DUMMY1{ConnDataSeparator}DUMMY2";
                case ChannelType.CAN:
                    return $"{basicStr}{CAN_BaudRate}{ConnDataSeparator}{CAN_Channel}{ConnDataSeparator}" +
                        $"{CAN_SendAddress}{ConnDataSeparator}{CAN_ReceiveAddress}{ConnDataSeparator}" +
                        $"{CAN_Delay}";
                case ChannelType.RS_232:
                    // Parity is written by its enum name, such as "None", which Enum.Parse reads
                    // back.
                    return $"{basicStr}{Rs232_PortName}{ConnDataSeparator}{Rs232_BaudRate}" +
                        $"{ConnDataSeparator}{Rs232_Parity}";
                case ChannelType.User1RS232:
                    // Three placeholders raise the count to 8, which keeps this layout apart from
                    // the 5-field RS_232 one.
                    return $"{basicStr}{Rs232_PortName}{ConnDataSeparator}{Rs232_BaudRate}" +
                        $"{ConnDataSeparator}{Rs232_Parity}{ConnDataSeparator}DUMMY1" +
                        $"{ConnDataSeparator}DUMMY2{ConnDataSeparator}DUMMY3";
                case ChannelType.Ethernet:
                    return $"{basicStr}{ET_Port}{ConnDataSeparator}{ET_IP_Str}";
                default:
                    throw new Exception($"Invalid CommChannelType: {CommChannelType}");
            }
        }

        /// <summary>
        /// Throws if the text has fewer than two fields or a non-integer ControllerType. It throws
        /// FormatException for any field count that Serialize does not produce, such as 2 or 9.
        /// Properties of channels other than the detected one keep their constructor defaults.
        /// </summary>
        public static ConnectionData Deserialize(string serialized)
        {
            // Empty fields are kept, so an empty Name or port name keeps every field in its place.
            var arr = serialized.Split(_ConnDataSeparatorArr, StringSplitOptions.None);

            var res = new ConnectionData
            {
                Name = arr[0],
                ControllerType = int.Parse(arr[1]),
            };

            // The channel is chosen only by the field count; the literal "Simulator" and the
            // placeholder values are never checked.
            switch (arr.Length)
            {
                // Name, ModelType, Simulator
                case 3:
                    res.CommChannelType = ChannelType.Simulator;
                    break;
                // Name, ModelType, ET_Port, IP, DUMMY1, DUMMY2
                case 6:
                    res.CommChannelType = ChannelType.User1UDP;
                    res.ET_Port = int.Parse(arr[2]);
                    // The address needs at least four dot-separated integer parts. Fewer parts
                    // throw IndexOutOfRangeException, and any extra parts are ignored.
                    var strIpArr = arr[3].Split('.');
                    res.ET_IP_1 = int.Parse(strIpArr[0]);
                    res.ET_IP_2 = int.Parse(strIpArr[1]);
                    res.ET_IP_3 = int.Parse(strIpArr[2]);
                    res.ET_IP_4 = int.Parse(strIpArr[3]);
                    break;
                // Name, ModelType, CANBaudRate, CANChannel, CANSendAddress, CANReceiveAddress, CANDelay
                case 7:
                    res.CommChannelType = ChannelType.CAN;
                    res.CAN_BaudRate = int.Parse(arr[2]);
                    res.CAN_Channel = int.Parse(arr[3]);
                    res.CAN_SendAddress = int.Parse(arr[4]);
                    res.CAN_ReceiveAddress = int.Parse(arr[5]);
                    res.CAN_Delay = int.Parse(arr[6]);
                    break;
                // Name, ModelType, PortName, BaudRate, Parity
                case 5:
                    res.CommChannelType = ChannelType.RS_232;
                    res.Rs232_PortName = arr[2];
                    res.Rs232_BaudRate = int.Parse(arr[3]);
                    // Stored parity is read back; data bits and stop bits are reset to 8 and 1.
                    res.Rs232_Parity = (Parity)Enum.Parse(typeof(Parity), arr[4]);
                    res.Rs232_DataBits = 8;
                    res.Rs232_StopBit = StopBits.One;
                    break;
                // Name, ModelType, PortName, BaudRate, Parity, DUMMY1, DUMMY2, DUMMY3
                case 8:
                    res.CommChannelType = ChannelType.User1RS232;
                    res.Rs232_PortName = arr[2];
                    res.Rs232_BaudRate = int.Parse(arr[3]);
                    res.Rs232_Parity = (Parity)Enum.Parse(typeof(Parity), arr[4]);
                    res.Rs232_DataBits = 8;
                    res.Rs232_StopBit = StopBits.One;
                    break;
                // Name, ModelType, ET_Port, IP
                case 4:
                    res.CommChannelType = ChannelType.Ethernet;
                    res.ET_Port = int.Parse(arr[2]);
                    var strIp = arr[3].Split('.');
                    res.ET_IP_1 = int.Parse(strIp[0]);
                    res.ET_IP_2 = int.Parse(strIp[1]);
                    res.ET_IP_3 = int.Parse(strIp[2]);
                    res.ET_IP_4 = int.Parse(strIp[3]);
                    break;
                default:
                    throw new FormatException($"Failed parsing SocketMessageData: {serialized}");
            }

            return res;
        }

        /// <summary>
        /// Combines the channel type's text with the field that identifies the endpoint: the IP for
        /// the UDP and Ethernet channels, the send address for CAN, and the port name for both
        /// RS-232 channels. Any channel value not listed throws.
        /// </summary>
        public string GetChannelTypeStr()
        {
            switch (CommChannelType)
            {
                case ChannelType.Simulator:
                    return "Simulator";
                case ChannelType.User1UDP:
                    return $"{CommChannelType} (UDP: {ET_IP_Str})";
                case ChannelType.CAN:
                    return $"{CommChannelType} ({CAN_SendAddress})";
                case ChannelType.RS_232:
                    return $"{CommChannelType} ({Rs232_PortName})";
                case ChannelType.User1RS232:
                    return $"{CommChannelType} (User1: {Rs232_PortName})";
                case ChannelType.Ethernet:
                    return $"{CommChannelType} ({ET_IP_Str})";
                default:
                    throw new ArgumentException($"invalid type! {CommChannelType}");
            }
        }

        /// <summary>
        /// Names the endpoint, not the whole configuration, so connections that differ only in port
        /// number, baud rate or timing give the same string. The User1 prefixes keep a User1
        /// connection apart from a plain one on the same port or address, so "User1_RS232_COM4"
        /// differs from "COM4".
        /// </summary>
        public string GetChannelKeyStr()
        {
            switch (CommChannelType)
            {
                case ChannelType.Simulator:
                    return "Simulator";
                case ChannelType.User1UDP:
                    return $"User1_UDP_{ET_IP_Str}";
                case ChannelType.CAN:
                    return $"CAN_{CAN_SendAddress}";
                case ChannelType.RS_232:
                    return Rs232_PortName;
                case ChannelType.User1RS232:
                    return $"User1_RS232_{Rs232_PortName}";
                case ChannelType.Ethernet:
                    return ET_IP_Str;
                default:
                    throw new ArgumentException($"invalid type! {CommChannelType}");
            }
        }

        /// <summary>
        /// Copies every settable property one by one, including cable type, data bits and stop
        /// bits, which a Serialize and Deserialize round trip would lose. A property added to the
        /// class is only copied if it is also listed here.
        /// </summary>
        public ConnectionData Clone()
        {
            return new ConnectionData
            {
                CAN_BaudRate = CAN_BaudRate,
                CAN_Channel = CAN_Channel,
                CAN_Delay = CAN_Delay,
                CAN_ReceiveAddress = CAN_ReceiveAddress,
                CAN_SendAddress = CAN_SendAddress,
                CommChannelType = CommChannelType,
                ControllerType = ControllerType,
                ET_IP_1 = ET_IP_1,
                ET_IP_2 = ET_IP_2,
                ET_IP_3 = ET_IP_3,
                ET_IP_4 = ET_IP_4,
                ET_Port = ET_Port,
                Name = Name,
                Rs232_BaudRate = Rs232_BaudRate,
                Rs232_DataBits = Rs232_DataBits,
                Rs232_PortName = Rs232_PortName,
                Rs232_Parity = Rs232_Parity,
                Rs232_StopBit = Rs232_StopBit,
                Rs232_CableType = Rs232_CableType,
            };
        }
    }
}
