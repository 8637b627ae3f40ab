/*
 * Asks the controller for its "AAbout" description and turns the ';'-separated reply into
 * ControllerMessagesList.xml, stored under the user's documents folder in a folder per product
 * type and firmware version. ReadAboutData drives the whole run: it opens one XmlTextWriter held
 * in a field and writes the root element. It then calls GetAtributesHeaders, GetCategories and
 * WriteMessages in that order, because WriteMessages reads the column and attribute headers stored
 * before it. An exception in these steps returns FailAboutData after the partial file is closed
 * and deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
	internal class AboutReader
	{
		#region Member Variables
		public const string AppDataPath = @"ApplicationData"; 
		#endregion
		/// <summary>
		/// Name and bit width of one field packed into a message's Attributes value; list order
		/// gives the bit position, starting at bit 0.
		/// </summary>
		private class AtributeData
		{
			public string Name { get; set; }
			public byte NumberOfBits { get; set; }
		}

		/// <summary>
		/// Column names from reply segment 1; each message row must have exactly this many
		/// comma-separated values, and the names become the child element names of each Message.
		/// </summary>
		private string[] _ParametersHeader;
		private List<AtributeData> _AttributesHeader;
		private string _MessagesFilePath;
		private XmlTextWriter _MessagesFile;
		public const string CtrlrMsgList = @"ControllerMessagesList.xml";
		public const string CategoryNameStr = "CategoryName";
		public const string CategoryCanStr = "CategoryMemberCanCode";

		public ConnectResult ReadAboutData(CommAPI api)
		{
			var aacDataPath = string.Format(@"{0}/{1}/{2}/{3}",
				Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				 CommCommons.DocsAppFolder, AppDataPath, api.IdentityContainer.ProductType);
			var xmlDataPath = aacDataPath + "/" + api.IdentityContainer.FirmwareVersionStr;
			_MessagesFilePath = xmlDataPath + "/" + CtrlrMsgList;
			try
			{
				// An old list for the same firmware is deleted first, so a failed read leaves no
				// stale file behind.
				if(File.Exists(_MessagesFilePath))
					File.Delete(_MessagesFilePath);
				if(!Directory.Exists(aacDataPath))
					Directory.CreateDirectory(aacDataPath);
				if (!Directory.Exists(xmlDataPath))
					Directory.CreateDirectory(xmlDataPath);
				var aboutReply = api.SendReceive(new SyvaZoMessage("AAbout"));
				if (aboutReply.IsError)
					return ConnectResult.InvalidAboutReply;
				// The reply needs at least four segments: segment 1 holds the column names and
				// segment 3 the attribute widths, while categories come from the second-to-last
				// segment.
				var aboutCommands = aboutReply.MsgReceived.Split(';');
				if (aboutCommands.Length < 4)
					return ConnectResult.InvalidAboutReply;
				_ParametersHeader = aboutCommands[1].Split(',');
				_MessagesFile = new XmlTextWriter(_MessagesFilePath, null);
				_MessagesFile.WriteStartDocument();
				_MessagesFile.WriteWhitespace("\r\n");
				_MessagesFile.WriteStartElement("ControllerCommand");
				GetAtributesHeaders(aboutCommands[3]);
				GetCategories(aboutCommands[aboutCommands.Length - 2]);
				WriteMessages(aboutCommands);
				_MessagesFile.WriteWhitespace("\r\n");
				_MessagesFile.WriteEndElement();
				_MessagesFile.WriteEndDocument();
				_MessagesFile.Close();
				return ConnectResult.Success;
			}
			catch
			{
				// The writer is closed before the file is deleted; Directory.Delete without
				// recursion removes the firmware folder only if it is empty, and any error here is
				// swallowed so FailAboutData is still returned.
				if (_MessagesFile != null)
					_MessagesFile.Close();
				try
				{
					if(File.Exists(_MessagesFilePath))
						File.Delete(_MessagesFilePath);
					var curDir = Path.GetDirectoryName(_MessagesFilePath);
					if (Directory.Exists(curDir))
						Directory.Delete(curDir);
				}
				catch{}
				return ConnectResult.FailAboutData;
			}
		}

		/// <summary>
		/// Reads "name,bits" pairs, e.g. "bEnable,1,Reserved,2,bMode,3" gives three fields of 1, 2
		/// and 3 bits. A width that does not parse as a byte becomes 0, and a trailing name without
		/// a width is dropped.
		/// </summary>
		private void GetAtributesHeaders(string atributsStr)
		{
			var data = atributsStr.Split(',');
			_AttributesHeader = new List<AtributeData>();
			AtributeData currAtribute = null;
			foreach (var part in data)
			{
				if (currAtribute == null)
					currAtribute = new AtributeData { Name = part };
				else
				{
					byte nbrBits;
					byte.TryParse(part, out nbrBits);
					currAtribute.NumberOfBits = nbrBits;
					_AttributesHeader.Add(currAtribute);
					currAtribute = null;
				}
			}
		}

		/// <summary>
		/// The segment is a category name followed by its numeric codes, then the next name; any
		/// value that is not an int starts a new category. Example "Motion,1,2,IO,5": Motion gets 1
		/// and 2, then "IO" closes Motion and i-- lets the outer loop start IO from that same
		/// value.
		/// </summary>
		private void GetCategories(string categoriesStr)
		{
			var data = categoriesStr.Split(',');
			_MessagesFile.WriteWhitespace("\r\n\t");
			_MessagesFile.WriteStartElement("ControllerCommandCategoriesList");

			for (int i = 0; i < data.Length; i++)
			{
				var name = data[i];
				_MessagesFile.WriteWhitespace("\r\n\t\t");
				_MessagesFile.WriteStartElement("Category");
				_MessagesFile.WriteWhitespace("\r\n\t\t\t");
				_MessagesFile.WriteStartElement(CategoryNameStr);
				_MessagesFile.WriteString(name);
				_MessagesFile.WriteEndElement();
				i++;
				for (; i < data.Length; i++)
				{
					int result;
					if (int.TryParse(data[i], out result))
					{
						_MessagesFile.WriteWhitespace("\r\n\t\t\t");
						_MessagesFile.WriteStartElement(CategoryCanStr);
						_MessagesFile.WriteString(data[i]);
						_MessagesFile.WriteEndElement();
					}
					else
					{
						_MessagesFile.WriteWhitespace("\r\n\t\t");
						_MessagesFile.WriteEndElement();
						i--;
						break;
					}
				}
			}
			// The loops leave the last Category open, so this closes it before the list element is
			// closed.
			_MessagesFile.WriteWhitespace("\r\n\t\t");
			_MessagesFile.WriteEndElement();
			_MessagesFile.WriteWhitespace("\r\n\t");
			_MessagesFile.WriteEndElement();
		}

		/// <summary>
		/// Rows are the segments after "Parameter Table" up to "Parameter Groups" or the end; if
		/// "Parameter Table" is absent, i passes the end and the list stays empty. A row whose
		/// value count differs from the header throws, which ReadAboutData turns into
		/// FailAboutData.
		/// </summary>
		private void WriteMessages(string[] messageSegments)
		{
			_MessagesFile.WriteWhitespace("\r\n\t");
			_MessagesFile.WriteStartElement("MessagesList");
			var i = 0;
			for (; i < messageSegments.Length; i++)
				if (messageSegments[i] == "Parameter Table")
					break;
			i++;
			for (; i < messageSegments.Length; i++)
			{
				if (messageSegments[i] == "Parameter Groups")
					break;
				var currentMessageData = messageSegments[i].Split(',');
				if (currentMessageData.Length != _ParametersHeader.Length)
					throw new Exception(string.Format(@"Not enough data was found for message: {0} (expected: {1}, actual: {2}", messageSegments[i], _ParametersHeader.Length, currentMessageData.Length));
				_MessagesFile.WriteWhitespace("\r\n\t\t");
				_MessagesFile.WriteStartElement("Message");
				for (int j = 0; j < currentMessageData.Length; j++)
				{
					// The Attributes column expands into one element per field instead of a single
					// element.
					if (_ParametersHeader[j]== @"Attributes")
						WriteAttributes(currentMessageData[j]);
					else
					{
						_MessagesFile.WriteWhitespace("\r\n\t\t\t");
						_MessagesFile.WriteStartElement(_ParametersHeader[j]);
						_MessagesFile.WriteString(currentMessageData[j]);
						_MessagesFile.WriteEndElement();
					}
				}
				_MessagesFile.WriteWhitespace("\r\n\t\t");
				_MessagesFile.WriteEndElement();
			}
			_MessagesFile.WriteWhitespace("\r\n\t");
			_MessagesFile.WriteEndElement();
		}

		/// <summary>
		/// Example with the fields above and value 41 (binary 101001): Enable = 41 &amp; 1 = 1;
		/// Reserved moves bitIndex to 3; Mode mask is 7&lt;&lt;3 = 56, 41 &amp; 56 = 40, shifted
		/// right by 3 gives 5. A value that is not an int throws.
		/// </summary>
		private void WriteAttributes(string attributesStr)
		{
			int attributes;
			if (!int.TryParse(attributesStr, out attributes))
				throw new Exception(@"Invalid 'attribute' data");
			byte bitIndex = 0;
			foreach (var atribute in _AttributesHeader)
			{
				// Reserved fields are not written, but bitIndex still advances past their bits so
				// later fields read the right bits.
				if (!atribute.Name.ToUpper().Contains(@"RESERVED"))
				{
					// TrimStart removes every leading 'b', so "bEnable" becomes "Enable".
					var reducedString = atribute.Name.TrimStart('b');
					_MessagesFile.WriteWhitespace("\r\n\t\t\t");
					_MessagesFile.WriteStartElement(reducedString);
					var currentMask = GetBitMask(bitIndex, atribute.NumberOfBits);
					var atributeValue = (attributes & currentMask) >> bitIndex;
					_MessagesFile.WriteString(atributeValue.ToString());
					bitIndex += atribute.NumberOfBits;
					_MessagesFile.WriteEndElement();
				}
				else
					bitIndex += atribute.NumberOfBits;
			}
		}

		private static int GetBitMask(int startBit, int numberOfBits)
		{
			// E.g. startBit 3 with 2 bits: (1<<2)-1 = 3, shifted left by 3 gives 24 (binary
			// 11000).
			return ((1 << numberOfBits) - 1) << startBit;
		}

	}
}
