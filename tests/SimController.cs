using System;
using System.IO;
using System.Linq;

namespace Robotics.Tests
{
    /// <summary>
    /// A simulated controller for the library's connect: the .par answers the identity items (type
    /// 10, legacy firmware 1.234, 25 items) and the catalogue lies in the About cache, in the
    /// format AboutReader writes, since the Simulator answers integers only.
    /// </summary>
    internal static class SimController
    {
        public const int Type = 10;
        public const int IdentityItems = 25;

        public static readonly string[] Catalogue =
        {
            "<Message><CANCode>1</CANCode><Mnemonic>Identity</Mnemonic><ReadOnly>1</ReadOnly><IsArray>1</IsArray><MaxArrayIndex>25</MaxArrayIndex><MinValue>-2147483648</MinValue><MaxValue>2147483647</MaxValue></Message>",
            "<Message><CANCode>10</CANCode><Mnemonic>Pos</Mnemonic><AxisRelated>1</AxisRelated><MinValue>-1000000</MinValue><MaxValue>1000000</MaxValue></Message>",
        };

        static SimController()
        {
            // The About cache lies under the user's Personal folder: here, a Documents folder of
            // the test's own.
            var home = Path.Combine(Path.GetTempPath(), "robotics-tests-home");
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
        }

        public static string CacheFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PCSuite", "ApplicationData", $"{Type}", "1.234");

        /// <summary>
        /// Writes the .par and the About cache; extra lines go to the .par.
        /// </summary>
        public static void Write(params string[] extraPar)
        {
            var identity = Enumerable.Range(1, IdentityItems).Select(i => $"AIdentity[{i}]=" + (i switch
            {
                1 => Type,
                4 => 1234,
                16 => 2,
                21 => Catalogue.Length,
                _ => 0
            }));
            File.WriteAllLines(Server.ParFile, identity.Concat(new[] { "APos=0" }).Concat(extraPar));

            Directory.CreateDirectory(CacheFolder);
            File.WriteAllText(Path.Combine(CacheFolder, "ControllerMessagesList.xml"),
                              "<ControllerCommand><MessagesList>" + string.Concat(Catalogue) + "</MessagesList></ControllerCommand>");
        }
    }
}
