/*
 * Checks the library's result texts and the connection-data format shared between client and
 * server. The extern alias loads the library's types beside the server's type of the same name, so
 * one test can serialize with the client's ConnectionData and deserialize with the server's.
 */
extern alias SyvaZoLib;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;
using ClientConnectionData = SyvaZoLib::SyvaZo.Services.ConnectionData;
using ServerConnectionData = SyvaZo.Services.ConnectionData;

namespace Robotics.Tests
{
    public class SharedTypesTests
    {
        [Fact]
        public void ConnectResultIsInterpretedByItsKind()
        {
            Assert.Equal("Operation successful", ConnectResult.Success.Interpret());
            // Passing true adds the parenthesised hint; without it, the same text stops after
            // "while already connected."
            Assert.Equal("API usage error: AlreadyConnected (4) - 'CommAPI.Connect' method was invoked while already connected. (Disconnect first).",
                         ConnectResult.AlreadyConnected.Interpret(true));
            Assert.EndsWith("while already connected.", ConnectResult.AlreadyConnected.Interpret());
            Assert.StartsWith("Communication error: SimNotEnabled (", ConnectResult.SimNotEnabled.Interpret(true));
            Assert.StartsWith("AACommServer error: AACommServerNotRunning (1) - ", ConnectResult.AACommServerNotRunning.Interpret());
            Assert.StartsWith("Unknown (Deprecated): SimOnlyOneSupported (", ConnectResult.SimOnlyOneSupported.Interpret());
            // A value with no member falls to "System error", with the number standing as its
            // name.
            Assert.Equal("System error: 999 (999) - Unresolved code.", ((ConnectResult)999).Interpret());
        }

        [Theory]
        [InlineData(ChannelType.Simulator, "Simulator")]
        [InlineData(ChannelType.Ethernet, "127.0.0.1")]
        [InlineData(ChannelType.RS_232, "/dev/ttyS7")]
        [InlineData(ChannelType.CAN, "CAN_66")]
        public void ClientConnectionDataIsReadBackByTheServer(ChannelType channel, string key)
        {
            var client = new ClientConnectionData
            {
                Name = "Rig", ControllerType = 10, CommChannelType = channel, Rs232_PortName = "/dev/ttyS7", Rs232_BaudRate = 57600,
                CAN_BaudRate = 500000, CAN_Channel = 3, CAN_SendAddress = 66, CAN_ReceiveAddress = 65, CAN_Delay = 7,
                ET_Port = 5002, ET_IP_1 = 127, ET_IP_2 = 0, ET_IP_3 = 0, ET_IP_4 = 1
            };

            // Every field is filled for each channel, but only the chosen channel's fields are
            // asserted.
            var server = ServerConnectionData.Deserialize(client.Serialize());

            // Compared as int, so the check does not depend on the two assemblies sharing one enum
            // type.
            Assert.Equal((int)channel, (int)server.CommChannelType);
            // For CAN the key takes the send address, so "CAN_66" and not the receive address 65;
            // for Ethernet it joins the four IP parts as 127.0.0.1.
            Assert.Equal(key, server.GetChannelKeyStr());
            Assert.Equal(client.GetChannelTypeStr(), server.GetChannelTypeStr());
            Assert.Equal(("Rig", 10), (server.Name, server.ControllerType));
            if (channel == ChannelType.RS_232)
                Assert.Equal(57600, server.Rs232_BaudRate);
            if (channel == ChannelType.CAN)
                Assert.Equal((500000, 3, 65, 7), (server.CAN_BaudRate, server.CAN_Channel, server.CAN_ReceiveAddress, server.CAN_Delay));
            if (channel == ChannelType.Ethernet)
                Assert.Equal(5002, server.ET_Port);
        }
    }
}
