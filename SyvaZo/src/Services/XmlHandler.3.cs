using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace SyvaZo.Services
{
	/// <summary>
	/// XML handler class, can read and write to xml.
	/// </summary>
	public class XmlHandler
	{
		/// <summary>
		/// The text node to search subNode and data is located at.
		/// </summary>
		public class TextNodeData
		{
			public string NodeName;
			public string NodeText;
		}

		#region Member Variables
		private readonly XmlDocument _XmlDocument;
		private readonly string _XmlFilePath; 
		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="XmlHandler"/> class.
		/// </summary>
		/// <param name="xmlFilePath">The XML file path.</param>
		/// <exception cref="System.Exception">bad XML file!</exception>
		public XmlHandler(string xmlFilePath) {
			// Both an empty path and a path to a missing file are rejected here, so the document
			// is always loaded from an existing file.
			if (String.IsNullOrEmpty(xmlFilePath) || !File.Exists(xmlFilePath))
				throw new Exception(@"bad XML file!");

			_XmlFilePath = xmlFilePath;
			_XmlDocument = new XmlDocument();
			// Setting the resolver to null stops the parser from fetching external DTDs or
			// entities while loading.
			_XmlDocument.XmlResolver = null;

			using (StreamReader str = new StreamReader(xmlFilePath)) { 
				_XmlDocument.LoadXml(str.ReadToEnd()); }
		}

        /// <summary>
        /// Reads all subnodes text nodes (node with text) in Xml file to
        /// a list of TextNodeData objects.
        /// </summary>
        /// <param name="nodeToSearch">The node to search subnodes at.</param>
        /// <returns></returns>
        public List<List<TextNodeData>> ReadSubNodesTextNodes(string nodeToSearch) {
			var outputList = new List<List<TextNodeData>>();

			try {
				XmlNodeList messageList = _XmlDocument.SelectNodes(nodeToSearch);

				foreach (XmlNode message in messageList)
				{
					var currList = new List<TextNodeData>();

					foreach (XmlNode child in message.ChildNodes)
					{
						// A child is taken only when it holds exactly one level below it, such as
						// a text node; children with nested elements and empty elements are
						// skipped.
						if ((child.FirstChild != null) && (child.FirstChild.FirstChild == null))
						{
							var textNodeData = new TextNodeData{
								NodeName = child.Name,
								NodeText = child.InnerText
							};
							currList.Add(textNodeData);
						}
					}

					// Each matched node adds one inner list, even when that list is empty, so the
					// outer list has one entry per match.
					outputList.Add(currList);
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as a bad XPath, gives null rather than a partial list, so
				// callers must check for null.
				return null;
			}
			return outputList;
		}

        /// <summary>
        /// Gets the first child.
        /// </summary>
        /// <returns></returns>
        public XmlNode GetFirstChild() {
			return _XmlDocument.FirstChild;
		}

        /// <summary>
        /// Gets the XML node by name.
        /// </summary>
        /// <param name="nodeName">Name of the node.</param>
        /// <returns></returns>
        public XmlNodeList GetXmlNodeByName(string nodeName)
		{
            return _XmlDocument.SelectNodes(nodeName);
		}

        /// <summary>
        /// Writes the node text.
        /// </summary>
        /// <param name="nodeName">Name of the node.</param>
        /// <param name="nodeText">The node text.</param>
        /// <exception cref="System.Exception">bad XmlNodeList</exception>
        public void WriteNodeText(string nodeName, string nodeText) {
			if (string.IsNullOrEmpty(nodeName) || nodeText == null)
				return;

            XmlNodeList nodes = _XmlDocument.SelectNodes(nodeName);

            if(nodes == null)
				throw new Exception("bad XmlNodeList");

            // When nothing matches the path, a new element is created instead of failing.
            if(nodes.Count == 0) {
				CreateNewNode(nodeName, nodeText);
				return;
			}

            // Only the first match is written; any further matches keep their old text.
            nodes[0].InnerText = nodeText;
		}

        /// <summary>
        /// Reads the text node.
        /// </summary>
        /// <param name="nodeName">Name of the node.</param>
        /// <returns></returns>
        public string ReadTextNode(string nodeName) {
			XmlNodeList xmlNodeList = _XmlDocument.SelectNodes(nodeName);
			if(xmlNodeList != null && xmlNodeList.Count > 0)
                return xmlNodeList[0].InnerText;
			return null;
		}

		/// <summary>
		/// Saves the XML.
		/// </summary>
		public void SaveXml() {
			// The save is tried up to 10 times with a 100 ms pause between tries, so it can block
			// for about one second. If every try fails, the last error is thrown and the file
			// stays unchanged.
			for (int i = 0; i < 10; i++) {
				try {
					_XmlDocument.Save(_XmlFilePath);
					break;
				}
				catch (Exception ex) {
					if (i == 9)
						throw;
					Thread.Sleep(100);
					continue;
				}
			}
		}

		/// <summary>
		/// Creates the new node.
		/// </summary>
		/// <param name="nodeName">Name of the node.</param>
		/// <param name="nodeText">The node text.</param>
		private void CreateNewNode(string nodeName, string nodeText) {
			// Only the part after the last slash is kept, so "Root/Item" becomes "Item". A deeper
			// path such as "a/b/c" leaves "c".
			int index = nodeName.LastIndexOf('/');
			if(index >= 0)
				nodeName = nodeName.Substring(index + 1);

			XmlNode xnChild = _XmlDocument.CreateElement(nodeName);
			xnChild.InnerText = nodeText;
			XmlNode xnBase;
			// The new element is appended under the root element.
			if (_XmlDocument.ChildNodes.Count > 0)
				xnBase = (XmlNode)_XmlDocument.DocumentElement ?? _XmlDocument;
			else
				xnBase = _XmlDocument;

			xnBase.AppendChild(xnChild);
		}
	}
}
