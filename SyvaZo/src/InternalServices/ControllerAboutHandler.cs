/*
 * Builds an XML list of controller commands from the controller's reply to "AAbout". Start works
 * out a folder for each product and firmware version under the user's Personal folder. It deletes
 * any existing list file, creates the folders, and sends the request with AboutMessageReceived as
 * the reply callback. The callback splits the reply on ';' and fills the parameter and attribute
 * headers. It then writes categories and messages through the shared _MessagesFile writer. The
 * handled outcomes report through the work-ended handler, with "" on success and error text
 * otherwise. After a failure, HandleError removes the partial file and the firmware folder.
 */
using SyvaZo.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SyvaZo.InternalServices
{
    internal class ControllerAboutHandler
    {
        /// <summary>
        /// One packed attribute field, built from a name,bits pair in the attribute header.
        /// </summary>
        class AtributeData
        {
            public string Name;
            public byte NumberOfBits;
        }

        /// <summary>
        /// These are path pieces, the output file name, and XML element names used in the category
        /// list.
        /// </summary>
        internal const string AppDataPath = @"ApplicationData";
        internal const string CtrlrMsgList = @"ControllerMessagesList.xml";
        internal const string CategoryNameStr = @"CategoryName";
        internal const string CategoryCanStr = @"CategoryMemberCanCode";

        /// <summary>
        /// These fields are set up across Start and the reply callback and are shared by the
        /// writing methods.
        /// </summary>
        Action<string> _WorkEndedEventHandler;
        string[] _ParametersHeader;
        List<AtributeData> _AtributesHeader;
        string _MessagesFilePath;
        XmlTextWriter _MessagesFile;

        public void Start(CommAPI api, Action<string> workEndedEventHandler)
        {
            _WorkEndedEventHandler = workEndedEventHandler;
            // The resulting file is
            // Personal/PCSuite/ApplicationData/<ProductType>/<FirmwareVersionStr>/ControllerMessagesList.xml.
            var appDataPath = string.Format("{0}/{1}/{2}/{3}",
                                            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                            "PCSuite",
                                            AppDataPath,
                                            api.IdentityContainer.ProductType);
            var firmwareVersionPath = appDataPath + "/" + api.IdentityContainer.Versions.FirmwareVersionStr;

            _MessagesFilePath = firmwareVersionPath + "/" + CtrlrMsgList;
            try
            {
                // The old list is deleted first, so a run that fails leaves no outdated file
                // behind.
                if (File.Exists(_MessagesFilePath))
                {
                    File.Delete(_MessagesFilePath);
                }
                if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }
                if (!Directory.Exists(firmwareVersionPath))
                {
                    Directory.CreateDirectory(firmwareVersionPath);
                }
            }
            catch (Exception ex)
            {
                // The IO error is reported from a newly started task, so the handler does not run
                // inside Start. No request is sent.
                new System.Threading.Tasks.Task(() =>
                    {
                        workEndedEventHandler?.Invoke("IO exception: " + ex.Message);
                    }).Start();
                return;
            }

            api.Send(new SyvaZoMessage(AboutMessageReceived, @"AAbout"));
        }

        void AboutMessageReceived(object sender, AACommEventArgs e)
        {
            char[] aesAep_delimitersArr = { ';' };
            // Segments used from the reply: [1] is the parameter column header, [3] is the
            // attribute header, and the second-to-last segment holds the categories. The messages
            // lie between the "Parameter Table" and "Parameter Groups" segments.
            var messageSegments = e.MsgReceived.Split(aesAep_delimitersArr);
            if (messageSegments.Length < 4)
            {
                HandleError(string.Format("Invalid number of About data ';' segments ({0} < 4)", messageSegments.Length));
                return;
            }

            char[] charArr = { ',' };
            _ParametersHeader = messageSegments[1].Split(charArr);

            // A null encoding makes XmlTextWriter write UTF-8.
            _MessagesFile = new XmlTextWriter(_MessagesFilePath, null);
            _MessagesFile.WriteStartDocument();
            _MessagesFile.WriteWhitespace("\r\n");
            _MessagesFile.WriteStartElement("ControllerCommand");
            try
            {
                // The attribute header must be parsed before WriteMessages, because
                // ParseAttributes reads _AtributesHeader for each message row.
                GetAtributesHeaders(messageSegments[3]);
                GetCategories(messageSegments[messageSegments.Length - 2]);
                WriteMessages(messageSegments);
            }
            catch (Exception ex)
            {
                // HandleError closes the writer and deletes the partial file.
                HandleError("Failed parsing About data: " + ex.Message);
                return;
            }

            // The root element and the document are closed only when every section was written
            // without an error.
            _MessagesFile.WriteWhitespace("\r\n");
            _MessagesFile.WriteEndElement();
            _MessagesFile.WriteEndDocument();
            _MessagesFile.Close();
            _WorkEndedEventHandler?.Invoke("");
        }

        void GetAtributesHeaders(string atributsStr)
        {
            char[] charArr = { ',' };
            var atributeSegments = atributsStr.Split(charArr);
            _AtributesHeader = new List<AtributeData>();
            AtributeData ad = null;
            foreach (var str in atributeSegments)
            {
                // Entries alternate between name and bit count, so "bMode,2,Reserved,3" gives two
                // fields. A count that cannot be parsed becomes 0, and a trailing name with no
                // count is dropped.
                if (ad == null)
                {
                    ad = new AtributeData { Name = str };
                }
                else
                {
                    byte numOfBits;
                    byte.TryParse(str, out numOfBits);
                    ad.NumberOfBits = numOfBits;
                    _AtributesHeader.Add(ad);
                    ad = null;
                }
            }
        }

        /// <summary>
        /// Each category is a name followed by numeric CAN codes. For example, "Motion,10,11,IO,20"
        /// gives Motion with codes 10 and 11, and IO with code 20.
        /// </summary>
        void GetCategories(string categoriesStr)
        {
            char[] charArr = { ',' };
            var categorySegments = categoriesStr.Split(charArr);

            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteStartElement("ControllerCommandCategoriesList");
            for (int i = 0; i < categorySegments.Length; i++)
            {
                var categoryName = categorySegments[i];
                _MessagesFile.WriteWhitespace("\r\n\t\t");
                _MessagesFile.WriteStartElement("Category");

                _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                _MessagesFile.WriteStartElement(CategoryNameStr);
                _MessagesFile.WriteString(categoryName);
                _MessagesFile.WriteEndElement();

                // Moves from the name to its first code.
                i++;
                for (; i < categorySegments.Length; i++)
                {
                    int num;
                    if (int.TryParse(categorySegments[i], out num))
                    {
                        _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                        _MessagesFile.WriteStartElement(CategoryCanStr);
                        _MessagesFile.WriteString(categorySegments[i]);
                        _MessagesFile.WriteEndElement();
                    }
                    else
                    {
                        // A non-numeric entry starts the next category. The current one is closed,
                        // and i steps back so that the outer loop's i++ lands on the new name.
                        _MessagesFile.WriteWhitespace("\r\n\t\t");
                        _MessagesFile.WriteEndElement();
                        i--;
                        break;
                    }
                }
            }
            // The last category is still open when the loops end, because only a new name closes
            // one. This closes it, and the next pair closes the list.
            _MessagesFile.WriteWhitespace("\r\n\t\t");
            _MessagesFile.WriteEndElement();
            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteEndElement();
        }

        void WriteMessages(string[] messageSegments)
        {
            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteStartElement("MessagesList");

            // Finds the "Parameter Table" marker. If it is missing, index passes the end and no
            // messages are written.
            int index = 0;
            for (; index < messageSegments.Length; index++)
            {
                if (messageSegments[index] == "Parameter Table")
                {
                    break;
                }
            }
            index++;

            for (; index < messageSegments.Length; index++)
            {
                if (messageSegments[index] == "Parameter Groups")
                {
                    break;
                }

                char[] charArr = { ',' };
                var parametersSegments = messageSegments[index].Split(charArr);
                // Each message row must have exactly one value per parameter header column.
                if (parametersSegments.Length != _ParametersHeader.Length)
                    throw new Exception(string.Format("Not enough data was found for message: {0} (expected: {1}, actual: {2}",
                        messageSegments[index], _ParametersHeader.Length, parametersSegments.Length));

                _MessagesFile.WriteWhitespace("\r\n\t\t");
                _MessagesFile.WriteStartElement("Message");
                for (int i = 0; i < parametersSegments.Length; i++)
                {
                    // The "Attributes" column is split into one element per field instead of being
                    // written as a single value.
                    if (_ParametersHeader[i] == "Attributes")
                    {
                        ParseAttributes(parametersSegments[i]);
                        continue;
                    }
                    _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                    // Header column names are used directly as XML element names.
                    _MessagesFile.WriteStartElement(_ParametersHeader[i]);
                    _MessagesFile.WriteString(parametersSegments[i]);
                    _MessagesFile.WriteEndElement();
                }
                _MessagesFile.WriteWhitespace("\r\n\t\t");
                _MessagesFile.WriteEndElement();
            }

            _MessagesFile.WriteWhitespace("\r\n\t");
            _MessagesFile.WriteEndElement();
        }

        void ParseAttributes(string attributsStr)
        {
            int attrValue;
            if (!int.TryParse(attributsStr, out attrValue))
            {
                throw new Exception("Invalid 'attribute' data");
            }
            // Fields are packed from bit 0 upward in header order, and this counts the bits
            // already used.
            byte atrAccumulatedBits = 0;

            foreach (var ad in _AtributesHeader)
            {
                // Reserved fields are not written, but their bits still count toward the
                // offset of the later fields.
                if (ad.Name.ToUpper().Contains("RESERVED"))
                {
                    atrAccumulatedBits += ad.NumberOfBits;
                    continue;
                }

                char[] charArr = { 'b' };
                var adName = ad.Name.TrimStart(charArr);

                _MessagesFile.WriteWhitespace("\r\n\t\t\t");
                _MessagesFile.WriteStartElement(adName);
                // Builds a mask of NumberOfBits ones; a width of 3 gives 1 + 2 + 4 = 7.
                byte atrMask = 1;
                for (int i = 1; i < ad.NumberOfBits; i++)
                {
                    atrMask += (byte)Math.Pow(2, i);
                }
                int atrIterator;
                // Example: value 13 (1101b), one bit already used, width 2. The mask is 3 << 1 =
                // 6, 13 & 6 = 4, and 4 >> 1 gives 2.
                atrIterator = atrMask << atrAccumulatedBits;
                int value;
                value = attrValue & atrIterator;
                value >>= atrAccumulatedBits;
                _MessagesFile.WriteString(value.ToString());
                atrAccumulatedBits += ad.NumberOfBits;
                _MessagesFile.WriteEndElement();
            }
        }

        void HandleError(string error)
        {
            // The writer is closed before deletion so that the file is no longer held open.
            _MessagesFile?.Close();
            try
            {
                if (File.Exists(_MessagesFilePath))
                {
                    File.Delete(_MessagesFilePath);
                }
                var firmwareVersionPath = Path.GetDirectoryName(_MessagesFilePath);
                if (Directory.Exists(firmwareVersionPath))
                {
                    // A non-recursive Directory.Delete only removes an empty folder. If it fails,
                    // the catch below swallows the exception.
                    Directory.Delete(firmwareVersionPath);
                }
            }
            catch (Exception)
            {
                //Can only try to delete faulty files and do nothing if can't.
            }

            // The error text goes to the same handler that receives "" on success.
            _WorkEndedEventHandler?.Invoke(error);
        }
    }
}
