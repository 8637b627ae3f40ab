/*
 * Sends the "AAbout" request through CommAPI and turns the reply into ControllerMessagesList.xml
 * under the user's personal folder, in a separate folder for each product type and firmware
 * version. ReadAboutData splits the reply on ';' and drives one XmlTextWriter through
 * GetCategories and then WriteMessages. The attribute layout from GetAttributesHeaders is passed
 * down to WriteAttributes, which uses GetBitMask to unpack each message's packed integer into
 * named fields. The class holds only constants, so each call passes the writer and the parsed
 * headers explicitly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Reads AAbout data and saves into user's My Docs folder
    /// </summary>
    internal static class AboutReader
    {
        /// <summary>
        /// Holds name of child folder for AAbout data
        /// </summary>
        public const string AppDataPath = "ApplicationData";

        /// <summary>
        /// Holds name of XML file representing controller messages
        /// </summary>
        public const string CtrlrMsgList = "ControllerMessagesList.xml";

        /// <summary>
        /// Holds name of category name
        /// </summary>
        public const string CategoryNameStr = "CategoryName";

        /// <summary>
        /// Holds name of category member
        /// </summary>
        public const string CategoryCanStr = "CategoryMemberCanCode";

        /// <summary>
        /// Reads AAbout dataand saves into files
        /// </summary>
        /// <param name="productType">Identifier of controller type</param>
        /// <param name="fwVer">Controller firmware version</param>
        /// <returns></returns>
        public static ConnectResult ReadAboutData(CommAPI api, int productType, string fwVer)
        {
            // The folder is Personal/PCSuite/ApplicationData/<productType>, and fwVer is a
            // subfolder of it.
            string xmlRoot = string.Format("{0}/{1}/{2}/{3}",
                                           Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                           CommCommons.DocsAppFolder,
                                           AppDataPath,
                                           productType);
            string fwRoot = xmlRoot + '/' + fwVer;
            string xmlPath = fwRoot + '/' + CtrlrMsgList;

            XmlTextWriter writer = null;
            try {
                // Check / create base directory
                if (File.Exists(xmlPath)) {
                    // An existing list is deleted before the request, so a failed read never
                    // leaves an older file that looks current.
                    File.Delete(xmlPath);
                }
                if (!Directory.Exists(xmlRoot)) {
                    Directory.CreateDirectory(xmlRoot);
                }
                if (!Directory.Exists(fwRoot)) {
                    Directory.CreateDirectory(fwRoot);
                }

                
                // Read AAbout data
                SyvaZoMessage cmd = new SyvaZoMessage("AAbout");
                AACommEventArgs args = api.SendReceive(cmd);
                
                // An error reply returns before any writer exists, so the finally block has
                // nothing to close. Folders created above are left in place.
                if (args.IsError) {
                    return ConnectResult.InvalidAboutReply;
                }

                // Check AAbout reply
                string[] reply = args.MsgReceived.Split(new[] { ';' });
                // Segments 1 and 3 and the next-to-last segment are read below. With exactly four
                // segments, the categories come from segment 2.
                if (reply.Length < 4) {
                    return ConnectResult.InvalidAboutReply;
                }
                // These comma-separated column headers become element names. Every message row
                // must have the same number of fields.
                string[] dataSegments = reply[1].Split(new[] {','});

                // The file is complete only after the finally block closes the writer.
                writer = new XmlTextWriter(xmlPath, null);
                writer.WriteStartDocument();
                writer.WriteWhitespace("\r\n");
                writer.WriteStartElement("ControllerCommand");

                // Get all "attributes" of messages
                List<AttributeData> attrib = GetAttributesHeaders(reply[3]);

                // Read categories (Name / CAN code)
                GetCategories(reply[reply.Length - 2], writer);

                // Write messages
                WriteMessages(reply, dataSegments, attrib, writer);
                
                writer.WriteWhitespace("\r\n");
                writer.WriteEndElement();
                writer.WriteEndDocument();
                return ConnectResult.Success;
            }
            catch {
                // The writer is closed and set to null here, so the finally block does not close
                // it a second time before the file is deleted.
                try {
                    if (writer != null) {
                        writer.Close();
                        writer = null;
                    }
                    if (File.Exists(xmlPath)) {
                        File.Delete(xmlPath);
                    }
                    string dir = Path.GetDirectoryName(xmlPath);
                    // Directory.Delete without the recursive flag throws if the firmware folder
                    // still holds other files. The empty inner catch swallows that, and the result
                    // is still FailAboutData.
                    if (Directory.Exists(dir)) {
                        Directory.Delete(dir);
                    }
                }
                catch {
                }
                return ConnectResult.FailAboutData;
            }
            finally {
                // This also runs on the success path, where it flushes and closes the completed
                // file.
                if (writer != null) {
                    writer.Close();
                }
            }
        }


        /// <summary>
        /// Attributes header holder
        /// </summary>
        private class AttributeData
        {
            #region [Properties]

            public string Name { get; set; }
            public byte NumberOfBits { get; set; }
            #endregion
        }


        /// <summary>
        /// Collects "attributes" of all the controller messages
        /// (e.g. TILL; VAX; etc. - may change with different firmware versions)
        /// </summary>
        /// <param name="attributesStr"></param>
        /// <returns></returns>
        private static List<AttributeData> GetAttributesHeaders(string attributesStr)
        {
            string[] attrNames = attributesStr.Split(new[] { ',' });
            List<AttributeData> attrList = new List<AttributeData>();
            AttributeData data = null;
            // The values alternate as name and bit count. A trailing name with no count is never
            // added.
            foreach (string attr in attrNames) {
                if (data == null) {
                    data = new AttributeData {Name = attr};
                    continue;
                }
                byte num;
                // A count that is not a byte, such as text or a value above 255, leaves num at 0.
                // The field then takes no bits.
                byte.TryParse(attr, out num);
                data.NumberOfBits = num;
                attrList.Add(data);
                data = null;
            }
            return attrList;
        }



        /// <summary>
        /// Gets all the command categories (Servo Tuning, Motion Initiation, etc.)
        /// </summary>
        /// <param name="categoriesStr"></param>
        /// <param name="writer"></param>
        private static void GetCategories(string categoriesStr, XmlTextWriter writer)
        {
            string[] segments = categoriesStr.Split(new[] {','});

            writer.WriteWhitespace("\r\n\t");
            writer.WriteStartElement("ControllerCommandCategoriesList");

            // For "Servo,1,2,Motion,7", Servo gets codes 1 and 2 and Motion gets code 7. A
            // category name that parsed as an integer would be read as a member code instead.
            for(int i = 0; i < segments.Length; i++) {
                string catName = segments[i];
                writer.WriteWhitespace("\r\n\t\t");
                writer.WriteStartElement("Category");
                writer.WriteWhitespace("\r\n\t\t\t");
                writer.WriteStartElement(CategoryNameStr);
                writer.WriteString(catName);
                writer.WriteEndElement();
                // This steps past the name, so the inner loop starts at the first candidate code.
                i++;
                for(; i < segments.Length; i++) {
                    int can;
                    if (int.TryParse(segments[i], out can)) {
                        writer.WriteWhitespace("\r\n\t\t\t");
                        writer.WriteStartElement(CategoryCanStr);
                        writer.WriteString(segments[i]);
                        writer.WriteEndElement();
                        continue;
                    }
                    writer.WriteWhitespace("\r\n\t\t");
                    writer.WriteEndElement();
                    // "Motion" at index 3 ends Servo. Stepping i back to 2 lets the outer loop's
                    // i++ land on 3, the next name.
                    i--;
                    break;
                }
            }
            // The last category is still open when the loops end, even with no codes after it.
            // This closes it and then the list.
            writer.WriteWhitespace("\r\n\t\t");
            writer.WriteEndElement();
            writer.WriteWhitespace("\r\n\t");
            writer.WriteEndElement();

        }


        /// <summary>
        /// Writes controller messages
        /// </summary>
        /// <param name="messageSegments"></param>
        /// <param name="parametersHeader"></param>
        /// <param name="attributesHeader"></param>
        /// <param name="writer"></param>
        private static void WriteMessages(string[] messageSegments, string[] parametersHeader,
                                          List<AttributeData> attributesHeader, XmlTextWriter writer)
        {
            writer.WriteWhitespace("\r\n\t");
            writer.WriteStartElement("MessagesList");

            int i = 0;
            for(; i < messageSegments.Length; i++) {
                if (messageSegments[i] == "Parameter Table") {
                    break;
                }
            }
            // skip headers
            i++;
            // The i++ above skips the "Parameter Table" marker itself. If the marker is missing, i
            // is already past the end, and an empty MessagesList is written.
            for(; i < messageSegments.Length; i++) {
                if (messageSegments[i] == "Parameter Groups") {
                    break;
                }
                string[] lineSegments = messageSegments[i].Split(new[] {','});
                // A mismatch throws, and ReadAboutData turns that into FailAboutData and deletes
                // the partial file.
                if (lineSegments.Length != parametersHeader.Length) {
                    throw new Exception(string.Format("Not enough data was found for message: {0} (expected: {1}, actual: {2}",
                                                      messageSegments[i], parametersHeader.Length, lineSegments.Length));
                }

                writer.WriteWhitespace("\r\n\t\t");
                writer.WriteStartElement("Message");
                for(int j = 0; j < lineSegments.Length; j++) {
                    // The Attributes column becomes one element for each named bit field, not one
                    // element holding the raw number.
                    if (parametersHeader[j] == "Attributes") {
                        WriteAttributes(lineSegments[j], attributesHeader, writer);
                        continue;
                    }
                    writer.WriteWhitespace("\r\n\t\t\t");
                    writer.WriteStartElement(parametersHeader[j]);
                    writer.WriteString(lineSegments[j]);
                    writer.WriteEndElement();
                }
                writer.WriteWhitespace("\r\n\t\t");
                writer.WriteEndElement();
            }
            writer.WriteWhitespace("\r\n\t");
            writer.WriteEndElement();
        }

        /// <summary>
        /// Parses and writes message "attributes"
        /// </summary>
        /// <param name="attributesStr"></param>
        /// <param name="attributesHeader"></param>
        /// <param name="writer"></param>
        private static void WriteAttributes(string attributesStr, List<AttributeData> attributesHeader, XmlTextWriter writer) {
            int iAttr;
            if (!int.TryParse(attributesStr, out iAttr)) {
                throw new Exception("Invalid 'attribute' data");
            }

            // Fields are packed from bit 0 upward in header order, and each field's width comes
            // from its header count.
            byte startBit = 0;
            foreach(AttributeData attr in attributesHeader) {
                // A reserved field writes no element but still takes its bits.
                if (attr.Name.ToUpper().Contains("RESERVED")) {
                    startBit += attr.NumberOfBits;
                    continue;
                }
                // TrimStart removes every leading lowercase 'b', so "bbX" becomes "X".
                string name = attr.Name.TrimStart(new[] {'b'});
                writer.WriteWhitespace("\r\n\t\t\t");
                writer.WriteStartElement(name);
                int bitMask = GetBitMask(startBit, attr.NumberOfBits);
                // With header bA,1,Reserved,2,bC,3 and value 0x1D, A is bit 0, which is 1. The
                // reserved field skips bits 1 and 2. C is (0x1D & 0x38) >> 3, which is 3.
                int attrVal = (iAttr & bitMask) >> startBit;
                writer.WriteString(attrVal.ToString());
                startBit += attr.NumberOfBits;
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns bit mask for given field length and offset
        /// </summary>
        /// <param name="startBit"></param>
        /// <param name="numberOfBits"></param>
        /// <returns></returns>
        private static int GetBitMask(int startBit, int numberOfBits) {
            // startBit 3 with 3 bits gives 7 << 3 = 0x38. A width of 0 gives mask 0, so the field
            // always reads 0.
            return ((1 << numberOfBits) - 1) << startBit;
        }
    }
}
