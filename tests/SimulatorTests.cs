using System.IO;
using Xunit;

namespace Robotics.Tests
{
    public class SimulatorTests
    {
        [Fact]
        public void GetSetAndErrorRepliesComeFromTheParFileAndCloseWritesItBack()
        {
            File.WriteAllLines(Server.ParFile, new[] { "// sim params", "XSP=100", "MO=0", "VER" });
            using (var client = new Client(Server.SimConn))
            {
                Assert.StartsWith("OpenEnded_", client.Open());
                Assert.Equal("100>\r", client.Send("XSP\r"));
                Assert.Equal("OK>\r", client.Send("XSP=300\r"));
                Assert.Equal("ERR SIM_7: Invalid parameter value: abc>\r", client.Send("MO=abc\r"));
                client.Close();
            }
            Assert.Equal(new[] { "// sim params", "XSP=300", "MO=0", "VER" }, File.ReadAllLines(Server.ParFile));
        }

        /// <summary>
        /// A refused client never joined the channel: neither its refusal nor the Close the client
        /// library sends after it may end the channel of the client that holds it.
        /// </summary>
        [Fact]
        public void RefusedOpensNameTheirResultAndLeaveTheOpenChannelAlone()
        {
            File.WriteAllLines(Server.ParFile, new[] { "XSP=100" });
            using (var holder = new Client(Server.SimConn))
            {
                Assert.StartsWith("OpenEnded_", holder.Open());
                using (var second = new Client(Server.SimConn))
                using (var simOff = new Client(Server.SimConn))
                {
                    Assert.Equal("!@#FATAL: Only ONE simulation channel is supported>\r", second.Open());
                    Server.Model.AllowSim = false;
                    try
                    {
                        Assert.Equal("!@#FATAL: SimNotEnabled>\r", simOff.Open());
                    }
                    finally
                    {
                        Server.Model.AllowSim = true;
                    }
                    Assert.Equal("100>\r", holder.Send("XSP\r"));

                    // Once the server sees them gone, their Close frames were handled before (a
                    // server that closed their sockets itself logs nothing: the check below tells).
                    Server.AwaitDebug("NOT FOUND", () =>
                    {
                        second.Close(false);
                        simOff.Close(false);
                        second.Dispose();
                        simOff.Dispose();
                    }, 2);
                }
                Assert.Equal("100>\r", holder.Send("XSP\r"));
                holder.Close();
            }
        }
    }
}
