extern alias SyvaZoLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Extensions;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;

namespace Robotics.Tests
{
    /// <summary>
    /// The user program download from both entry points, through the server to a
    /// controller on RS-232.
    /// </summary>
    public class UserProgramTests : IDisposable
    {
        private readonly List<string> _Files = new List<string>();
        private const string Start = "@#IA:StartExclusiveComms", Stop = "@#IA:StopExclusiveComms";
        private const string Refused = "Download is already in process!";

        /// <summary>
        /// A second start while the first runs is refused, and the first goes on to its end.
        /// </summary>
        [Fact]
        public void ATextProgramGoesLineByLineAndItsNamesAreReadBack()
        {
            using (var controller = new UserProgramController(false, Table(Start, "ADownloadUProg", "Main:", "XSP=1", "#123", Stop)))
            {
                controller.Table["AProgStat[1]"] = "1";
                controller.Table["AProgInfo"] = "% 1234\r% 2024-01-01\r% prog.txt\r% 0\r% 56\r% 101\r% 149\r% 0\rT001@000100N:Main$$\r" +
                                                "F002@000200E#003N:OnEvt$\rVSpeed$$@UserVar[1]$\rVArr[2][3]$$@UserVar[10]$\r";
                var download = new AACommDownloadUP();
                Assert.Equal(new[] { Refused, "" }, StartTwice(controller, e => download.OnProcessEnded = e, download.DownloadUserProgram, "Main:\nXSP=1\n"));
                Assert.Equal(new[] { Start, "ADownloadUProg", "Main:", "XSP=1", "#123", "AProgStat[1]", "AProgInfo", Stop }, controller.Received);
                Assert.Equal(1, controller.Api.UserProgAdapter.TaskNames["Main"]);
            }
        }

        /// <summary>
        /// 13 bytes after the header are padded to two chunks of 8, and 8 CRs end the program. A
        /// second start is refused here too.
        /// </summary>
        [Fact]
        public void ABinaryProgramGoesInChunksOfEight()
        {
            string[] chunks = { "ABCDEFGH", "IJKLM\0\0\0", new string('\r', 8) };
            using (var controller = new UserProgramController(true, Table(new[] { Start, "ADownloadUPBin", Stop }.Concat(chunks).ToArray())))
            {
                var download = new SyvaZoDownloadUP();
                Assert.Equal(new[] { Refused, "" }, StartTwice(controller, e => download.OnProcessEnded = e, download.DownloadUserProgram,
                                                               "File:1.0.0\nFW:2.702\nABCDEFGHIJKLM"));
                Assert.Equal(new[] { Start, "ADownloadUPBin" }.Concat(chunks).Append("AProgStat[1]").Append(Stop), controller.Received);
            }
        }

        /// <summary>
        /// On Ethernet each line goes as its text. It used to be dropped by the server, whose
        /// timeout closed the channel.
        /// </summary>
        [Fact]
        public void ATextProgramGoesLineByLineOverEthernet()
        {
            var messages = new[] { Catalogue.Message(6, "DownloadUProg", "<IsCommand>1</IsCommand>") };
            var table = Catalogue.Write(SimController.Type, 1234, messages);
            foreach (var accepted in new[] { "StartExclusiveComms", "Main:", "XSP=1", "#123", "StopExclusiveComms" })
                table[accepted] = "OK";
            GC.KeepAlive(Server.Model);
            using (var controller = new CanCodedController(messages, table, new Dictionary<int, int[]>()))
            {
                var api = new CommAPI();
                Assert.Equal(ConnectResult.Success, api.Connect(controller.Data(SimController.Type)));
                var download = new AACommDownloadUP();
                var ended = Ends(e => download.OnProcessEnded = e);
                download.DownloadUserProgram(api, ProgramFile("Main:\nXSP=1\n"));
                Assert.True(ended.TryTake(out var status, 10000));
                Assert.Equal("", status);
                Assert.True(SpinWait.SpinUntil(() => api.IsQueueEmpty, 5000));
                Assert.Equal(new[] { "StartExclusiveComms", "ADownloadUProg", "Main:", "XSP=1", "#123", "StopExclusiveComms" },
                             controller.Log.SkipWhile(l => l != "StartExclusiveComms"));
                SimController.AwaitChannelClosed(api.Disconnect);
            }
        }

        [Fact]
        public void ABinaryProgramForAnotherFirmwareIsRefused()
        {
            using (var controller = new UserProgramController(true, Table(Start, Stop)))
            {
                var download = new AACommDownloadUP();
                var ended = Ends(e => download.OnProcessEnded = e);
                download.DownloadUserProgram(controller.Api, ProgramFile("File:1.0.0\nFW:2.703\nABCDEFGH"));

                Assert.StartsWith("Incompatible target firmware version:\nUser Program was compiled for FW v.2.703\n" +
                                  "Connected controller is running FW v.2.702", controller.Ended(ended, 1).Single());
                Assert.Equal(new[] { Start, Stop }, controller.Received);
            }
        }

        /// <summary>
        /// The controller accepts each of these requests with "OK".
        /// </summary>
        private static Dictionary<string, string> Table(params string[] accepted) => accepted.ToDictionary(r => r, _ => "OK");

        /// <summary>
        /// Starts a download of a file with text and, while it runs, a second one; returns how
        /// both ended.
        /// </summary>
        private string[] StartTwice(UserProgramController controller, Action<Action<string>> subscribe, Action<CommAPI, string> start, string text)
        {
            var ended = Ends(subscribe);
            var file = ProgramFile(text);
            start(controller.Api, file);
            start(controller.Api, file);
            return controller.Ended(ended, 2);
        }

        private static BlockingCollection<string> Ends(Action<Action<string>> subscribe)
        {
            var ended = new BlockingCollection<string>();
            subscribe(ended.Add);
            return ended;
        }

        private string ProgramFile(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            _Files.Add(path);
            return path;
        }

        public void Dispose() => _Files.ForEach(File.Delete);
    }

    /// <summary>
    /// STAND-IN for a controller on RS-232 that takes user programs: type 10 with legacy firmware
    /// 2.702 (identity item 4), user program names supported (item 25), its catalogue in the About
    /// cache, where DownloadUPBin, if binary, selects binary downloads. It answers each
    /// request (its text without the final CR) from the test's table, the identity items and
    /// AProgStat[1] "-1" (no program runs), and "ERR 13" to anything else. The CommAPI is connected
    /// over it from the start.
    /// </summary>
    internal sealed class UserProgramController : IDisposable
    {
        private const int IdentityItems = 25, Firmware = 2702;
        private readonly SerialController _Serial;
        private readonly int _Connected;
        public readonly ConcurrentDictionary<string, string> Table;
        public readonly CommAPI Api = new CommAPI();

        public UserProgramController(bool binary, Dictionary<string, string> table)
        {
            var catalogue = new List<string> { $"<Message><CANCode>1</CANCode><Mnemonic>Identity</Mnemonic><ReadOnly>1</ReadOnly><IsArray>1</IsArray><MaxArrayIndex>{IdentityItems}</MaxArrayIndex><MinValue>-2147483648</MinValue><MaxValue>2147483647</MaxValue></Message>" };
            if (binary)
                catalogue.Add("<Message><CANCode>7</CANCode><Mnemonic>DownloadUPBin</Mnemonic><IsCommand>1</IsCommand></Message>");
            SimController.WriteAboutCache(SimController.Type, $"{Firmware / 1000.0:F3}", catalogue);

            Table = new ConcurrentDictionary<string, string>(table);
            Table["AProgStat[1]"] = "-1";
            for (int i = 1; i <= IdentityItems; i++)
                Table[$"AIdentity[{i}]"] = (i switch { 1 => SimController.Type, 4 => Firmware, 21 => catalogue.Count, 25 => 0x1000, _ => 0 }).ToString();

            _Serial = new SerialController(request =>
                Encoding.Latin1.GetBytes((Table.TryGetValue(Text(request), out var reply) ? reply : "ERR 13") + ">"));
            GC.KeepAlive(Server.Model);
            var data = new ConnectionData { CommChannelType = ChannelType.RS_232, Rs232_PortName = _Serial.PortName };
            // Connect gives its first identity reads 100 ms, which a busy machine may miss; a failed
            // Connect disconnects, and the stand-in tries again.
            var connected = Api.Connect(data);
            for (int i = 0; i < 2 && connected != ConnectResult.Success; i++)
                connected = Api.Connect(data);
            if (connected != ConnectResult.Success)
                _Serial.Dispose();
            Assert.Equal(ConnectResult.Success, connected);
            _Connected = _Serial.Requests.Count;
        }

        /// <summary>
        /// The requests since the CommAPI connected.
        /// </summary>
        public IEnumerable<string> Received => _Serial.Requests.Skip(_Connected).Select(Text);

        /// <summary>
        /// Waits for count ends of downloads, then until the last request (ending exclusive use)
        /// is answered.
        /// </summary>
        public string[] Ended(BlockingCollection<string> ended, int count)
        {
            var results = Enumerable.Range(0, count).Select(_ => ended.TryTake(out var e, 10000) ? e : "no end").ToArray();
            Assert.True(SpinWait.SpinUntil(() => Api.IsQueueEmpty, 5000));
            return results;
        }

        private static string Text(byte[] request) => Encoding.Latin1.GetString(request, 0, request.Length - 1);

        public void Dispose()
        {
            try
            {
                if (Api.IsConnected)
                    SimController.AwaitChannelClosed(Api.Disconnect);
            }
            finally
            {
                _Serial.Dispose();
            }
        }
    }
}
