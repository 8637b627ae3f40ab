using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Robotics.Tests
{
    /// <summary>
    /// One request relayed to a controller stand-in and back, per channel.
    /// </summary>
    public class ChannelTests
    {
        [Fact]
        public void EthernetSendsTheBytesOverTcpAndDecodesTheReply()
        {
            using (var controller = new EthernetController(_ => Controller.EthernetValue100))
            {
                Assert.Equal("100>\r", Server.RelayOnce(controller.Conn, "XSP,1-2,2"));
                Assert.Equal(new byte[] { 0, 1, 2 }, controller.Requests.Single());
            }
        }

        [Fact]
        public void CanSendsAFrameOnTheBusAndDecodesTheReply()
        {
            using (var controller = new CanController(5, _ => Controller.CanValue100))
            {
                Assert.Equal("100>\r", Server.RelayOnce("Can!@!10!@!1000000!@!5!@!66!@!65!@!6", "XSP,1-2,2"));
                Assert.Equal(new byte[] { 1, 2 }, controller.Requests.Single());
            }
        }

        [Fact]
        public void Rs232WritesTheTextAndSplitsTheReplyAtItsEnd()
        {
            using (var controller = new SerialController(_ => "100>"u8.ToArray()))
            {
                Assert.Equal("100>\r", Server.RelayOnce($"Ser!@!10!@!{controller.PortName}!@!115200!@!None", "XSP\r"));
                Assert.Equal("XSP\r"u8.ToArray(), controller.Requests.Single());
            }
        }

        /// <summary>
        /// A byte before the first request used to meet a null buffer and end the server process.
        /// </summary>
        [Fact]
        public void User1Rs232RelaysBase64AndTakesAByteBeforeTheFirstRequest()
        {
            using (var controller = new SerialController(_ => new byte[] { 1, 2, 3 }))
            using (var client = new Client($"U1!@!10!@!{controller.PortName}!@!115200!@!None!@!DUMMY1!@!DUMMY2!@!DUMMY3"))
            {
                Assert.StartsWith("OpenEnded_", client.Open());
                Assert.True(Server.AwaitDebug("Unexpected data received from controller: Bw==>", () => controller.Send(new byte[] { 7 })));
                // 10000 ms gives the reply a 5 s quiet gap to end on (50 ms otherwise), so a busy
                // machine can't split it.
                Assert.Equal("AQID>\r", client.Send(Convert.ToBase64String("hi"u8), 10000));
                Assert.Equal("hi"u8.ToArray(), controller.Requests.Single());
                client.Close();
            }
        }

        /// <summary>
        /// Frames are sync, counter, length, payload and a sum of the bytes before it.
        /// </summary>
        [Fact]
        public void User1UdpFramesThePayloadAndUnframesTheReply()
        {
            int port;
            using (var free = new UdpClient(0))
                port = ((IPEndPoint)free.Client.LocalEndPoint).Port;

            using (var controller = new UdpController(port, _ => Frame(0x7C, 0x5B, 0xAB, 0xCD, 0, 3, 1, 2, 3)))
            {
                Assert.Equal("AQID>\r", Server.RelayOnce($"U1!@!10!@!{port}!@!{UdpController.Ip}!@!DUMMY1!@!DUMMY2", Convert.ToBase64String("hi"u8)));
                Assert.Equal(Frame(0x4B, 0xBE, 0xAF, 0xDE, 0, 2, (byte)'h', (byte)'i'), controller.Requests.Single());
            }
        }

        private static byte[] Frame(params byte[] bytes) => bytes.Append((byte)bytes.Sum(b => b)).ToArray();
    }
}
