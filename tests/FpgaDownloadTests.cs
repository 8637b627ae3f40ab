extern alias SyvaZoLib;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Extensions;
using SyvaZoLib::SyvaZo.InternalServices.RemoteDownloadFPGA;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;

namespace Robotics.Tests
{
    /// <summary>
    /// The FPGA downloads from their entry points, through the server to a controller stand-in:
    /// over RS-232 the controller's own, over Ethernet a remote unit's behind an AGM800 and an
    /// EtherCAT product's.
    /// </summary>
    public class FpgaDownloadTests
    {
        private const int Rs232Type = ProductTypes.AGD200_AGC300_ID;
        private const string SingleUserRefused = "Other AAComm user(s) are connected to the Controller.\nOperation is not possible.\nPlease disconnect/close other AAComm users and retry.";
        private const string ArrayOf = "<IsArray>1</IsArray><MaxArrayIndex>{0}</MaxArrayIndex>";
        private const string Command = "<IsCommand>1</IsCommand>";
        private static readonly string DownloadFpga = Catalogue.Message(20, "DownloadFPGA", Command + "<Implemented>1</Implemented>");

        /// <summary>
        /// The offline register access that the remote and the EtherCAT downloads share.
        /// </summary>
        private static readonly string[] OfflineMessages =
        {
            Catalogue.Message(105, "CIOfflineData", string.Format(ArrayOf, 4)), Catalogue.Message(106, "CIOfflineSend", Command),
        };

        private static readonly string[] RemoteMessages = OfflineMessages.Concat(new[]
        {
            Catalogue.Message(100, "CiDeviceType"), Catalogue.Message(101, "CiIdentity", string.Format(ArrayOf, 23)),
            Catalogue.Message(102, "CIStatus", string.Format(ArrayOf, 1)), Catalogue.Message(103, "CIConnect", Command),
            Catalogue.Message(104, "CIDisconnect", Command),
        }).ToArray();

        /// <summary>
        /// Five bytes: one word and a tail of one byte, which used to be dropped.
        /// </summary>
        private static readonly byte[] Image = { 1, 2, 3, 4, 5 };

        private readonly BlockingCollection<string> _Ended = new BlockingCollection<string>();

        public FpgaDownloadTests()
        {
            GC.KeepAlive(Server.Model);
        }

        [Fact]
        public void Rs232FpgaDownloadSendsSizesAndChecksummedPackets()
        {
            var files = FpgaFiles("");
            using (var controller = Rs232Controller())
            {
                var job = new AACommDownloadFPGA { OnProcessEnded = _Ended.Add };
                Assert.Equal("", RunToClose(() => job.StartDownloading(new CommAPI(), Rs232Data(controller), files.Data, files.Ver, "pwd")));
                Assert.Equal(new[] { "@#IA:IsSingleChannelUser", "ADownloadFPGA", "pwd", "00000002", "00000004", "0010203040406", "1" },
                             controller.Requests.Select(r => Encoding.Latin1.GetString(r).TrimEnd('\r')).SkipWhile(r => !r.StartsWith("@#IA")));
            }
        }

        /// <summary>
        /// On Ethernet the download goes on at the default address, set here to this machine, at
        /// port 50000, where the controller listens too.
        /// </summary>
        [Fact]
        public void EthernetFpgaDownloadReconnectsAtTheDefaultAddress()
        {
            var files = FpgaFiles("");
            var table = FpgaReplies();
            table["IsSingleChannelUser"] = "True";
            var defaultIp = ConnectionData.ET_IP_Default;
            ConnectionData.ET_IP_Default = "127.0.0.1";
            try
            {
                using (var controller = new CanCodedController(new[] { DownloadFpga }, table, new Dictionary<int, int[]>()))
                using (var boot = new CanCodedController(new[] { DownloadFpga }, table, new Dictionary<int, int[]>(), 50000))
                {
                    var job = new AACommDownloadFPGA { OnProcessEnded = _Ended.Add };
                    Assert.Equal("", RunToClose(() => job.StartDownloading(new CommAPI(), controller.Data(Rs232Type), files.Data, files.Ver, "pwd"), 2));
                    Assert.Equal(new[] { "IsSingleChannelUser", "ADownloadFPGA", "pwd" }, controller.Log.SkipWhile(c => c != "IsSingleChannelUser"));
                    Assert.Equal(new[] { "00000002", "00000004", "0010203040406", "1" }, boot.Log);
                }
            }
            finally
            {
                ConnectionData.ET_IP_Default = defaultIp;
            }
        }

        /// <summary>
        /// A start that failed after connecting used to leave the link connected, so the next one
        /// was refused as connected.
        /// </summary>
        [Fact]
        public void Rs232FpgaDownloadRefusesAnAgm800AndAFileForAnotherProduct()
        {
            var api = new CommAPI();
            var job = new AACommDownloadFPGA { OnProcessEnded = _Ended.Add };
            job.StartDownloading(api, new ConnectionData { ControllerType = ProductTypes.AGM800_ID, CommChannelType = ChannelType.RS_232 }, "", "", "pwd");
            Assert.Equal("FPGA download not supported for AGM800", AwaitEnd());

            var files = FpgaFiles("ProductType: 9");
            using (var controller = Rs232Controller())
            {
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal("Selected FPGA file is intended for 'AGD155' but attempted to flash 'AGD200orAGC300'",
                                 RunToClose(() => job.StartDownloading(api, Rs232Data(controller), files.Data, files.Ver, "pwd")));
                    Assert.False(api.IsConnected);
                }
            }
        }

        /// <summary>
        /// A start refused while the download ran used to end that download.
        /// </summary>
        [Fact]
        public void RemoteFpgaDownloadWritesTheImageWordsThroughTheUnitsPort()
        {
            using (var controller = RemoteController("True"))
            {
                var api = new CommAPI();
                var job = new AACommDownloadFPGARemote { OnProcessEnded = _Ended.Add };
                Assert.Equal("", RunToClose(() =>
                {
                    job.StartDownloading(api, controller.Data(ProductTypes.AGM800_ID), RemoteInfo(1));
                    job.StartDownloading(api, controller.Data(ProductTypes.AGM800_ID), RemoteInfo(1));
                    Assert.Equal("Remote FPGA Download is already in progress!", AwaitEnd());
                }));
                Assert.Equal(Words("B", 776), controller.Log.Where(c => c.Contains(';')));
            }
        }

        /// <summary>
        /// A start that failed after connecting used to leave the link connected.
        /// </summary>
        [Fact]
        public void RemoteFpgaDownloadRefusesAnotherProductABadPortAndASharedLink()
        {
            var api = new CommAPI();
            var job = new AACommDownloadFPGARemote { OnProcessEnded = _Ended.Add };
            using (var controller = RemoteController("False"))
            {
                job.StartDownloading(api, controller.Data(ProductTypes.AGD155_EC_ID), RemoteInfo(1));
                Assert.Equal("Remote FPGA download is only supported for AGM800", AwaitEnd());
                job.StartDownloading(api, controller.Data(ProductTypes.AGM800_ID), RemoteInfo(13));
                Assert.Equal("Invalid input argument: Axis must be between '0' and '12'", AwaitEnd());
                Assert.Equal(SingleUserRefused, RunToClose(() => job.StartDownloading(api, controller.Data(ProductTypes.AGM800_ID), RemoteInfo(1))));
                Assert.False(api.IsConnected);
            }
        }

        [Fact]
        public void EtherCatFpgaDownloadWritesTheImageWordsOnAxisAAndResets()
        {
            using (var controller = EtherCatController("True"))
            {
                var job = new AACommDownloadFPGAEtherCat { OnProcessEnded = _Ended.Add };
                Assert.Equal("", RunToClose(() => job.StartDownloading(new CommAPI(), controller.Data(ProductTypes.AGD155_EC_ID), "pwd", Image)));
                Assert.Equal(Words("A", 376), controller.Log.Where(c => c.Contains(';')));
                Assert.Equal("AReset", controller.Log.Last());
            }
        }

        /// <summary>
        /// A start that failed after connecting used to leave the link connected.
        /// </summary>
        [Fact]
        public void EtherCatFpgaDownloadRefusesAnotherProductAndASharedLink()
        {
            var api = new CommAPI();
            var job = new AACommDownloadFPGAEtherCat { OnProcessEnded = _Ended.Add };
            // Refused before connecting, so the default address is never reached.
            job.StartDownloading(api, new ConnectionData { ControllerType = Rs232Type }, "pwd", Image);
            Assert.Equal("EC FPGA download is only supported for EtherCAT products", AwaitEnd());
            using (var controller = EtherCatController("False"))
            {
                Assert.Equal(SingleUserRefused, RunToClose(() => job.StartDownloading(api, controller.Data(ProductTypes.AGD155_EC_ID), "pwd", Image)));
                Assert.False(api.IsConnected);
            }
        }

        /// <summary>
        /// Starts a job that connects and returns how it ended, once the server has also closed
        /// its channels (a start may disconnect before it returns).
        /// </summary>
        private string RunToClose(Action start, int channels = 1)
        {
            string status = null;
            SimController.AwaitChannelClosed(() =>
            {
                start();
                status = AwaitEnd();
            }, channels);
            return status;
        }

        private string AwaitEnd()
        {
            Assert.True(_Ended.TryTake(out var status, 30000));
            return status;
        }

        /// <summary>
        /// The image's words as the download writes them, each in one bulk: the first byte most
        /// significant, the tail padded with zeros.
        /// </summary>
        private static string[] Words(string axis, int dataRegister) =>
            new[] { 0x01020304, 0x05000000 }.Select(w => $"{axis}CIOfflineData[3]={w};{axis}CIOfflineData[2]={dataRegister};{axis}CIOfflineSend").ToArray();

        private static AACommRemoteFpgaInfo RemoteInfo(int port) => new AACommRemoteFpgaInfo
        {
            Port = port, UnitType = 0x12, UnitSubType = 3, CommVersion = 0x11, AmpVersion = 0x22, Variant = 7,
            FlashSize = FlashSizes.Model8K, BinaryData = Image
        };

        /// <summary>
        /// STAND-IN for an AGM800 whose port 1 holds the unit of RemoteInfo, connected; its MSM_CS
        /// register (788) reads image 1 loaded, then image 0 after the download.
        /// </summary>
        private static CanCodedController RemoteController(string singleUser)
        {
            var table = Catalogue.Write(ProductTypes.AGM800_ID, 2345, RemoteMessages);
            table["BCiDeviceType"] = $"{(3 << 16) + 0x12}";
            table["BCiIdentity[20]"] = $"{0x11}";
            table["BCiIdentity[21]"] = $"{0x22}";
            table["BCiIdentity[22]"] = $"{(int)FlashSizes.Model8K}";
            table["BCiIdentity[23]"] = "7";
            table["BCIStatus[1]"] = "3";
            table["IsSingleChannelUser"] = singleUser;
            return new CanCodedController(RemoteMessages, table, new Dictionary<int, int[]> { [788] = new[] { 32768, 16384 }, [770] = new[] { 0 } });
        }

        /// <summary>
        /// STAND-IN for an EtherCAT product, with the local registers: MSM_CS 388, flash status
        /// 370.
        /// </summary>
        private static CanCodedController EtherCatController(string singleUser)
        {
            var messages = OfflineMessages.Append(Catalogue.Message(107, "Reset", Command)).ToArray();
            var table = Catalogue.Write(ProductTypes.AGD155_EC_ID, 2345, messages);
            table["IsSingleChannelUser"] = singleUser;
            return new CanCodedController(messages, table, new Dictionary<int, int[]> { [388] = new[] { 32768, 16384 }, [370] = new[] { 0 } });
        }

        /// <summary>
        /// The files of NOTES §6: two algo bytes and two data bytes, summing to 10.
        /// </summary>
        private static (string Data, string Ver) FpgaFiles(string extraVerLine)
        {
            var folder = Directory.CreateTempSubdirectory("robotics-fpga").FullName;
            var files = (Path.Combine(folder, "fpga.dat"), Path.Combine(folder, "fpga.ver"));
            File.WriteAllText(files.Item1, "0x01, 0x02, 0x03, 0x04");
            File.WriteAllLines(files.Item2, new[] { "// FPGA", "Version: 1.0.0", "Algo size: 2", "Data size: 4", "CRC: 10", extraVerLine });
            return files;
        }

        private static ConnectionData Rs232Data(SerialController controller) =>
            new ConnectionData { ControllerType = Rs232Type, CommChannelType = ChannelType.RS_232, Rs232_PortName = controller.PortName };

        /// <summary>
        /// The replies of a controller with boot firmware 1.013 whose catalogue has DownloadFPGA:
        /// the download's password, sizes, the packet of the four data bytes and the end command
        /// are accepted.
        /// </summary>
        private static Dictionary<string, string> FpgaReplies()
        {
            var table = Catalogue.Write(Rs232Type, 1234, DownloadFpga);
            table["AIdentity[17]"] = "1013";
            foreach (var ok in new[] { "", "pwd", "00000002", "00000004", "0010203040406", "1" })
                table[ok] = "OK";
            table["ADownloadFPGA"] = "PASSWORD:";
            table["AFwInfo"] = "ERR 13";
            return table;
        }

        /// <summary>
        /// STAND-IN for that controller on RS-232; it answers each text from its table (ERR 99 for
        /// any other).
        /// </summary>
        private static SerialController Rs232Controller()
        {
            var table = FpgaReplies();
            table["@#IA:IsSingleChannelUser"] = "True";
            return new SerialController(request =>
                Encoding.Latin1.GetBytes((table.TryGetValue(Encoding.Latin1.GetString(request).TrimEnd('\r'), out var reply) ? reply : "ERR 99") + ">"));
        }
    }

    /// <summary>
    /// The About cache that Connect loads a controller's catalogue from, and the identity items
    /// that lead to it.
    /// </summary>
    internal static class Catalogue
    {
        public const string Identity = "<Message><CANCode>1</CANCode><Mnemonic>Identity</Mnemonic><ReadOnly>1</ReadOnly><IsArray>1</IsArray><MaxArrayIndex>22</MaxArrayIndex></Message>";

        /// <summary>
        /// Writes Identity (22 items) and messages as the catalogue of the given type and legacy
        /// version; returns the identity items as Connect reads them: the type, the version, two
        /// axes, the count of messages, 0 for the others.
        /// </summary>
        public static Dictionary<string, string> Write(int type, int version, params string[] messages)
        {
            messages = messages.Prepend(Identity).ToArray();
            SimController.WriteAboutCache(type, $"{version / 1000.0:F3}", messages);
            return Enumerable.Range(1, 22).ToDictionary(i => $"AIdentity[{i}]", i => $"{i switch { 1 => type, 4 => version, 16 => 2, 21 => messages.Length, _ => 0 }}");
        }

        /// <summary>
        /// A message that takes any 32-bit value.
        /// </summary>
        public static string Message(int code, string mnemonic, string more = "") =>
            $"<Message><CANCode>{code}</CANCode><Mnemonic>{mnemonic}</Mnemonic><MinValue>-2147483648</MinValue><MaxValue>2147483647</MaxValue>{more}</Message>";
    }

    /// <summary>
    /// STAND-IN for a controller on Ethernet that reads the server's binary encoding (NOTES §2): a
    /// command is 00 and its CAN bytes, a bulk 02 and per command its length and CAN bytes, an
    /// internal query its text and a NUL. Each command is decoded with the catalogue's codes back
    /// to its text, e.g. "BCIOfflineData[2]=776", and kept in Log (a bulk as one entry, its
    /// commands joined by ';'). A read answers its value (or text) from the table, a read of
    /// CIOfflineData[4] the next value of the register last addressed by CIOfflineData[2] (the
    /// last value repeats), a query its text from the table; anything else is answered OK.
    /// </summary>
    internal sealed class CanCodedController : IDisposable
    {
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        private readonly Dictionary<int, (string Mnemonic, bool IsArray)> _Codes;
        private readonly Dictionary<string, string> _Table;
        private readonly Dictionary<int, Queue<int>> _Registers;
        private readonly EthernetController _Controller;
        private int _Address;

        public CanCodedController(IEnumerable<string> messages, Dictionary<string, string> table, Dictionary<int, int[]> registers, int port = 0)
        {
            _Codes = messages.Append(Catalogue.Identity).Select(XElement.Parse)
                             .ToDictionary(m => (int)m.Element("CANCode"), m => ((string)m.Element("Mnemonic"), m.Element("IsArray") != null));
            _Table = table;
            _Registers = registers.ToDictionary(r => r.Key, r => new Queue<int>(r.Value));
            _Controller = new EthernetController(Answer, port);
        }

        public ConnectionData Data(int type)
        {
            var data = ConnectionData.Deserialize(_Controller.Conn);
            data.ControllerType = type;
            return data;
        }

        private byte[] Answer(byte[] request)
        {
            if (request[0] == 0)
                return Answer(Decode(request[1..]), true);
            if (request[0] != 2)
            {
                // Text replies of 8 bytes or more are read up to '>'.
                var query = Encoding.Latin1.GetString(request).TrimEnd('\0');
                Log.Enqueue(query);
                return Text(_Table[query]);
            }

            var commands = new List<string>();
            for (int i = 1; i < request.Length; i += request[i] + 1)
                commands.Add(Decode(request[(i + 1)..(i + 1 + request[i])]));
            Log.Enqueue(string.Join(";", commands));
            return commands.SelectMany(c => Answer(c, false).Skip(1)).Prepend((byte)2).ToArray();
        }

        /// <summary>
        /// A value goes as int32 big-endian and '&gt;', OK as '&gt;', behind the type byte; in a
        /// bulk as a record of 4 bytes or of none.
        /// </summary>
        private byte[] Answer(string command, bool single)
        {
            if (single)
                Log.Enqueue(command);
            var address = command.Split("CIOfflineData[2]=");
            if (address.Length == 2)
                _Address = int.Parse(address[1]);
            if (command.EndsWith("CIOfflineData[4]") && _Registers.TryGetValue(_Address, out var values))
                return Value(values.Count > 1 ? values.Dequeue() : values.Peek(), single);
            if (_Table.TryGetValue(command, out var value))
                return int.TryParse(value, out var number) ? Value(number, single) : Text(value);
            return single ? new byte[] { 0, (byte)'>' } : new byte[] { 2, 0 };
        }

        private static byte[] Text(string reply) => Encoding.Latin1.GetBytes((reply + ">").PadRight(8, '\0'));

        private static byte[] Value(int value, bool single)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            return single ? bytes.Prepend((byte)0).Append((byte)'>').ToArray() : bytes.Prepend((byte)4).Prepend((byte)2).ToArray();
        }

        private string Decode(byte[] can)
        {
            var (mnemonic, isArray) = _Codes[((can[0] << 8) | can[1]) & 0x3FF];
            var text = $"{(char)('A' + (can[0] >> 2))}{mnemonic}";
            var at = isArray ? 4 : 2;
            if (isArray)
                text += $"[{(can[2] << 8) | can[3]}]";
            return can.Length > at ? $"{text}={BinaryPrimitives.ReadInt32BigEndian(can.AsSpan(at))}" : text;
        }

        public void Dispose() => _Controller.Dispose();
    }
}
