/*
 * Starts the local communication server and reads the controller's parameter table into an XML
 * file. StartAACommServer first probes the server's TCP port; if nothing answers, it runs the
 * given server file, or on Windows the first server build found in the current directory, then
 * waits and probes the port with growing timeouts until it connects. AboutReader sends the AAbout
 * request, splits the reply on semicolons, and writes the categories and one Message element per
 * parameter row to ControllerMessagesList.xml in a directory per product type and firmware
 * version. Both classes report results as ConnectResult values and turn exceptions into error
 * codes.
 */
using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace SyvaZo.InternalServices
{
    internal static class AACommServerHelper
    {
        /// <summary>
        /// A 100 ms connection probe is the only test; any answer on the port counts as a running
        /// server.
        /// </summary>
        internal static bool IsAACommServerRunning() { return TrySocketConnection(100) == ConnectResult.Success; }
        internal static ConnectResult StartAACommServer(string aaCommServerFile)
        {
            if (IsAACommServerRunning()) { return ConnectResult.Success; }

            // An explicit file is run as given, on any operating system, without the directory
            // search below.
            if (!string.IsNullOrEmpty(aaCommServerFile)) { return RunProcess(aaCommServerFile); }

            // The search for a default server file runs on Windows only.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { return ConnectResult.AACS_ResolveWrongOS; }

            try
            {
                // Candidates are tried in this order and the first that exists wins; RunProcess
                // starts the .dll builds through dotnet.
                var dir = Directory.GetCurrentDirectory();
                aaCommServerFile = Path.Combine(dir, "AACommServer.exe");
                if (!File.Exists(aaCommServerFile)) { aaCommServerFile = Path.Combine(dir, "AACommServerNetConsole.exe"); }
                if (!File.Exists(aaCommServerFile)) { aaCommServerFile = Path.Combine(dir, "AACommServerNetAvalonia.exe"); }
                if (!File.Exists(aaCommServerFile)) { aaCommServerFile = Path.Combine(dir, "AACommServerNetConsole.dll"); }
                if (!File.Exists(aaCommServerFile)) { aaCommServerFile = Path.Combine(dir, "AACommServerNetAvalonia.dll"); }
                if (!File.Exists(aaCommServerFile))
                {
                    var cr = LocateAACommServer(out aaCommServerFile);
                    if (cr != ConnectResult.Success) { return cr; }
                }

                var result = RunProcess(aaCommServerFile);

                return result;
            }
            catch
            {
                return ConnectResult.AACS_ProcessStartException;
            }
        }

        private static ConnectResult LocateAACommServer(out string aacsName)
        {
            aacsName = "AACommServer.exe";
            return ConnectResult.AACS_ResolveWrongOS;
        }
        private static ConnectResult RunProcess(string aaCommServerFile)
        {
            try
            {
                if (!File.Exists(aaCommServerFile)) { return ConnectResult.AACS_FileMissing; }

                var isWinPlatform = Environment.OSVersion.Platform == PlatformID.Win32NT;

                ProcessStartInfo psi;
                // Files ending in .exe, in any letter case, are started directly. Any other file
                // is passed as the argument to dotnet, with its own folder as the working
                // directory, and gets no console window outside Windows.
                if (aaCommServerFile.ToLower().EndsWith(".exe"))
                {
                    psi = new ProcessStartInfo { FileName = aaCommServerFile };
                }
                else
                {
                    psi = new ProcessStartInfo
                    {
                        FileName = "dotnet",
                        Arguments = "\"" + aaCommServerFile + "\"",
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(aaCommServerFile),
                        CreateNoWindow = !isWinPlatform,
                    };
                }

                var process = new Process { StartInfo = psi };
                // Disposing the Process object only releases the handle; the started server keeps
                // running.
                using (process)
                {
                    if (!process.Start()) { return ConnectResult.AACS_ProcessStartFail; }
                }

                // Gives the new process time to open its port before the first probe; the wait is
                // longer outside Windows.
                Thread.Sleep(isWinPlatform ? 500 : 1000);

                // Each probe waits up to its timeout, so a server that is slow to listen gets
                // about 12.1 seconds in all. A refused connection ends a probe at once, and the
                // next probe follows straight away.
                var intervals = new int[] { 100, 500, 1500, 3000, 7000 };

                foreach (var interval in intervals)
                {
                    if (TrySocketConnection(interval) == ConnectResult.Success) { return ConnectResult.Success; }
                }

                return ConnectResult.AACS_SocketConnectFail;
            }
            catch
            {
                return ConnectResult.AACS_ProcessStartException;
            }
        }
        private static ConnectResult TrySocketConnection(int timeoutMs)
        {
            try
            {
                // The socket is closed on return, so this only checks that something accepts
                // connections on the server's address and port.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // The wait handle signals when the connect attempt completes, whether it
                    // succeeded or was refused, so Connected decides between the two; no signal
                    // within the timeout means no answer at all.
                    if (!socket.BeginConnect(CommCommons.SocketIP, CommCommons.GetOS_SpecificSocketPort(), null, null).AsyncWaitHandle.WaitOne(timeoutMs, true))
                    {
                        return ConnectResult.AACS_SocketConnectTimeout;
                    }
                    return socket.Connected ? ConnectResult.Success : ConnectResult.AACS_SocketConnectFail;
                }
            }
            catch
            {
                return ConnectResult.AACS_SocketConnectException;
            }
        }
    }

    internal static class AboutReader
    {
        private class AttributeData
        {
            public string Name { get; set; }
            /// <summary>
            /// Width of the field in the packed attribute integer, parsed from the header; 0 when
            /// the text is not a byte.
            /// </summary>
            public byte NumberOfBits { get; set; }
        }

        public const string AppDataPath = "ApplicationData";
        public const string CtrlrMsgList = "ControllerMessagesList.xml";
        public const string CategoryNameStr = "CategoryName";
        public const string CategoryCanStr = "CategoryMemberCanCode";

        public static ConnectResult ReadAboutData(CommAPI api)
        {
            var myDocPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The file path becomes <Documents>/PCSuite/ApplicationData/<product type>/<firmware
            // version>/ControllerMessagesList.xml, one file per firmware version.
            var saveFileDir = $"{myDocPath}/PCSuite/{AppDataPath}/{api.IdentityContainer.ProductType}";
            var pcSuiteAppDatFilesDir = saveFileDir + "/" + api.IdentityContainer.Versions.FirmwareVersionStr;
            var msgListFile = pcSuiteAppDatFilesDir + "/ControllerMessagesList.xml";
            XmlTextWriter _MessagesFile = null;

            try
            {
                // The old file is removed before the request, so a failed read leaves no stale
                // list behind.
                if (File.Exists(msgListFile)) { File.Delete(msgListFile); }
                if (!Directory.Exists(saveFileDir)) { Directory.CreateDirectory(saveFileDir); }
                if (!Directory.Exists(pcSuiteAppDatFilesDir)) { Directory.CreateDirectory(pcSuiteAppDatFilesDir); }

                var repMsg = api.SendReceive(new AACommMessage("AAbout"));
                if (repMsg.IsError) { return ConnectResult.InvalidAboutReply; }

                var qerResp = repMsg.MsgReceived.Split(';');
                // Segment 1 holds the column names, segment 3 the attribute field headers and the
                // second-to-last segment the categories, so a reply with fewer than four segments
                // cannot be parsed.
                if (qerResp.Length < 4) { return ConnectResult.InvalidAboutReply; }

                var messageSegments = qerResp[1].Split(',');

                _MessagesFile = new XmlTextWriter(msgListFile, null);
                _MessagesFile.WriteStartDocument();
                _MessagesFile.WriteWhitespace("\r\n");
                _MessagesFile.WriteStartElement("ControllerCommand");

                List<AttributeData> attributes = GetAttributesHeaders(qerResp[3]);

                var categoriesStr = qerResp[qerResp.Length - 2];
                GetCategories(categoriesStr, _MessagesFile);

                // The whole semicolon split is passed in as the rows and the column names as the
                // header; WriteMessages finds the parameter rows inside it by their marker
                // segments.
                WriteMessages(qerResp, messageSegments, attributes, _MessagesFile);

                _MessagesFile.WriteWhitespace("\r\n");
                _MessagesFile.WriteEndElement();
                _MessagesFile.WriteEndDocument();

                return ConnectResult.Success;
            }
            catch
            {
                // Removes the partial file and its version directory. Directory.Delete without
                // recursion removes only an empty directory, and any failure here is ignored, so
                // FailAboutData is still returned.
                try
                {
                    if (File.Exists(msgListFile)) { File.Delete(msgListFile); }
                    var saveFileDirectory = Path.GetDirectoryName(msgListFile);
                    if (Directory.Exists(saveFileDirectory)) { Directory.Delete(saveFileDirectory); }
                }
                catch { }

                return ConnectResult.FailAboutData;
            }
            finally { if (_MessagesFile != null) { _MessagesFile.Close(); } }
        }

        /// <summary>
        /// The header alternates a name and a bit width, e.g. "bRW,2,Reserved,3,bType,4" gives bRW
        /// with 2 bits, Reserved with 3 and bType with 4; a trailing name without a width is
        /// dropped.
        /// </summary>
        private static List<AttributeData> GetAttributesHeaders(string attributesStr)
        {
            var attrHeaderSegments = attributesStr.Split(',');
            var attributesHeader = new List<AttributeData>();
            AttributeData attributeData = null;
            foreach (var attrHeader in attrHeaderSegments)
            {
                if (attributeData == null) { attributeData = new AttributeData { Name = attrHeader }; }
                else
                {
                    Byte.TryParse(attrHeader, out var sizeInBits);
                    attributeData.NumberOfBits = sizeInBits;
                    attributesHeader.Add(attributeData);
                    attributeData = null;
                }
            }
            return attributesHeader;
        }

        private static void GetCategories(string categoriesStr, XmlTextWriter _MessagesFile)
        {
            // The list is flat, with each name followed by its integer CAN codes; e.g.
            // "Motion,1,2,IO,5" gives Motion with codes 1 and 2, and IO with code 5.
            var categoriesSegments = categoriesStr.Split(',');
            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteStartElement("ControllerCommandCategoriesList");
            for (int i = 0; i < categoriesSegments.Length; i++)
            {
                var categoryName = categoriesSegments[i];

                _MessagesFile.WriteWhitespace("\r\n\t\t");
                _MessagesFile.WriteStartElement("Category");

                _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                _MessagesFile.WriteStartElement(CategoryNameStr);
                _MessagesFile.WriteString(categoryName);
                _MessagesFile.WriteEndElement();

                // Moves past the name to its codes.
                i++;
                for (; i < categoriesSegments.Length; i++)
                {
                    if (Int32.TryParse(categoriesSegments[i], out _))
                    {
                        _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                        _MessagesFile.WriteStartElement(CategoryCanStr);
                        _MessagesFile.WriteString(categoriesSegments[i]);
                        _MessagesFile.WriteEndElement();

                    }
                    else
                    {
                        _MessagesFile.WriteWhitespace("\r\n\t\t");
                        _MessagesFile.WriteEndElement(); //Close Category
                        // Steps back onto the non-numeric name, so the outer loop's increment
                        // lands on it and opens the next category.
                        i--;
                        break;
                    }
                }
            }
            // The last category's codes run to the end of the list, so the loop never closes it;
            // it is closed here, before the list element.
            _MessagesFile.WriteWhitespace("\r\n\t\t");
            _MessagesFile.WriteEndElement();//Close Category
            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteEndElement();//Close Categeories
        }

        private static void WriteMessages(string[] messageSegments, string[] parametersHeader, List<AttributeData> attributesHeader, XmlTextWriter _MessagesFile)
        {
            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteStartElement("MessagesList");

            var i = 0;
            for (; i < messageSegments.Length; i++)
            {
                // Rows start after the segment that reads exactly "Parameter Table" and stop at
                // "Parameter Groups" or at the end of the reply.
                if (messageSegments[i] == "Parameter Table") { break; }
            }
            i++;
            for (; i < messageSegments.Length; i++)
            {
                if (messageSegments[i] == "Parameter Groups") { break; }

                var parameters = messageSegments[i].Split(',');

                // Every row must have exactly one field per column name; otherwise the exception
                // aborts the whole file.
                if (parameters.Length != parametersHeader.Length)
                {
                    throw new Exception($"Not enough data was found for message: {messageSegments[i]} (expected: {parametersHeader.Length}, actual: {parameters.Length}");
                }

                _MessagesFile.WriteWhitespace("\r\n\t\t");
                _MessagesFile.WriteStartElement("Message");
                for (int j = 0; j < parameters.Length; j++)
                {
                    // The Attributes column is a packed integer that is expanded into one element
                    // per named field; every other column becomes an element named after its
                    // header.
                    if (parametersHeader[j] == "Attributes") { WriteAttributes(parameters[j], attributesHeader, _MessagesFile); }
                    else
                    {
                        _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                        _MessagesFile.WriteStartElement(parametersHeader[j]);
                        _MessagesFile.WriteString(parameters[j]);
                        _MessagesFile.WriteEndElement();
                    }
                }
                _MessagesFile.WriteWhitespace("\r\n\t\t");
                _MessagesFile.WriteEndElement();
            }

            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteEndElement();
        }

        private static void WriteAttributes(string attributesStr, List<AttributeData> attributesHeader, XmlTextWriter _MessagesFile)
        {
            if (!Int32.TryParse(attributesStr, out var attributes))
            {
                throw new Exception("Invalid 'attribute' data");
            }

            // Reserved fields are not written, but startBit still advances past their bits. With
            // RW at 2 bits, Reserved at 3, Type at 4 and a value of 133: RW = 133 & 3 = 1, then
            // Type = (133 & 480) >> 5 = 4.
            byte startBit = 0;
            foreach (var attributeHeader in attributesHeader)
            {
                if (!attributeHeader.Name.ToUpper().Contains("RESERVED"))
                {
                    // The leading b of the header name is dropped from the element name, e.g.
                    // bType becomes Type.
                    var attName = attributeHeader.Name.TrimStart('b');
                    _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                    _MessagesFile.WriteStartElement(attName);
                    var bitMask = GetBitMask(startBit, attributeHeader.NumberOfBits);
                    var tmpAtt = (attributes & bitMask) >> startBit;
                    _MessagesFile.WriteString(tmpAtt.ToString());
                    startBit += attributeHeader.NumberOfBits;
                    _MessagesFile.WriteEndElement();
                }
                else
                    startBit += attributeHeader.NumberOfBits;
            }
        }

        private static int GetBitMask(int startBit, int numberOfBits)
        {
            // For example, startBit 2 with 4 bits gives (1 << 4) - 1 = 15, shifted left to 60.
            return ((1 << numberOfBits) - 1) << startBit;
        }
    }
}
