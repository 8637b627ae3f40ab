extern alias SyvaZoLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Extensions.RecData;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;
using ZalmeVan;

namespace Robotics.Tests
{
    /// <summary>
    /// The recording managers and the logger and scope parsers, over RS-232
    /// through the server to RecController.
    /// </summary>
    public class RecordingTests : IDisposable
    {
        private const int BPos = 10 | 1 << 10; // CCC: code 10, axis B

        private readonly RecController _Controller = new RecController();
        private readonly CommAPI _Api = new CommAPI();

        public RecordingTests()
        {
            foreach (var command in new[] { "ARecStart", "ARecTrigForce", "ARecStop" })
                _Controller.Table[command] = "OK";
            _Controller.Table["ARecStat"] = "4";
            _Controller.Table["ARecUpload"] = Upload;
            Connect(_Api, _Controller);
        }

        /// <summary>
        /// Connect's first probes wait 100 ms (ConnectHelper), which a loaded machine can miss: then
        /// the failed try's channel is closed and Connect is tried again.
        /// </summary>
        private static void Connect(CommAPI api, RecController controller)
        {
            var conn = new ConnectionData { Name = "Rec", CommChannelType = ChannelType.RS_232, Rs232_PortName = controller.PortName };
            using var closed = new SemaphoreSlim(0);
            Action<SocketMessageData, int> onRemoved = (_, users) => { if (users == 0) closed.Release(); };
            Server.Model.OnClientRemoved += onRemoved;
            try
            {
                ConnectResult result;
                for (int i = 0; (result = api.Connect(conn)) != ConnectResult.Success && i < 2; i++)
                    Assert.True(closed.Wait(5000));
                Assert.Equal(ConnectResult.Success, result);
            }
            finally
            {
                Server.Model.OnClientRemoved -= onRemoved;
            }
        }

        public void Dispose()
        {
            SimController.AwaitChannelClosed(_Api.Disconnect);
            _Controller.Dispose();
        }

        /// <summary>
        /// A V1 upload: CCCs at 1-2, length 9, gap 10, trigger source, mask, type, value at 11-14,
        /// sample rate 15, first, trigger and last index 16-18, trigger position 25; the samples
        /// from 40 on alternate between the vectors.
        /// </summary>
        private static string Upload
        {
            get
            {
                var header = new long[40];
                (header[1], header[2], header[9], header[10], header[11], header[13], header[14]) = (10, BPos, 3, 8, 10, 1, 100);
                (header[15], header[17], header[18], header[25]) = (16000, 1, 2, 50);
                return string.Join(",", header.Concat(new long[] { 1, 2, 3, 4, 5, 6 }));
            }
        }

        private RecordingSetupContainer Setup()
        {
            var setup = new RecordingSetupContainer
            {
                TriggersContainer = new TriggersDataContainer(new TriggerContainer(_Api, 1, "APos", 100, 0), 50),
                DurationSec = 0.1,
                Gap = 0.5,
            };
            setup.ParamsToRecord.AddRange(new[] { "APos", "BPos" });
            return setup;
        }

        private static void AssertRecording(RecordingDataContainer rec)
        {
            Assert.Equal((3, 8, 50, 100.0), (rec.RecLength, rec.RecGap, rec.Triggers.TriggersPosition, rec.Triggers.Triggers.Single().Value));
            Assert.Equal(new[] { "APos", "BPos" }, rec.VectorsData.Select(v => v.Parameter));
            Assert.Equal(new double[] { 1, 3, 5 }, rec.VectorsData[0].Values);
            Assert.Equal(new double[] { 2, 4, 6 }, rec.VectorsData[1].Values);
            Assert.Equal(8 / 16000.0, rec.RecTimeSec[1]);
        }

        /// <summary>
        /// Gap 0.5 ms is 8 samples; 0.1 s at that gap is 200 points.
        /// </summary>
        private static readonly string[] SetupCommands =
        {
            "ARecParam[1]=10", $"ARecParam[2]={BPos}", "ARecLength=200", "ARecGap=8", "ARecTrigPos=50",
            "ARecTrigTyp=1", "ARecTrigSrc=10", "ARecTrigVal=100", "ARecTrigMask=0",
        };

        [Fact]
        public void ARecordingIsSetUpRunAndUploadedThroughTheSyncWrapper()
        {
            var manager = new AACommDataRecManagerSync();
            Assert.Equal("", manager.SendRecordingParams(Setup(), _Api));
            Assert.Equal("", manager.StartRecording(_Api));
            Assert.Equal("", manager.ForceTrigger(_Api));
            Assert.Equal("", manager.WaitForRecToEnd(1000, _Api));
            var rec = manager.UploadRecData(_Api, out var error);
            Assert.Equal("", error);
            AssertRecording(rec);
            Assert.Equal(SetupCommands.Concat(new[] { "ARecStart", "ARecTrigForce", "ARecStat", "ARecUpload" }), _Controller.Since("ARecParam[1]=10"));
        }

        /// <summary>
        /// Each callback starts the next step; the sequential upload then gives the same
        /// recording from its one packet (header: packet 0, state 1 = done).
        /// </summary>
        [Fact]
        public void ARecordingIsSetUpRunAndUploadedThroughTheManagersCallbacks()
        {
            var manager = new AACommDataRecManager();
            var uploaded = new TaskCompletionSource<RecordingDataContainer>();
            manager.OnError = e => uploaded.TrySetException(new Exception(e));
            manager.OnSendRecordingParams = () => manager.StartRecording(_Api);
            manager.OnStartRecording = () => manager.StopRecording(_Api);
            manager.OnStopRecording = () => manager.WaitForRecToEnd(1000, _Api);
            manager.OnWaitForRecToEnd = () => manager.UploadRecData(_Api);
            manager.OnUploadRecData = uploaded.SetResult;
            manager.SendRecordingParams(Setup(), _Api);
            Assert.True(uploaded.Task.Wait(5000));
            AssertRecording(uploaded.Task.Result);
            Assert.Equal(SetupCommands.Concat(new[] { "ARecStart", "ARecStop", "ARecStat", "ARecUpload" }), _Controller.Since("ARecParam[1]=10"));

            _Controller.Table["ARecUploadNext[1]"] = "0";
            _Controller.Table["ARecUploadNext[2]"] = $"{1 << 16}," + Upload;
            var next = new SyvaZoDataRecManager();
            var nextUploaded = new TaskCompletionSource<RecordingDataContainer>();
            next.OnError = e => nextUploaded.TrySetException(new Exception(e));
            next.OnUploadRecData = nextUploaded.SetResult;
            next.UploadRecDataNonblocking(_Api);
            Assert.True(nextUploaded.Task.Wait(5000));
            AssertRecording(nextUploaded.Task.Result);
        }

        /// <summary>
        /// A start refused while the wait runs used to clear the busy flag, so a second start was
        /// taken and the wait's end called OnStartRecording instead.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AStartWhileOneIsRunningIsRefusedAndTheRunningOneGoesOn(bool syvaZo)
        {
            dynamic manager = syvaZo ? new SyvaZoDataRecManager() : new AACommDataRecManager();
            var errors = new BlockingCollection<string>();
            using (var waited = new ManualResetEventSlim())
            {
                manager.OnError = (Action<string>)errors.Add;
                manager.OnWaitForRecToEnd = (Action)waited.Set;
                _Controller.Table["ARecStat"] = "1";
                manager.WaitForRecToEnd(5000u, _Api);
                for (int i = 0; i < 2; i++)
                {
                    manager.StartRecording(_Api);
                    Assert.True(errors.TryTake(out var error, 5000));
                    Assert.Equal("Async operation in progress!", error);
                }
                foreach (var command in new[] { "ARecStart", "ARecTrigForce", "ARecStop" })
                _Controller.Table[command] = "OK";
            _Controller.Table["ARecStat"] = "4";
                Assert.True(waited.Wait(5000));
            }
            Assert.DoesNotContain("ARecStart", _Controller.Commands);
        }

        /// <summary>
        /// Recording system 2 of a V3 recorder takes its own vectors, RecParamB; they used to go
        /// to system 1's RecParamA beside system 2's length and gap.
        /// </summary>
        [Fact]
        public void RecordingSystemTwoOfAV3RecorderGetsItsOwnVectors()
        {
            var api = new CommAPI();
            using (var controller = new RecController(v3: true))
            {
                Connect(api, controller);
                var manager = new SyvaZoDataRecManager(2);
                var sent = new TaskCompletionSource<bool>();
                manager.OnError = e => sent.TrySetException(new Exception(e));
                manager.OnSendRecordingParams = () => sent.SetResult(true);
                manager.SendRecordingParams(Setup(), api);
                Assert.True(sent.Task.Wait(5000));
                var commands = controller.Since("ARecParamB[1]=10").ToList();
                Assert.Equal(new[] { "ARecParamB[1]=10", $"ARecParamB[2]={BPos}" }, commands.Take(2));
                Assert.Equal(new[] { "ARecParamB[16]=0", "ARecLength[2]=200", "ARecGap[2]=8" }, commands.Skip(15).Take(3));
                SimController.AwaitChannelClosed(api.Disconnect);
            }
        }

        /// <summary>
        /// Two packets of a header and a value per parameter, then the reply's trailing token.
        /// </summary>
        [Fact]
        public void LoggerAndScopeDataAreParsedFromAReply()
        {
            _Controller.Table["ALoggerUpload"] = "2,10,5,6,20,7,8,";
            var reply = _Api.SendReceive(new SyvaZoMessage("ALoggerUpload"));
            var pos = _Api.MessagesContainer.GetDataFromMnemonic("Pos");
            var parameters = new[] { pos, pos };

            var logger = new LoggerDataContainer(reply, parameters, _Api);
            Assert.Equal(new uint[] { 10, 20 }, logger.Packets.Select(p => p.Id));
            Assert.Equal(new[] { 5.0, 6, 7, 8 }, logger.Packets.SelectMany(p => p.Values));
            Assert.Equal(20u, logger.LastPacketId);

            var scope = new ScopeDataContainer(reply, parameters, _Api);
            Assert.Equal((2, 2), (scope.NumOfSignals, scope.PointsPerPacket));
            Assert.Equal(new[] { (10, 5.0), (20, 7.0) }, scope.Data[0].Select(p => (p.Time, p.Value)));
            Assert.Equal(new[] { (10, 6.0), (20, 8.0) }, scope.Data[1].Select(p => (p.Time, p.Value)));
        }
    }

    /// <summary>
    /// STAND-IN for a controller on RS-232 with a recorder: it answers each command from Table
    /// ("OK" to any assignment, "ERR 13" to a name it does not hold), starting with the identity
    /// items of the simulated controller's .par (SimController) and its About cache with the
    /// recorder's entries.
    /// </summary>
    internal sealed class RecController : IDisposable
    {
        public readonly ConcurrentDictionary<string, string> Table = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        private readonly SerialController _Port;
        private string _Pending = "";

        /// <summary>
        /// Two vectors (item 15, so the V1 layout) at 16000 samples a second (item 13); with v3,
        /// 16 vectors and RecDataB and RecTrigsLogic, the V3 layout of several recording systems.
        /// </summary>
        public RecController(bool v3 = false)
        {
            SimController.Write(extraCatalogue: new[]
            {
                "<Message><CANCode>20</CANCode><Mnemonic>RecTrigTyp</Mnemonic><MinValue>0</MinValue><MaxValue>5</MaxValue></Message>",
                "<Message><CANCode>21</CANCode><Mnemonic>RecUploadNext</Mnemonic><IsArray>1</IsArray><MaxArrayIndex>2</MaxArrayIndex></Message>",
            }.Concat(v3 ? new[] { "<Message><CANCode>22</CANCode><Mnemonic>RecDataB</Mnemonic></Message>",
                                  "<Message><CANCode>23</CANCode><Mnemonic>RecTrigsLogic</Mnemonic></Message>" } : new string[0]).ToArray());
            foreach (var item in File.ReadAllLines(Server.ParFile).Select(line => line.Split('=')))
                Table[item[0]] = item[1];
            (Table["AIdentity[13]"], Table["AIdentity[15]"]) = ("16000", v3 ? "16" : "2");
            _Port = new SerialController(Answer);
        }

        public string PortName => _Port.PortName;

        /// <summary>
        /// The commands from the first one equal to first.
        /// </summary>
        public IEnumerable<string> Since(string first) => Commands.SkipWhile(c => c != first);

        private byte[] Answer(byte[] chunk)
        {
            _Pending += Encoding.ASCII.GetString(chunk);
            if (!_Pending.EndsWith("\r"))
                return new byte[0];
            var command = _Pending.TrimEnd('\r');
            _Pending = "";
            Commands.Enqueue(command);
            var reply = command.Contains('=') ? "OK" : Table.TryGetValue(command, out var value) ? value : "ERR 13";
            return Encoding.ASCII.GetBytes(reply + ">");
        }

        public void Dispose() => _Port.Dispose();
    }
}
