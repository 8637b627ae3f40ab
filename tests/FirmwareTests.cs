extern alias SyvaZoLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Extensions;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;

namespace Robotics.Tests
{
    /// <summary>
    /// STAND-IN for a controller taking a firmware download on RS-232, at the far end of a
    /// SerialController pty pair: each request line, up to its CR, is answered from the test's
    /// table, anything else with "ERR 13".
    /// </summary>
    internal sealed class FirmwareController : IDisposable
    {
        private readonly StringBuilder _Pending = new StringBuilder();
        private readonly SerialController _Port;

        public FirmwareController(IDictionary<string, string> table)
        {
            _Port = new SerialController(chunk =>
            {
                _Pending.Append(Encoding.Latin1.GetString(chunk));
                var replies = new StringBuilder();
                for (int cr; (cr = _Pending.ToString().IndexOf('\r')) >= 0; _Pending.Remove(0, cr + 1))
                    replies.Append(table.TryGetValue(_Pending.ToString(0, cr), out var reply) ? reply : "ERR 13").Append('>');
                return Encoding.Latin1.GetBytes(replies.ToString());
            });
        }

        public string[] Received => Encoding.Latin1.GetString(_Port.Requests.SelectMany(b => b).ToArray())
                                            .Split('\r', StringSplitOptions.RemoveEmptyEntries);

        public ConnectionData Data(int type) =>
            new ConnectionData { Name = "Fw", ControllerType = type, CommChannelType = ChannelType.RS_232, Rs232_PortName = _Port.PortName };

        public void Dispose() => _Port.Dispose();
    }

    /// <summary>
    /// Firmware downloads over RS-232. Each successful download waits 3 s before it ends
    /// ("Restarting controller...").
    /// </summary>
    public class FirmwareTests
    {
        private const int Agd155 = 9;
        private static readonly string[] LegacyLines = { "g0001,0A0B", "g0002,0C0D" };
        private readonly BlockingCollection<string> _Ended = new BlockingCollection<string>();

        public FirmwareTests()
        {
            GC.KeepAlive(Server.Model);
        }

        /// <summary>
        /// A file with its identity line (product AGD155, FW 2.1.3, currents 5/10) and a version
        /// file: StartDownloadingSafe checks the currents on a connection of its own, then the
        /// download reads the controller's FPGA version for the match check.
        /// </summary>
        [Fact]
        public void AACommDownloadFWSendsTheFileLineByLine()
        {
            var lines = new[] { "g0001,0A0B", IdentityLine(Agd155) };
            var table = Replies(lines, ("AIdentity[9]", "5"), ("AIdentity[10]", "10"), ("AIdentity[31]", "1"), ("AIdentity[32]", "0"), ("AIdentity[33]", "0"));
            using (var controller = new FirmwareController(table))
            {
                var (fwFile, verFile) = WriteFiles(lines);
                var download = new AACommDownloadFW { OnProcessEnded = _Ended.Add };
                download.StartDownloadingSafe(new CommAPI(), controller.Data(Agd155), fwFile, verFile, "secret", true);

                Assert.Equal("", Ended());
                Assert.Equal(new[] { "AIdentity[9]", "AIdentity[10]", "@#IA:IsSingleChannelUser", "AIdentity[31]", "AIdentity[32]", "AIdentity[33]",
                                     "AIdentity[17]", "AIdentity[1]", "ADownloadFW", "@#secret" }.Concat(lines), controller.Received);
            }
        }

        /// <summary>
        /// A legacy file has no identity, so no AACommFwInfo: reading it used to fail on the null.
        /// A start that fails after connecting (here, on a missing file) used to leave the link
        /// open, and the next start was refused as connected.
        /// </summary>
        [Fact]
        public void SyvaZoDownloadFWSendsALegacyFileAfterAFailedStart()
        {
            using (var controller = new FirmwareController(Replies(LegacyLines)))
            {
                var (fwFile, _) = WriteFiles(LegacyLines);
                var api = new CommAPI();
                var download = new SyvaZoDownloadFW { OnProcessEnded = _Ended.Add };
                download.StartDownloading(api, controller.Data(Agd155), fwFile + ".missing", "secret");
                Assert.StartsWith("Failed reading FW file: ", Ended());
                Assert.False(api.IsConnected);

                download.StartDownloading(api, controller.Data(Agd155), fwFile, "secret");
                Assert.Equal("", Ended());
                Assert.Equal(new[] { "@#IA:IsSingleChannelUser", "@#IA:IsSingleChannelUser", "AIdentity[17]", "AIdentity[1]", "ADownloadFW", "@#secret" }
                             .Concat(LegacyLines), controller.Received);
            }
        }

        /// <summary>
        /// Over Ethernet, at the default address set here to this machine, the command and the
        /// password are sent again after the reconnect in BOOT at port 50000, where the controller
        /// listens too, and the lines follow, ten to a message; a controller outside the default
        /// subnet is refused.
        /// </summary>
        [Fact]
        public void AACommDownloadFWReconnectsOverEthernetAtTheDefaultAddress()
        {
            var messages = new[] { Catalogue.Message(4, "DownloadFW", "<IsCommand>1</IsCommand>") };
            var table = Replies(new[] { string.Concat(LegacyLines) }, ("IsSingleChannelUser", "True"), ("secret", "OK"));
            var (fwFile, _) = WriteFiles(LegacyLines);
            var defaultIp = ConnectionData.ET_IP_Default;
            ConnectionData.ET_IP_Default = "127.0.0.1";
            try
            {
                using (var controller = new CanCodedController(messages, table, new Dictionary<int, int[]>()))
                using (var boot = new CanCodedController(messages, table, new Dictionary<int, int[]>(), 50000))
                {
                    var download = new AACommDownloadFW { OnProcessEnded = _Ended.Add };
                    SimController.AwaitChannelClosed(() =>
                    {
                        download.StartDownloading(new CommAPI(), controller.Data(Agd155), fwFile, "secret");
                        Assert.Equal("", Ended());
                    }, 2);
                    Assert.Equal(new[] { "IsSingleChannelUser", "AIdentity[17]", "AIdentity[1]", "ADownloadFW", "secret" }, controller.Log);
                    Assert.Equal(new[] { "ADownloadFW", "secret", string.Concat(LegacyLines) }, boot.Log);

                    var outside = controller.Data(Agd155);
                    outside.ET_IP_3 = 1;
                    download.StartDownloading(new CommAPI(), outside, fwFile, "secret");
                    Assert.StartsWith("FW Download is only allowed over '127.0.0' subnet.", Ended());
                }
            }
            finally
            {
                ConnectionData.ET_IP_Default = defaultIp;
            }
        }

        [Fact]
        public void AFileForAnotherControllerTypeIsRefused()
        {
            var (fwFile, verFile) = WriteFiles(IdentityLine(Agd155));
            var download = new SyvaZoDownloadFW { OnProcessEnded = _Ended.Add };
            download.StartDownloadingSafe(new CommAPI(), new ConnectionData { ControllerType = ProductTypes.AGD200_AGC300_ID, CommChannelType = ChannelType.RS_232 }, fwFile, verFile, "secret", false);
            Assert.Equal("Error: Selected FW file is intended for 'AGD155' but attempted to flash 'AGD200orAGC300'", Ended());
        }

        private string Ended()
        {
            Assert.True(_Ended.TryTake(out var status, 30000), "The download did not end");
            return status;
        }

        /// <summary>
        /// The table of a controller of type AGD155 in its firmware (boot version 1013) that takes
        /// the download with password "secret" and each line of the file.
        /// </summary>
        private static Dictionary<string, string> Replies(IEnumerable<string> lines, params (string Request, string Reply)[] more)
        {
            var table = new Dictionary<string, string>
            {
                ["@#IA:IsSingleChannelUser"] = "True",
                ["AIdentity[17]"] = "1013",
                ["AIdentity[1]"] = $"{Agd155}",
                ["ADownloadFW"] = "PASSWORD:",
                ["@#secret"] = "OK",
            };
            foreach (var (request, reply) in lines.Select(line => (line, "OK")).Concat(more))
                table[request] = reply;
            return table;
        }

        /// <summary>
        /// The firmware file and its version file, which holds the firmware file's MD5.
        /// </summary>
        private static (string FwFile, string VerFile) WriteFiles(params string[] lines)
        {
            var fwFile = Path.Combine(Path.GetTempPath(), $"robotics-fw-{Guid.NewGuid():N}.txt");
            File.WriteAllLines(fwFile, lines);
            File.WriteAllText(fwFile + ".ver", "// FW version file\nMD5: " + BitConverter.ToString(MD5.HashData(File.ReadAllBytes(fwFile))) + "\n");
            return (fwFile, fwFile + ".ver");
        }

        /// <summary>
        /// The identity block (marker, format 1, 128 bytes of 32 values ending 0x12345678) as hex,
        /// in 16-bit words high digit first: product, FW 2.1.3, currents 5 (continuous) and 10
        /// (peak).
        /// </summary>
        private static string IdentityLine(int product)
        {
            var values = new int[32];
            (values[1], values[2], values[3], values[4], values[7], values[8], values[31]) = (product, 2, 1, 3, 5, 10, 0x12345678);
            var bytes = "AKRBTNDI"u8.ToArray().Concat(BitConverter.GetBytes(1)).Concat(BitConverter.GetBytes(128))
                                              .Concat(values.SelectMany(BitConverter.GetBytes)).ToArray();
            return "g" + string.Concat(Enumerable.Range(0, bytes.Length / 2).Select(i => $"{bytes[2 * i + 1]:X2}{bytes[2 * i]:X2}"));
        }
    }
}
