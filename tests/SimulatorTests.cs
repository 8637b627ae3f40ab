using System.IO;
using Xunit;

namespace Robotics.Tests
{
    public class SimulatorTests
    {
        [Fact]
        public void OpenThenMessageIsAnsweredFromTheParFile()
        {
            File.WriteAllLines(Server.ParFile, new[] { "// sim params", "XSP=100", "MO=0", "VER" });
            using (var client = new Client(Server.SimConn))
            {
                Assert.StartsWith("OpenEnded_", client.Open());
                Assert.Equal("100>\r", client.Send("XSP\r"));
                client.Close();
            }
        }
    }
}
