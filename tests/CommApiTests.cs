extern alias SyvaZoLib;
using System;
using System.Threading;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;

namespace Robotics.Tests
{
    public class CommApiTests
    {
        private static ConnectionData SimData => new ConnectionData { Name = "Test", CommChannelType = ChannelType.Simulator };

        public CommApiTests()
        {
            GC.KeepAlive(Server.Model);
            SimController.Write();
        }

        [Fact]
        public void ConnectSendAndDisconnect()
        {
            var api = new CommAPI();
            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.True(api.IsConnected);
            Assert.Equal(SimController.Type, api.IdentityContainer.ProductType);
            Assert.Equal(2, api.NumberOfAxes);
            Assert.Equal("1.234", api.IdentityContainer.Versions.FirmwareVersionStr);
            Assert.True(api.MessagesContainer.Contains("Pos"));

            Assert.Equal("OK", api.SendReceive(new SyvaZoMessage("APos=5")).MsgReceived);
            Assert.Equal("5", api.SendReceive(new SyvaZoMessage("APos")).MsgReceived);

            AACommEventArgs handled = null;
            using (var replied = new ManualResetEventSlim())
            {
                api.Send(new SyvaZoMessage((s, e) => { handled = e; replied.Set(); }, "AIdentity[1]"));
                Assert.True(replied.Wait(5000));
            }
            Assert.Equal(("10", "AIdentity[1]"), (handled.MsgReceived, handled.MsgSent));
            Assert.True(api.IsQueueEmpty);

            SimController.AwaitChannelClosed(api.Disconnect);
            api.Disconnect();
            Assert.False(api.IsConnected);
            Assert.Equal(-1, api.IdentityContainer.ProductType);
            Assert.Contains("APos=5", System.IO.File.ReadAllLines(Server.ParFile));

            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.Equal("5", api.SendReceive(new SyvaZoMessage("APos")).MsgReceived);
            SimController.AwaitChannelClosed(api.Disconnect);
        }

        [Fact]
        public void HarmlessMistakesAreReported()
        {
            var api = new CommAPI();
            Assert.Equal(ConnectResult.InvalidConnectionData, api.Connect(null));
            Assert.True(api.SendReceive(new SyvaZoMessage("APos")).IsError);

            Assert.Equal(ConnectResult.Success, api.Connect(SimData));
            Assert.Equal(ConnectResult.AlreadyConnected, api.Connect(SimData));
            var refused = api.SendReceive(new SyvaZoMessage("AFoo"));
            Assert.True(refused.IsError);
            Assert.StartsWith("ERR SIM_5", refused.MsgReceived);
            SimController.AwaitChannelClosed(api.Disconnect);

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
            data.ControllerType = SimController.Type + 1;
            SimController.AwaitChannelClosed(() => Assert.Equal(ConnectResult.InvalidControllerType, api.Connect(data)));
            Assert.False(api.IsConnected);
        }
    }
}
