/*
 * Holds the settings for one controller connection, serial or Ethernet, and turns them into a
 * single-line string and back. Serialize writes the name, controller type and channel fields
 * joined by the "!@!" separator. Deserialize tells the channel apart only by how many fields it
 * finds. Display and key strings come from the same channel switch, and Clone gives an independent
 * copy for editing.
 */
using System;
using System.IO.Ports;
using SyvaZo.Shared;

namespace SyvaZo.Services {
    public class ConnectionData
    {
        //Connection info
        public string Name { get; set; } = "New Connection";
        public int ControllerType { get; set; } = -1;
        public ChannelType CommChannelType { get; set; } = ChannelType.Ethernet;

        //Serial channel info
        public string Rs232_PortName { get; set; } = "COM4";
        public int Rs232_BaudRate { get; set; } = 115200;
        public StopBits Rs232_StopBit { get; set; } = StopBits.One;
        public int Rs232_DataBits { get; set; } = 8;
        public Parity Rs232_Parity { get; set; } = Parity.None;
        public int Rs232_CableType { get; set; }

        //CAN channel info
        public int CAN_BaudRate { get; set; } = 1000000;
        public int CAN_SendAddress { get; set; } = 64;
        public int CAN_ReceiveAddress { get; set; } = 65;
        public int CAN_Delay { get; set; } = 6;
        public int CAN_Channel { get; set; } = 0;

        //Ethernet channel info
        public int ET_Port { get; set; } = 50000;
        public int ET_IP_1 { get; set; } = 172;
        public int ET_IP_2 { get; set; } = 1;
        public int ET_IP_3 { get; set; } = 1;
        public int ET_IP_4 { get; set; } = 101;
        public string ET_IP_Str => $"{ET_IP_1}.{ET_IP_2}.{ET_IP_3}.{ET_IP_4}";
        /// <summary>
        /// This is the same address as the instance defaults above, and the subnet form below drops
        /// the last octet.
        /// </summary>
        public static string ET_IP_Default => $"{172}.{1}.{1}.{101}";
        public static string ET_IP_DefaultSubnet => $"{172}.{1}.{1}";

        public bool IsAGM800 => SyvaZo.Shared.ProductTypes.IsAGM800(ControllerType);
        public bool IsEC => SyvaZo.Shared.ProductTypes.IsEtherCAT(ControllerType);

        /// <summary>
        /// The output has 5 fields for RS_232 (name, type, port, baud, parity) and 4 for Ethernet
        /// (name, type, port, IP). CAN settings, data bits and stop bits are not written, and any
        /// other channel type throws.
        /// </summary>
        public string Serialize() {
            string ret = $"{Name}{ConnDataSeparator}{ControllerType}{ConnDataSeparator}";
            switch (CommChannelType) {
                case ChannelType.RS_232:
                    return $"{ret}{Rs232_PortName}{ConnDataSeparator}{Rs232_BaudRate}{ConnDataSeparator}{Rs232_Parity}";
                case ChannelType.Ethernet:
                    return $"{ret}{ET_Port}{ConnDataSeparator}{ET_IP_Str}";
                default:
                    throw new Exception($"Invalid CommChannelType: {CommChannelType}");
            }
        }

        public static ConnectionData Deserialize(string serialized) {
            // Empty entries are dropped, so Name must be non-empty and free of the separator.
            // Otherwise the field count, and so the branch chosen below, changes.
            string[] sarray = serialized.Split(_ConnDataSeparatorArr, StringSplitOptions.None);

            ConnectionData cd = new ConnectionData() { Name = sarray[0], ControllerType = int.Parse(sarray[1]) };

            // Four fields come from the Ethernet branch of Serialize and five from the RS_232
            // branch. The IP must hold four dot-separated numbers, or int.Parse or the indexer
            // throws.
            if (sarray.Length == 4) {//ET
                cd.CommChannelType = ChannelType.Ethernet;
                cd.ET_Port = int.Parse(sarray[2]);
                string[] pieces = sarray[3].Split('.');
                cd.ET_IP_1 = int.Parse(pieces[0]);
                cd.ET_IP_2 = int.Parse(pieces[1]);
                cd.ET_IP_3 = int.Parse(pieces[2]);
                cd.ET_IP_4 = int.Parse(pieces[3]);
            } else if (sarray.Length == 5) {//232
                cd.CommChannelType = ChannelType.RS_232;
                cd.Rs232_PortName = sarray[2];
                cd.Rs232_BaudRate = int.Parse(sarray[3]);
                // Data bits and stop bits are set to fixed values.
                cd.Rs232_Parity = (Parity)Enum.Parse(typeof(Parity), sarray[4]);
                cd.Rs232_DataBits = 8;
                cd.Rs232_StopBit = StopBits.One;
            } else {
                throw new FormatException("Failed parsing SocketMessageData: " + serialized);
            }

            return cd;
        }

        public string GetChannelTypeStr() {
            switch (CommChannelType) {
                case ChannelType.RS_232:
                    return $"{CommChannelType} ({Rs232_PortName})";
                case ChannelType.Ethernet:
                    return $"{CommChannelType} ({ET_IP_Str})";
            }

            throw new ArgumentException($"invalid type! {CommChannelType}");
        }

        /// <summary>
        /// Returns the port name or IP text, which names the physical endpoint rather than the
        /// connection.
        /// </summary>
        public string GetChannelKeyStr() {
            switch (CommChannelType) {
                case ChannelType.RS_232:
                    return Rs232_PortName;
                case ChannelType.Ethernet:
                    return ET_IP_Str;
            }

            throw new ArgumentException($"invalid type! {CommChannelType}");
        }

        /// <summary>
        /// Each copied value is a string, int or enum, so the copy shares no mutable state with
        /// this instance.
        /// </summary>
        public ConnectionData Clone() {
            return new ConnectionData {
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
                Rs232_CableType = Rs232_CableType
            };
        }

        /// <summary>
        /// Deserialize splits on this multi-character separator through the array below.
        /// </summary>
        private const string ConnDataSeparator = "!@!";
        static readonly string[] _ConnDataSeparatorArr = new string[] { ConnDataSeparator };
    }
}
