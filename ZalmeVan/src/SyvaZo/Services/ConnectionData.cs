/*
 * Holds the settings for one controller connection over serial, CAN, Ethernet, the two User1
 * channels or the simulator, and converts them to and from a single "!@!"-separated string.
 * Serialize writes the name and controller type, followed by fields chosen by CommChannelType.
 * Deserialize infers the channel type from the token count alone, so every channel layout must
 * keep a distinct count: RS_232 5, Simulator 3, Ethernet 4, User1UDP 6, CAN 7, User1RS232 8.
 * GetChannelTypeStr gives a display label, GetChannelKeyStr gives a shorter key per channel, and
 * Clone makes an independent copy.
 */
using System;
using System.IO.Ports;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class ConnectionData
    {
        public string Name { get; set; } = "New Connection";
        /// <summary>
        /// Written and read as a plain integer, so the default -1 survives a round trip unchanged.
        /// </summary>
        public int ControllerType { get; set; } = -1;
        public ChannelType CommChannelType { get; set; } = ChannelType.Ethernet;


        public string Rs232_PortName { get; set; } = "COM4";
        public int Rs232_BaudRate { get; set; } = 115200;
        public Parity Rs232_Parity { get; set; }
        public StopBits Rs232_StopBit { get; set; } = StopBits.One;
        public int Rs232_DataBits { get; set; } = 8;
        /// <summary>
        /// Not written by Serialize, so after Deserialize it keeps its default of 0.
        /// </summary>
        public int Rs232_CableType { get; set; }

        public int CAN_BaudRate { get; set; } = 1000000;
        public int CAN_Channel { get; set; }
        /// <summary>
        /// Serialize writes these in decimal, so the defaults 0x40 and 0x41 appear as 64 and 65.
        /// </summary>
        public int CAN_SendAddress { get; set; } = 0x40;
        public int CAN_ReceiveAddress { get; set; } = 0x41;
        public int CAN_Delay { get; set; } = 6;

        public int ET_Port { get; set; } = 50000;
        public int ET_IP_1 { get; set; } = 172;
        public int ET_IP_2 { get; set; } = 1;
        public int ET_IP_3 { get; set; } = 1;
        public int ET_IP_4 { get; set; } = 101;

        /// <summary>
        /// This dotted text is what Serialize writes and what Deserialize splits on '.', so all
        /// four parts must be present for a round trip.
        /// </summary>
        public string ET_IP_Str => $"{ET_IP_1}.{ET_IP_2}.{ET_IP_3}.{ET_IP_4}";
        
        /// <summary>
        /// True for both User1 channel types, the UDP one and the RS-232 one.
        /// </summary>
        public bool IsUser1 => this.CommChannelType == ChannelType.User1UDP || this.CommChannelType == ChannelType.User1RS232;

        /// <summary>
        /// The separator must not appear inside Name or the port name; otherwise Deserialize sees
        /// extra tokens and either picks the wrong channel type or fails.
        /// </summary>
        private const string ConnDataSeparator = "!@!";

        public string Serialize()
        {
            // Every layout starts with Name and ControllerType, so tokens[0] and tokens[1] always
            // hold these two values.
            string dataStr = $"{this.Name}{ConnDataSeparator}{this.ControllerType}{ConnDataSeparator}";
            switch (this.CommChannelType)
            {
                // Parity is written as its enum name, which Deserialize reads back.
                case ChannelType.RS_232:
                    return dataStr + $"{this.Rs232_PortName}{ConnDataSeparator}" +
                           $"{this.Rs232_BaudRate}{ConnDataSeparator}" +
                           $"{this.Rs232_Parity}";
                
                case ChannelType.Simulator:
                    // The literal only brings the count to 3; Deserialize never reads its content.
                    return dataStr + $"{"Simulator"}";
                
                case ChannelType.User1UDP:
                    // The DUMMY fields carry no data. They raise the token count to 6 so that
                    // Deserialize can tell User1UDP apart from Ethernet, which has the same port
                    // and IP fields.
                    return dataStr +
                           $"{this.ET_Port}{ConnDataSeparator}" +
                           $"{this.ET_IP_Str}" +
                           $"{ConnDataSeparator}" + "DUMMY1" +
                           $"{ConnDataSeparator}" + "DUMMY2";
                
                case ChannelType.User1RS232:
                    // The three DUMMY fields bring the count to 8, which separates this layout
                    // from RS_232 with its 5 tokens.
                    return dataStr + $"{this.Rs232_PortName}{ConnDataSeparator}" +
                           $"{this.Rs232_BaudRate}{ConnDataSeparator}" +
                           $"{this.Rs232_Parity}{ConnDataSeparator}" +
                           $"{"DUMMY1"}{ConnDataSeparator}" +
                           $"{"DUMMY2"}{ConnDataSeparator}" +
                           $"{"DUMMY3"}";
                
                case ChannelType.CAN:
                    // Example: the defaults give "New
                    // Connection!@!-1!@!1000000!@!0!@!64!@!65!@!6", which is seven tokens.
                    return dataStr + $"{this.CAN_BaudRate}{ConnDataSeparator}" +
                           $"{this.CAN_Channel}{ConnDataSeparator}" +
                           $"{this.CAN_SendAddress}{ConnDataSeparator}" +
                           $"{this.CAN_ReceiveAddress}{ConnDataSeparator}" +
                           $"{this.CAN_Delay}";
                
                case ChannelType.Ethernet:
                    return dataStr +
                           $"{this.ET_Port}{ConnDataSeparator}" +
                           $"{this.ET_IP_Str}";
                
                default:
                    // Any other enum value cannot be stored. A new channel type needs a case here
                    // and a token count in Deserialize that no other layout uses.
                    throw new Exception($"Invalid CommChannelType: {this.CommChannelType}");
            }
        }

        public static ConnectionData Deserialize(string serialized)
        {
            // Empty fields are kept, so an empty Name or port name keeps every field in its place.
            var tokens = serialized.Split(_ConnDataSeparatorArr, StringSplitOptions.None);

            // tokens[1] must be an integer, or int.Parse throws FormatException. A string with no
            // separator at all gives a single token and throws IndexOutOfRangeException here.
            ConnectionData ret = new ConnectionData
            {
                Name = tokens[0],
                ControllerType = int.Parse(tokens[1])
            };

            // The channel type is chosen only by how many tokens the split produced; the DUMMY and
            // Simulator fields are never read.
            switch (tokens.Length)
            {
                // Serial settings other than port, baud and parity are reset to 8 data bits and
                // one stop bit, whatever was saved.
                case 5: // RS_232
                    ret.CommChannelType = ChannelType.RS_232;
                    ret.Rs232_PortName = tokens[2];
                    ret.Rs232_BaudRate = int.Parse(tokens[3]);
                    // Enum.Parse takes the enum name that Serialize wrote, such as "None" or
                    // "Even"; a numeric string would also parse.
                    ret.Rs232_Parity = (Parity)Enum.Parse(typeof(Parity), tokens[4]);
                    ret.Rs232_DataBits = 8;
                    ret.Rs232_StopBit = StopBits.One;
                    break;
                
                case 3:
                    ret.CommChannelType = ChannelType.Simulator;
                    break;
                
                case 6: // User1UDP
                    ret.CommChannelType = ChannelType.User1UDP;
                    ret.ET_Port = int.Parse(tokens[2]);
                    // An address without four dot-separated parts throws on the missing index;
                    // parts above 255 are accepted as they are.
                    var ipSpl0 = tokens[3].Split('.');
                    ret.ET_IP_1 = int.Parse(ipSpl0[0]);
                    ret.ET_IP_2 = int.Parse(ipSpl0[1]);
                    ret.ET_IP_3 = int.Parse(ipSpl0[2]);
                    ret.ET_IP_4 = int.Parse(ipSpl0[3]);
                    break;
                
                case 8: // User1RS232
                    ret.CommChannelType = ChannelType.User1RS232;
                    ret.Rs232_PortName = tokens[2];
                    ret.Rs232_BaudRate = int.Parse(tokens[3]);
                    ret.Rs232_Parity = (Parity)Enum.Parse(typeof(Parity), tokens[4]);
                    ret.Rs232_DataBits = 8;
                    ret.Rs232_StopBit = StopBits.One;
                    break;
                
                case 7: // CAN
                    ret.CommChannelType = ChannelType.CAN;
                    ret.CAN_BaudRate = int.Parse(tokens[2]);
                    ret.CAN_Channel = int.Parse(tokens[3]);
                    ret.CAN_SendAddress = int.Parse(tokens[4]);
                    ret.CAN_ReceiveAddress = int.Parse(tokens[5]);
                    ret.CAN_Delay = int.Parse(tokens[6]);
                    break;
                
                case 4: // Ethernet
                    ret.CommChannelType = ChannelType.Ethernet;
                    ret.ET_Port = int.Parse(tokens[2]);
                    var ipSpl = tokens[3].Split('.');
                    ret.ET_IP_1 = int.Parse(ipSpl[0]);
                    ret.ET_IP_2 = int.Parse(ipSpl[1]);
                    ret.ET_IP_3 = int.Parse(ipSpl[2]);
                    ret.ET_IP_4 = int.Parse(ipSpl[3]);
                    break;
                
                default:
                    // Counts above 8 end here, and so does a count of 2, after Name and
                    // ControllerType have already been parsed.
                    throw new FormatException($"Failed parsing SocketMessageData: {serialized}");
            }

            return ret;
        }

        /// <summary>
        /// Gives a display label that adds the port, IP address or CAN send address identifying the
        /// channel.
        /// </summary>
        public string GetChannelTypeStr()
        {
            switch (CommChannelType)
            {
                case ChannelType.RS_232:
                    return $"{CommChannelType} ({Rs232_PortName})";
                case ChannelType.Simulator:
                    return "Simulator";
                case ChannelType.User1UDP:
                    return $"{CommChannelType} (UDP: {ET_IP_Str})";
                case ChannelType.User1RS232:
                    return $"{CommChannelType} (User1: {Rs232_PortName})";
                case ChannelType.CAN:
                    return $"{CommChannelType} ({CAN_SendAddress})";
                case ChannelType.Ethernet:
                    return $"{CommChannelType} ({ET_IP_Str})";
                default:
                    throw new ArgumentException($"invalid type! {CommChannelType}");
            }
        }

        /// <summary>
        /// Key for the physical channel rather than the connection, so two connections with
        /// different names but the same port or IP give the same key. RS_232 and Ethernet return
        /// the bare port name or IP, while the User1 types add a prefix; a User1 channel on COM4
        /// gives "User1_RS232_COM4" and does not collide with a plain "COM4".
        /// </summary>
        public string GetChannelKeyStr()
        {
            switch (this.CommChannelType)
            {
                case ChannelType.RS_232:
                    return this.Rs232_PortName;
                case ChannelType.Simulator:
                    return "Simulator";
                case ChannelType.User1UDP:
                    return $"User1_UDP_{ET_IP_Str}";
                case ChannelType.User1RS232:
                    return $"User1_RS232_{Rs232_PortName}";
                case ChannelType.CAN:
                    return $"CAN_{this.CAN_SendAddress}";
                case ChannelType.Ethernet:
                    return $"{ET_IP_Str}";
                default:
                    throw new ArgumentException($"invalid type! {CommChannelType}");
            }
        }

			/// <summary>
			/// Every setting is copied, Rs232_CableType included.
			/// </summary>
			public ConnectionData Clone()
			{
                return new ConnectionData()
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
                    Rs232_DataBits = this.Rs232_DataBits,
                    Rs232_PortName = this.Rs232_PortName,
                    Rs232_Parity = this.Rs232_Parity,
                    Rs232_StopBit = this.Rs232_StopBit,
                    Rs232_CableType = this.Rs232_CableType
                };
			}

        /// <summary>
        /// Split needs a string array to split on a multi-character separator, so it is built once
        /// from ConnDataSeparator.
        /// </summary>
        private static readonly string[] _ConnDataSeparatorArr = new[] { ConnDataSeparator };
    }
}
