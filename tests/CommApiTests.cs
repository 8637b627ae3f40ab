/*
 * Drives the client library's CommAPI against the server model hosted in the test process. It
 * covers connecting, identity and catalogue loading, plain and callback sends, disconnecting,
 * refused connections, user units, and the server shutting down under a message in flight. xUnit
 * builds a new instance per test, so the constructor runs before each one. Server.Model is shared
 * by all tests, so any test that changes it undoes the change in a finally block. Most tests end
 * by wrapping the call that closes the channel in SimController.AwaitChannelClosed, so a test
 * returns only once the channel is closed.
 */
extern alias SyvaZoLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Services.UserUnits;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;
using ZalmeVan;

namespace Robotics.Tests
{
    public class CommApiTests
    {
        private static ConnectionData SimData => new ConnectionData { Name = "Test", CommChannelType = ChannelType.Simulator };

        public CommApiTests()
        {
            // Evaluates Server.Model before the test body, so the server side exists before any
            // Connect.
            GC.KeepAlive(Server.Model);
            SimController.Write();
        }

        [Fact]
        public void ConnectSendAndDisconnect()
        {
            // CommAPI.StartAACommServer is static and is called without an instance.
            Assert.Equal(ConnectResult.Success, CommAPI.StartAACommServer());
            var api = new CommAPI();
            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.True(api.IsConnected);
            Assert.Equal(SimController.Type, api.IdentityContainer.ProductType);
            Assert.Equal(2, api.NumberOfAxes);
            Assert.Equal("1.234", api.IdentityContainer.Versions.FirmwareVersionStr);
            // The catalogue must hold Pos after connecting, since the sends below use it.
            Assert.True(api.MessagesContainer.Contains("Pos"));

            // A write answers "OK", and the read that follows returns the value just set.
            Assert.Equal("OK", api.SendReceive(new SyvaZoMessage("APos=5")).MsgReceived);
            Assert.Equal("5", api.SendReceive(new SyvaZoMessage("APos")).MsgReceived);

            AACommEventArgs handled = null;
            using (var replied = new ManualResetEventSlim())
            {
                // Send returns at once; the callback carries the reply, so the test waits up to 5
                // s for it.
                api.Send(new SyvaZoMessage((s, e) => { handled = e; replied.Set(); }, "AIdentity[1]"));
                Assert.True(replied.Wait(5000));
            }
            Assert.Equal(("10", "AIdentity[1]"), (handled.MsgReceived, handled.MsgSent));
            // Once the callback has run, no message is left queued.
            Assert.True(api.IsQueueEmpty);

            SimController.AwaitChannelClosed(api.Disconnect);
            // A second Disconnect, with no channel open, must not throw; identity is reset, so
            // ProductType is back to -1.
            api.Disconnect();
            Assert.False(api.IsConnected);
            Assert.Equal(-1, api.IdentityContainer.ProductType);
            // The value written while connected reaches the simulator's parameter file once the
            // channel closes.
            Assert.Contains("APos=5", System.IO.File.ReadAllLines(Server.ParFile));

            // Reconnecting on the same CommAPI instance reads back the value saved in the file.
            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.Equal("5", api.SendReceive(new SyvaZoMessage("APos")).MsgReceived);
            SimController.AwaitChannelClosed(api.Disconnect);
        }

        [Fact]
        public void HarmlessMistakesAreReported()
        {
            var api = new CommAPI();
            // Null connection data is reported as a result, not thrown.
            Assert.Equal(ConnectResult.InvalidConnectionData, api.Connect(null));
            // SendReceive while not connected returns an error reply instead of throwing.
            Assert.True(api.SendReceive(new SyvaZoMessage("APos")).IsError);

            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.Equal(ConnectResult.AlreadyConnected, api.Connect(SimData));
            var refused = api.SendReceive(new SyvaZoMessage("AFoo"));
            Assert.True(refused.IsError);
            // The unknown mnemonic AFoo is refused by the simulator, and its reply starts with
            // "ERR SIM_5".
            Assert.StartsWith("ERR SIM_5", refused.MsgReceived);
            SimController.AwaitChannelClosed(api.Disconnect);

            // AllowSim lives on the shared model, so the finally block restores it even if an
            // assert fails.
            Server.Model.AllowSim = false;
            try
            {
                Assert.Equal(ConnectResult.SimNotEnabled, api.Connect(SimData));
                Assert.False(api.IsConnected);
            }
            finally
            {
                Server.Model.AllowSim = true;
            }
        }

        /// <summary>
        /// Items 26 to 30 are the last five of 30: the version is read from them.
        /// </summary>
        [Fact]
        public void TheFirmwareVersionComesFromTheLastIdentityItems()
        {
            SimController.Write(30);
            var api = new CommAPI();
            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.Equal("1.2.3", api.IdentityContainer.Versions.FirmwareVersionStr);
            SimController.AwaitChannelClosed(api.Disconnect);
        }

        [Fact]
        public void AControllerTypeOtherThanTheOneConnectedIsRefused()
        {
            var api = new CommAPI();
            var data = SimData;
            // Any type other than the simulator's own is refused. The refused connect is wrapped
            // in the wait, so the test ends only after its channel has closed.
            data.ControllerType = SimController.Type + 1;
            SimController.AwaitChannelClosed(() => Assert.Equal(ConnectResult.InvalidControllerType, api.Connect(data)));
            Assert.False(api.IsConnected);
        }
    
        /// <summary>
        /// Over RS-232 the controller answers text: here the About reply, which becomes the
        /// catalogue (OKMotorOn is read after the reserved field's bits), and a user program's
        /// header, whose names the library then maps.
        /// </summary>
        [Fact]
        public void ConnectReadsTheAboutReplyAndTheUserProgramNames()
        {
            // Keys are request texts without their trailing carriage return; any request not
            // listed gets "0". Attributes use the bit layout in the About header, lowest bit
            // first. Pos's 72 is 64 + 8, so bit 3 (bAxisRelated) and bit 6 (bOKMotorOn, after the
            // two reserved bits) are set. Identity's 6 sets bReadOnly and bIsArray.
            var replies = new Dictionary<string, string>
            {
                [""] = "OK",
                ["AIdentity[1]"] = "10",
                ["AIdentity[4]"] = "1234",
                ["AIdentity[21]"] = "2",
                ["AIdentity[25]"] = $"{0x1000}",
                ["AFwInfo"] = "ERR 13",
                ["AAbout"] = "About;CANCode,Mnemonic,MaxArrayIndex,MinValue,MaxValue,DefaultValue,ParamType,Attributes;x;" +
                             "bIsCommand,1,bReadOnly,1,bIsArray,1,bAxisRelated,1,bReserved,2,bOKMotorOn,1;Parameter Table;" +
                             "1,Identity,80,-2147483648,2147483647,0,0,6;3,Pos,0,-1000000,1000000,0,0,72;Parameter Groups;Identification,1,Motion,3;end",
                ["AProgStat[1]"] = "1",
                ["AProgInfo"] = "% 1234\r% 2024-01-01\r% prog.txt\r% 0\r% 56\r% 101\r% 149\r% 0\r" +
                                "T001@000100N:Main$$\rF002@000200E#003N:OnEvt$\rVSpeed$$@UserVar[1]$\rVArr[2][3]$$@UserVar[10]$\r",
            };
            var received = new ConcurrentQueue<string>();
            using (var controller = new SerialController(request =>
            {
                // Latin-1 maps each byte to one character, so request bytes and text match one to
                // one; every reply ends with '>'.
                var text = Encoding.Latin1.GetString(request).TrimEnd('\r');
                received.Enqueue(text);
                return Encoding.Latin1.GetBytes((replies.TryGetValue(text, out var reply) ? reply : "0") + ">");
            }))
            {
                var api = new CommAPI();
                var data = new ConnectionData { Name = "Test", CommChannelType = ChannelType.RS_232, Rs232_PortName = controller.PortName };
                // The Connect overload with a second argument is used here.
                Assert.Equal(ConnectResult.Success, api.Connect(data, true));

                Assert.Equal(new[] { "Identity", "Pos" }, api.MessagesContainer.AllMnemonics);
                Assert.True(api.MessagesContainer.GetDataFromMnemonic("Pos").IsAxisRelated);
                Assert.True(api.MessagesContainer.GetDataFromMnemonic("Pos").OKMotorOn);
                Assert.Equal(80, api.MessagesContainer.GetDataFromMnemonic("Identity").MaxArrayIndex);
                // The catalogue file's path uses 10, the AIdentity[1] reply.
                Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                     "PCSuite", "ApplicationData", "10", "1.234", "ControllerMessagesList.xml")));

                // The header line "T001@000100N:Main$$" gives task Main the number 1.
                Assert.Equal(1, api.UserProgAdapter.TaskNames["Main"]);
                api.SendReceive(new SyvaZoMessage("Speed=5"));
                api.SendReceive(new SyvaZoMessage("XProgRun=Main"));
                // The library translates both sends before they go out: Speed is the name mapped
                // to UserVar[1] by the program header, and Main becomes its task number 1.
                Assert.Equal(new[] { "UserVar[1]=5", "XProgRun=1" }, received.TakeLast(2));
                api.Disconnect();
            }
        }
    
        /// <summary>
        /// On Ethernet a bulk-ignore goes as one bulk, the unknown item as DoNothing, and the
        /// item's reply slot holds its error. It used to go as a plain command of its first item.
        /// </summary>
        [Fact]
        public void ABulkIgnoreOverEthernetGoesAsOneBulkWithTheBadItemsErrorInItsSlot()
        {
            // Catalogue.Message takes a code, a mnemonic and extra catalogue XML; DoNothing is
            // marked as a command.
            var messages = new[] { Catalogue.Message(10, "Pos"), Catalogue.Message(11, "DoNothing", "<IsCommand>1</IsCommand>") };
            var table = Catalogue.Write(SimController.Type, 1234, messages);
            table["APos"] = "100";
            using (var controller = new CanCodedController(messages, table, new Dictionary<int, int[]>()))
            {
                var api = new CommAPI();
                Assert.Equal(ConnectResult.Success, api.Connect(controller.Data(SimController.Type)));
                var reply = api.SendReceive(new SyvaZoMessage("BMI:APos;AFoo;AIdentity[1]"));
                Assert.Equal("APos;ADoNothing;AIdentity[1]", controller.Log.Last());
                // The item replies are joined by '>' in request order, with the library's own
                // error in AFoo's slot.
                Assert.Equal("100>PC Suite: ERR 13>10", reply.MsgReceived);
                SimController.AwaitChannelClosed(api.Disconnect);
            }
        }

        /// <summary>
        /// Connect reads the Pos group's codes, then each motor axis's factor and unit text, over
        /// Ethernet (type 5, whose motor axes are item 16); a write goes as one bulk. A factor the
        /// library refuses (2.5 for an integer) sends nothing and keeps the stored units; it used
        /// to count as written.
        /// </summary>
        [Fact]
        public void UserUnitsAreReadAtConnectAndARefusedWriteKeepsThem()
        {
            var messages = new[]
            {
                Catalogue.Message(10, "Pos", "<AxisRelated>1</AxisRelated>"),
                Catalogue.Message(20, "PosUnitGroup", "<IsArray>1</IsArray><MaxArrayIndex>2</MaxArrayIndex>"),
                Catalogue.Message(21, "PosUnitFactor", "<AxisRelated>1</AxisRelated>"),
                Catalogue.Message(22, "PosUnitUnits", "<IsArray>1</IsArray><MaxArrayIndex>2</MaxArrayIndex><AxisRelated>1</AxisRelated>"),
            };
            // Type AGD200_AGC300_ID is the one whose motor axes the summary describes.
            var table = Catalogue.Write(ProductTypes.AGD200_AGC300_ID, 1234, messages);
            (table["APosUnitGroup[1]"], table["APosUnitGroup[2]"]) = ("10", "0");
            foreach (var axis in "AB")
                (table[$"{axis}PosUnitFactor"], table[$"{axis}PosUnitUnits[1]"], table[$"{axis}PosUnitUnits[2]"]) = ("1", "109", "0");
            using (var controller = new CanCodedController(messages, table, new Dictionary<int, int[]>()))
            {
                var api = new CommAPI();
                Assert.Equal(ConnectResult.Success, api.Connect(controller.Data(ProductTypes.AGD200_AGC300_ID)));
                Assert.Equal((1.0, "m"), Units(api));

                // Factor 2 and "cm" go as a single bulk; "cm" becomes 99 and 109, one code per
                // item.
                Assert.Equal(UUErrors.Success, api.MessagesContainer.TrySetUnitsSync(api, UUGroups.Pos, 'A', "cm", 2));
                Assert.Equal("APosUnitFactor=2;APosUnitUnits[1]=99;APosUnitUnits[2]=109", controller.Log.Last());
                Assert.Equal(UUErrors.ErrorWritingData, api.MessagesContainer.TrySetUnitsSync(api, UUGroups.Pos, 'A', "mm", 2.5));
                // The refused 2.5 leaves the last sent bulk unchanged, so nothing was written.
                Assert.Equal("APosUnitFactor=2;APosUnitUnits[1]=99;APosUnitUnits[2]=109", controller.Log.Last());
                // The stored units still hold the last accepted write.
                Assert.Equal((2.0, "cm"), Units(api));
                SimController.AwaitChannelClosed(api.Disconnect);
            }
        }

        /// <summary>
        /// Reads axis A's factor and unit text from the Pos group, as a tuple the asserts can
        /// compare.
        /// </summary>
        private static (double, string) Units(CommAPI api)
        {
            var units = api.MessagesContainer.TryGetUserUnitsGroup(UUGroups.Pos).AxisUnits('A');
            return (units.Factor, units.Units);
        }

        /// <summary>
        /// ShutDownForce makes the window end its process, which closes every client's socket;
        /// the test, which can't end its process, closes them as the process would.
        /// </summary>
        [Fact]
        public void TheServerGoneReachesTheProgramAndFailsTheMessageInFlight()
        {
            // The controller never answers, so the request below stays in flight until the server
            // goes away.
            using (var controller = new EthernetController(_ => Array.Empty<byte>()))
            {
                var api = new CommAPI();
                // The port is the third field of the controller's connection line; CommChannelType
                // keeps its Ethernet default.
                var data = new ConnectionData { Name = "Test", ET_Port = int.Parse(controller.Conn.Split("!@!")[2]), ET_IP_1 = 127, ET_IP_2 = 0, ET_IP_3 = 0, ET_IP_4 = 1 };
                Assert.Equal(ConnectResult.Success, api.ConnectSilent(data));
                var lost = new TaskCompletionSource<string>();
                api.OnConnectionLost = reason => lost.TrySetResult(reason);

                var inFlight = Task.Run(() => api.SendReceive(new SyvaZoMessage("AIdentity[1]", MessageType.Regular, 5000)));
                // Shutdown starts only after the controller has received the request, so the
                // message is truly in flight.
                Assert.True(SpinWait.SpinUntil(() => !controller.Requests.IsEmpty, 5000));

                // Subscribed only around the shutdown and removed in the finally block, so the
                // shared model's later tests don't run it.
                Action endProcess = CloseEveryClient;
                Server.Model.OnKillRequest += endProcess;
                try
                {
                    SimController.AwaitChannelClosed(() => new CommAPI().ShutDownAACommServer(true));
                }
                finally
                {
                    Server.Model.OnKillRequest -= endProcess;
                }

                // The in-flight message fails with a fatal error instead of waiting out its 5000
                // ms timeout.
                Assert.True(inFlight.Wait(5000));
                Assert.True(inFlight.Result.IsError);
                Assert.Contains("!@#FATAL: ", inFlight.Result.MsgReceived);
                // The lost connection is also reported to the program through OnConnectionLost.
                Assert.True(lost.Task.Wait(5000));
                Assert.False(api.IsConnected);
            }
        }

        /// <summary>
        /// Reaches the model's private table of open clients by reflection and closes each client's
        /// socket.
        /// </summary>
        private static void CloseEveryClient()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var users = (System.Collections.IDictionary)typeof(AACommServerModel).GetField("_UserIdToOpenMsgData", flags).GetValue(Server.Model);
            // The values are copied to a list first, so the loop doesn't enumerate the dictionary
            // while clients are being closed.
            foreach (var msg in users.Values.Cast<SocketMessageData>().ToList())
            {
                var client = typeof(SocketMessageData).GetProperty("Client", flags).GetValue(msg);
                client.GetType().GetMethod("Close").Invoke(client, null);
            }
        }
    }
}
