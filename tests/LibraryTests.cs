/*
 * Runs the client library's own jobs without a controller. Covered: command text to CAN bytes and
 * back, the error codes of bad commands, error reply texts in two locales, parameter and bit
 * descriptions, AllStat, push and program-header parsing, number formatting, product ids, port and
 * address lookups, and the connection text read back by the server. Most tests share one static
 * CommAPI that is never connected and serves only its catalogue. Only the AllStat test connects,
 * over the Simulator channel. Locale changes go on process-wide singletons, so each is undone in a
 * finally block.
 */
extern alias SyvaZoLib;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using SyvaZoLib::SyvaZo;
using SyvaZoLib::SyvaZo.Services;
using SyvaZoLib::SyvaZo.Services.ParamInfo;
using SyvaZoLib::SyvaZo.Services.PushData;
using SyvaZoLib::SyvaZo.Shared;
using Xunit;

namespace Robotics.Tests
{
    /// <summary>
    /// The library's own jobs that need no controller, on its built-in catalogue and texts.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Never connected; it is only the catalogue's owner and the context argument to
        /// GetCanMessageFromMessageIDE.
        /// </summary>
        private static readonly CommAPI Api = new CommAPI();
        private static ControllerMessagesContainer Catalogue => Api.MessagesContainer;

        [Fact]
        public void ACommandBecomesCanBytesAndBack()
        {
            // Axis B is index 1, so 1 << 10 = 1024 plus code 10 gives 1034 = 0x040A, the bytes 4
            // and 10. The value 5 follows as four big-endian bytes, for a length of 6, and the
            // return of 0 means success.
            Assert.Equal(0, CanDescriptionBuilder.GetCanMessageFromMessageIDE("BPos=5", Api, Catalogue, out var bytes, out var length));
            // Code 10 on axis B (index 1 from bit 10), then the value, both big-endian.
            Assert.Equal(new byte[] { 4, 10, 0, 0, 0, 5 }, bytes.Take(length));
            int ccc = CanDescriptionBuilder.GetCanDescriptionFromParameter("BPos", 2, Catalogue);
            // The first two bytes rejoined, 4 * 256 + 10 = 1034, must equal the CCC looked up from
            // the name, so the frame header and the catalogue lookup agree.
            Assert.Equal((bytes[0] << 8) + bytes[1], ccc);
            Assert.Equal("BPos", CanDescriptionBuilder.GetParameterFromCanDescription(ccc, Catalogue));
            // The array form round trips as well, keeping index 80 in the text; 81 is refused in
            // the next test, so 80 is the highest index taken.
            Assert.Equal("AIdentity[80]", CanDescriptionBuilder.GetParameterFromCanDescription(
                CanDescriptionBuilder.GetCanDescriptionFromParameter("AIdentity[80]", 2, Catalogue), Catalogue));
        }

        [Fact]
        public void CommandErrorsGiveTheirCodes()
        {
            // An unknown name gives 13 and an index past 80 gives 20. An index on Pos gives 25,
            // assigning StatReg gives 23, and a value past Pos's range gives 14, the code whose
            // text the next test shows as out of range.
            Assert.Equal(13, CanDescriptionBuilder.TryParseParameter("AFoo", 2, Catalogue));
            Assert.Equal(20, CanDescriptionBuilder.TryParseParameter("AIdentity[81]", 2, Catalogue));
            Assert.Equal(25, CanDescriptionBuilder.TryParseParameter("APos[1]", 2, Catalogue));
            Assert.Equal(23, CanDescriptionBuilder.TryParseParameter("AStatReg=1", 2, Catalogue));
            Assert.Equal(14, CanDescriptionBuilder.TryParseParameter("APos=2000000", 2, Catalogue));
            // With two axes, A and B exist and C does not.
            Assert.Equal(0, CanDescriptionBuilder.TryParseParameter("BPos=1", 2, Catalogue));
            // The second argument is the axis count: with 2, the letter C would be index 2, beyond
            // it, and gives 2.
            Assert.Equal(2, CanDescriptionBuilder.TryParseParameter("CPos=1", 2, Catalogue));
        }

        [Fact]
        public void AnErrorReplyBecomesItsCodeAndTextInBothLocales()
        {
            var interpreter = ControllerErrorInterpreter.Instance;
            // The text joins the reply, the command sent and the error text. For a range error it
            // adds the parameter's range from the catalogue, with thousands separators.
            Assert.Equal("ERR 14\nSent: APos=2000000\nError: Assigned value out of range\nAllowed range: -1,000,000 to 1,000,000",
                         interpreter.GetFormattedErrorText(new AACommEventArgs("ERR 14", "APos=2000000"), Catalogue));
            // Only the start is pinned, so whatever follows the error text for code 8 is left
            // free.
            Assert.StartsWith("ERR 8\nSent: APos\nError: Invalid assigned value",
                              interpreter.GetFormattedErrorText(new AACommEventArgs("ERR 8", "APos"), Catalogue));
            // A code prefixed "PC Suite:" is resolved from the event alone, with no catalogue.
            Assert.Equal("PC Suite: ERR 4004: Message is supported over Ethernet only",
                         interpreter.GetErrorDescriptionBySyvaZoEventArgs(new AACommEventArgs("PC Suite: ERR 4004", "BM:APos")));
            // A code with no text gives a fallback naming the number, and negative codes have
            // texts of their own.
            Assert.Equal("Unresolved error code: 77", LocaleProvider.Instance.GetError(77));
            Assert.Equal("Fault raised by the user program", LocaleProvider.Instance.GetError(-3));

            // The locale lives on the singleton, so it is set back in finally; a failing assert
            // would otherwise leave later tests reading Chinese texts.
            LocaleProvider.Instance.Locale = "zh-CN";
            try
            {
                Assert.Equal("未找到助记符", LocaleProvider.Instance.GetError(13));
                Assert.Equal("Draw 方案触发的故障", LocaleProvider.Instance.GetError(5001));
            }
            finally
            {
                LocaleProvider.Instance.Locale = "en-US";
            }
        }

        [Fact]
        public void AParameterHasItsDescriptionValuesAndBits()
        {
            // TryResolve(0) gives the parameter's text; the overload taking a byte gives one bit's
            // text, read with Get(true).
            var info = Catalogue.GetDataFromMnemonic("StatReg").ExtendedInfo;
            Assert.Equal("Status register", info.TryResolve(0).Get());
            Assert.Equal("MO", info.TryResolve(0, (byte)0).Get(true));
            Assert.Equal("Homing done", info.TryResolve(0, (byte)3).Get(true));
            // A bit with no text gives null rather than an empty entry.
            Assert.Null(info.TryResolve(0, (byte)1));
            Assert.Equal("Vel", ParametersInfoDB.Instance.TryResolveValue("Mode", 1).Get(true));
            // An unknown name still gives an entry, whose text is the fallback, not null.
            Assert.Equal("Unresolved error code", ParametersInfoDB.Instance.TryResolve("Foo").Get());

            ParametersInfoDB.Instance.Locale = "zh-CN";
            try
            {
                // The lower-case "statreg" still resolves, and the bit text follows the locale set
                // just above.
                Assert.Equal("回零完成", ParametersInfoDB.Instance.TryResolveBit("statreg", 3).Get());
            }
            finally
            {
                ParametersInfoDB.Instance.Locale = "en-US";
            }
        }

        [Fact]
        public void AnAllStatReplyIsParsedPerAxisAndGroup()
        {
            // Writes the .par file the server reads when the Simulator channel opens, so it must
            // come before Connect.
            SimController.Write();
            var api = new CommAPI();
            Assert.Equal(ConnectResult.Success, api.Connect(new ConnectionData { Name = "Test", CommChannelType = ChannelType.Simulator }));
            try
            {
                // Axes A and B, groups 0 (13 values) and 9 (2 values): 15 values an axis.
                var reply = string.Join(",", Enumerable.Range(1, 30));
                // The mask 1 | 1 << 9 = 513 picks groups 0 and 9. Axis A takes values 1–15 and B
                // 16–30. MotorOn is the first value of group 0, Pos the third, DInPort the 13th,
                // and BoardTemp the last of group 9, so B gives 16, 18 and 30.
                var all = new AllStatInterpreter(api).ParseAllStatData(3, 2, 1 | 1 << 9, reply);
                Assert.True(all.IsParsedOK);
                Assert.Equal((1, 3, 13, 15), (all.A.MotorOn, all.A.Pos, all.A.DInPort, all.A.BoardTemp));
                Assert.Equal((16, 18, 30), (all.B.MotorOn, all.B.Pos, all.B.BoardTemp));

                // Three values where 30 are needed mark the whole parse as failed instead of
                // filling part of it.
                Assert.False(new AllStatInterpreter(api).ParseAllStatData(3, 2, 1 | 1 << 9, "1,2,3").IsParsedOK);
            }
            finally
            {
                SimController.AwaitChannelClosed(api.Disconnect);
            }
        }

        [Fact]
        public void APushMessageIsParsed()
        {
            var raw = "1.1,1."u8.ToArray().Concat(new byte[] { 1, 0, 0, 0x10, 0, 5, 1, 0, 0, 0, 2, 0, 0, 0, 3, 2, 0, 0x68, 0x69 }).ToArray();
            // Parse picks the subclass from the message itself; input it cannot read comes back as
            // SyvaZoPushMsgError instead of an exception.
            var push = Assert.IsType<SyvaZoPushMsgUP>(SyvaZoPushMsgBase.Parse(raw));
            Assert.Equal((PushSources.UserProgram, 16, 5), (push.Source, (int)push.FreeBytesMsgQueue, (int)push.FreeDescSlots));
            var record = push.Messages.Single();
            Assert.Equal((1u, 2u, 3, "hi"), (record.TimeSec, record.TimeTick, (int)record.Thread, record.Message));

            Assert.IsType<SyvaZoPushMsgError>(SyvaZoPushMsgBase.Parse("1.9,1."u8.ToArray()));
            // Both a prefix with no body and the full message one byte short give the error type.
            Assert.IsType<SyvaZoPushMsgError>(SyvaZoPushMsgBase.Parse(raw.Take(raw.Length - 1).ToArray()));
        }

        [Fact]
        public void AProgInfoHeaderIsParsed()
        {
            // Header lines end in \r, the first ones prefixed "% "; the checksum is the first of
            // them and the file name the third.
            var header = new HeaderParser("% 1234\r% 2024-01-01\r% prog.txt\r% 0\r% 56\r% 101\r% 149\r% 0\r" +
                                          "T001@000100N:Main$$\rF002@000200E#003N:OnEvt$\rVSpeed$$@UserVar[1]$\rVArr[2][3]$$@UserVar[10]$\r");
            Assert.Equal((1234, "prog.txt"), (header.CheckSum, header.FileName));
            Assert.Equal(("Main", 1), (header.Tasks.Single().Name, header.Tasks.Single().Number));
            Assert.Equal(("OnEvt", 3), (header.Funcs.Single().Name, header.Funcs.Single().Event));
            var targets = header.GlobalVars.SelectMany(v => v.Targets).ToDictionary(t => t.Key, t => t.Value);
            Assert.Equal("UserVar[1]", targets["Speed"]);
            // An array entry is keyed by its declared form, and its target is offset from the
            // base: UserVar[10] comes back as UserVar[15].
            Assert.Equal("UserVar[15]", targets["Arr[2][3]"]);

            // A header cut after its first line gives CheckSum -1 rather than throwing.
            Assert.Equal(-1, new HeaderParser("% 1234\r").CheckSum);
        }

        [Fact]
        public void NumbersAndReplyFloatsAreFormatted()
        {
            // With the first flag false the fraction is dropped, not rounded, so 1234567.9 gives
            // 1234567; the second flag adds group separators.
            Assert.Equal("1,234,567", 1234567.9.ValToString(false, true));
            Assert.Equal("1234567", 1234567.9.ValToString(false, false));
            Assert.Equal("0.5", 0.5.ValToString(true, false));

            var gain = Catalogue.GetDataFromMnemonic("Gain");
            // Gain's raw bits are read as a float32 when the third argument is false and as a
            // double when it is true, both giving 2.5; Pos's 7 comes through unchanged.
            Assert.Equal(2.5, FloatHelper.ResolveFloatingPoint(gain, BitConverter.SingleToInt32Bits(2.5f), false, true));
            Assert.Equal(2.5, FloatHelper.ResolveFloatingPoint(gain, BitConverter.DoubleToInt64Bits(2.5), true, true));
            Assert.Equal(7, FloatHelper.ResolveFloatingPoint(Catalogue.GetDataFromMnemonic("Pos"), 7, true, true));
        }

        [Fact]
        public void ProductNamesAndIdsMatch()
        {
            // IdToName and NameToId invert each other; an unknown name gives -1, and an unknown id
            // gives "NA (id)".
            Assert.Equal(ProductTypes.AGM800, ProductTypes.AGM800_ID.IdToName());
            Assert.Equal(ProductTypes.AGD155_EC_ID, ProductTypes.AGD155_EC.NameToId());
            Assert.Equal(-1, "Foo".NameToId());
            Assert.Equal("NA (99)", 99.IdToName());
            Assert.True(ProductTypes.IsAGM800(ProductTypes.PULSE_SYNC_ID));
            Assert.True(ProductTypes.IsEtherCAT(ProductTypes.AGD101_EC_ID));
        }

        /// <summary>
        /// A ping that fails (here, no route) used to throw: from a subnet scan's thread, which
        /// ended the process.
        /// </summary>
        [Fact]
        public void PortsAndAddressesAreLookedUpAsTheyRunHere()
        {
            // With true every serial port is listed; without it the list is empty on this machine.
            Assert.Equal(SerialPort.GetPortNames().OrderBy(p => p), COMTools.GetFTDI_COMs(true).OrderBy(p => p));
            Assert.Empty(COMTools.GetFTDI_COMs());
            Assert.True(ARPTools.PingAddress("127.0.0.1"));
            Assert.False(ARPTools.PingAddress(IPAddress.Parse("198.51.100.1")));
            Assert.Contains(IPAddress.Loopback, ARPTools.GetSubnetActiveIPs("127.0.0"));
        }

        /// <summary>
        /// Every frame carries the connection as text, which the server reads back to open its
        /// channel: an RS-232 parity used to come back None, and an empty name made an Ethernet
        /// connection a Simulator one.
        /// </summary>
        [Fact]
        public void TheServerReadsTheConnectionAsTheLibraryWroteIt()
        {
            // Serialize gives the text each frame carries. It is read back both by the server's
            // ConnectionData, through global::, and by the library's own, and both must keep Even
            // parity.
            var serial = new ConnectionData { Name = "", CommChannelType = ChannelType.RS_232, Rs232_PortName = "ttyS0", Rs232_Parity = Parity.Even }.Serialize();
            Assert.Equal(Parity.Even, global::SyvaZo.Services.ConnectionData.Deserialize(serial).Rs232_Parity);
            Assert.Equal(Parity.Even, ConnectionData.Deserialize(serial).Rs232_Parity);
            // An empty name must not change the channel type: the server must read Ethernet back,
            // not Simulator.
            var ethernet = new ConnectionData { Name = "", CommChannelType = ChannelType.Ethernet }.Serialize();
            Assert.Equal("Ethernet", global::SyvaZo.Services.ConnectionData.Deserialize(ethernet).CommChannelType.ToString());
        }
    }
}
