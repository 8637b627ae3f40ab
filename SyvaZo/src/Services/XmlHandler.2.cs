/*
 * Wraps an existing XML file that is loaded into memory as UTF-8. Reads use XPath SelectNodes:
 * ReadTextNode returns the first match's text, and ReadSubNodesTextNodes returns the leaf children
 * of every match. Writes change only the in-memory document and reach disk when SaveXml is called.
 * WriteNodeText updates the first match or, when nothing matches, appends a new element named
 * after the path's last segment under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading;
using System.Text;

namespace SyvaZo.Services
{
    public class XmlHandler
    {
        #region Struct

        /// <summary>
        /// Holds one leaf child element's name and inner text, as returned by
        /// ReadSubNodesTextNodes.
        /// </summary>
        public class TextNodeData
        {
            public string NodeName;
            public string NodeText;
        }

        #endregion Struct

        #region Vars

        private readonly XmlDocument _XmlDocument;
        private readonly string _XmlFilePath;

        #endregion Vars

        #region Constructor

        /// <summary>
        /// This ctor is used for opening already existing xml file
        /// </summary>
        /// <param name="xmlFilePath"></param>
        public XmlHandler(string xmlFilePath)
        {
            // A null, empty or missing path throws before any read. Malformed content throws from
            // LoadXml.
            if (string.IsNullOrEmpty(xmlFilePath) || !File.Exists(xmlFilePath)) throw new Exception("bad XML file!");
            _XmlFilePath = xmlFilePath;
            _XmlDocument = new XmlDocument();
            using (var sr = new StreamReader(xmlFilePath, Encoding.UTF8))
            {
                _XmlDocument.LoadXml(sr.ReadToEnd());
            }
        }

        #endregion Constructor

        /// <summary>
        /// Returns one list per matching node. A null result means the query threw, while an empty
        /// outer list means nothing matched.
        /// </summary>
        public List<List<TextNodeData>> ReadSubNodesTextNodes(string nodeToSearch)
        {
            var subNode = new List<List<TextNodeData>>();
            try
            {
                var nodes = _XmlDocument.SelectNodes(nodeToSearch);
                foreach (XmlNode xmlNode in nodes)
                {
                    var list = new List<TextNodeData>();
                    foreach (XmlNode n in xmlNode.ChildNodes)
                    {
                        // Keeps children whose first child has no children, such as
                        // <Mnemonic>ABC</Mnemonic>. Empty elements like <X/> and nested containers
                        // are skipped.
                        if (n.FirstChild == null || n.FirstChild.FirstChild != null) continue;
                        var tmpNode = new TextNodeData { NodeName = n.Name, NodeText = n.InnerText };
                        list.Add(tmpNode);
                    }
                    subNode.Add(list);
                }
            }
            catch (Exception)
            {
                return null;
            }
            return subNode;
        }

        /// <summary>
        /// Get the first child
        /// </summary>
        /// <returns></returns>
        public XmlNode GetFirstChild()
        {
            // If the file starts with an XML declaration, this returns the declaration, not the
            // root element.
            return _XmlDocument.FirstChild;
        }

        /// <summary>
        /// Gets the node by its name
        /// </summary>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public XmlNodeList GetXmlNodeByName(string nodeName)
        {
            return _XmlDocument.SelectNodes(nodeName);
        }

        /// <summary>
        /// Writes the required text to the specified node
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="nodeText"></param>
        public void WriteNodeText(string nodeName, string nodeText)
        {
            // A null or empty name and null text do nothing; empty text is written.
            if (string.IsNullOrEmpty(nodeName) || nodeText == null)
                return;

            var nodeList = _XmlDocument.SelectNodes(nodeName);
            if (nodeList == null)
            {
                throw new Exception("bad XmlNodeList");
            }
            if (nodeList.Count == 0)
            {
                // With no match, a new element is created instead of updating one.
                CreateNewNode(nodeName, nodeText);
                return;
            }

            // Only the first match is changed, even when the path selects several.
            nodeList[0].InnerText = nodeText;
        }

        /// <summary>
        /// Reads the first node text from the given node name
        /// </summary>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public string ReadTextNode(string nodeName)
        {
            var nodeList = _XmlDocument.SelectNodes(nodeName);
            if (nodeList != null && nodeList.Count != 0)
            {
                return nodeList[0].InnerText;
            }

            return null;
        }

        /// <summary>
        /// Saves the Xml document
        /// </summary>
        public void SaveXml()
        {
            // Up to 10 attempts with a 100 ms pause after each failure. After the tenth failure
            // the last exception is rethrown to the caller.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    _XmlDocument.Save(_XmlFilePath);
                }
                catch (Exception) // Access denied by anti-virus
                {
                    if (i == 9) throw;
                    Thread.Sleep(100);
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// This function creates a new node with the given text
        /// and appends it inside the root element
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="nodeText"></param>
        private void CreateNewNode(string nodeName, string nodeText)
        {
            //we should omitt paths and cut only last nodeName
            var slashIdx = nodeName.LastIndexOf('/');
            // For "Settings/Axis/Gain" only "Gain" is created, and the intermediate elements are
            // not built.
            if (slashIdx >= 0)
            {
                nodeName = nodeName.Substring(slashIdx + 1); //grab the last node
            }

            XmlNode _toAdd = _XmlDocument.CreateElement(nodeName);
            _toAdd.InnerText = nodeText;

            XmlNode where;
            // The new element goes under the root element. An empty document gets it as its root.
            if (_XmlDocument.ChildNodes.Count > 0)
            {
                where = (XmlNode)_XmlDocument.DocumentElement ?? _XmlDocument;
            }
            else
            {
                where = _XmlDocument;
            }
            where.AppendChild(_toAdd);
        }
    }
}
