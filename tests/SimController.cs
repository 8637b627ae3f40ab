using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZalmeVan;

namespace Robotics.Tests
{
    /// <summary>
    /// A simulated controller for the library's connect: the .par answers the identity items
    /// (type 10, two axes) and the catalogue lies in the About cache, in the format AboutReader
    /// writes, since the Simulator answers integers only.
    /// </summary>
    internal static class SimController
    {
        public const int Type = 10;

        static SimController()
        {
            // The About cache lies under the user's Personal folder: here, a Documents folder of
            // the test's own.
            var home = Path.Combine(Path.GetTempPath(), "robotics-tests-home");
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
        }

        /// <summary>
        /// Runs act (a Disconnect, or a Connect that fails after the channel opened) and waits
        /// until the server has closed the channel, or as many channels as act opens, which
        /// writes the .par back: the Close frame may arrive after the next test's Open and .par
        /// otherwise.
        /// </summary>
        public static void AwaitChannelClosed(Action act, int channels = 1)
        {
            using (var closed = new SemaphoreSlim(0))
            {
                Action<SocketMessageData, int> onRemoved = (msg, users) => { if (users == 0) closed.Release(); };
                Server.Model.OnClientRemoved += onRemoved;
                try
                {
                    act();
                    Assert.True(Enumerable.Range(0, channels).All(_ => closed.Wait(5000)));
                }
                finally
                {
                    Server.Model.OnClientRemoved -= onRemoved;
                }
            }
        }

        /// <summary>
        /// Writes the .par and the About cache. Up to 29 identity items the firmware is the legacy
        /// 1.234; from 30 on it is 1.2.3, read from items 26 to 30. Extra catalogue entries go to
        /// the cache, extra lines to the .par.
        /// </summary>
        public static void Write(int identityItems = 25, string[] extraCatalogue = null, params string[] extraPar)
        {
            bool legacy = identityItems < 30;
            string[] catalogue =
            {
                $"<Message><CANCode>1</CANCode><Mnemonic>Identity</Mnemonic><ReadOnly>1</ReadOnly><IsArray>1</IsArray><MaxArrayIndex>{identityItems}</MaxArrayIndex><MinValue>-2147483648</MinValue><MaxValue>2147483647</MaxValue></Message>",
                "<Message><CANCode>10</CANCode><Mnemonic>Pos</Mnemonic><AxisRelated>1</AxisRelated><MinValue>-1000000</MinValue><MaxValue>1000000</MaxValue></Message>",
            };
            catalogue = catalogue.Concat(extraCatalogue ?? new string[0]).ToArray();
            var identity = Enumerable.Range(1, identityItems).Select(i => $"AIdentity[{i}]=" + (i switch
            {
                1 => Type,
                4 => legacy ? 1234 : 4444,
                16 => 2,
                21 => catalogue.Length,
                26 or 27 or 28 => i - 25,
                _ => 0
            }));
            File.WriteAllLines(Server.ParFile, identity.Concat(new[] { "APos=0" }).Concat(extraPar));
            WriteAboutCache(Type, legacy ? "1.234" : "1.2.3", catalogue);
        }

        /// <summary>
        /// Writes messages as the About cache that Connect loads for the controller type and
        /// firmware version, under the tests' own Personal folder.
        /// </summary>
        public static void WriteAboutCache(int type, string version, IEnumerable<string> messages)
        {
            var cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PCSuite", "ApplicationData",
                                           $"{type}", version);
            Directory.CreateDirectory(cacheFolder);
            File.WriteAllText(Path.Combine(cacheFolder, "ControllerMessagesList.xml"),
                              "<ControllerCommand><MessagesList>" + string.Concat(messages) + "</MessagesList></ControllerCommand>");
        }
    }
}
