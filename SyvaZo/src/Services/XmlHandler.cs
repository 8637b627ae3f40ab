/*
 * Loads an XML file into an in-memory document when constructed, then reads and writes element
 * text through XPath queries against that copy. Nothing reaches the disk until SaveXml writes the
 * whole document back to the same path. When WriteNodeText finds no match, it creates a new
 * element under the root element instead of at the queried path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SyvaZo.Services
{
    public class XmlHandler
    {
        private readonly XmlDocument _XmlDocument;
        private readonly string _XmlFilePath;

        /// <summary>
        /// Returns one inner list for each node the XPath matches, even when that list is empty.
        /// Returns null when any exception occurs, such as an invalid XPath, so callers can tell a
        /// failure apart from a query that matched nothing.
        /// </summary>
        public List<List<TextNodeData>> ReadSubNodesTextNodes(string nodeToSearch)
        {
            List<List<TextNodeData>> retval = new List<List<TextNodeData>>();
            try
            {
                var nodes = _XmlDocument.SelectNodes(nodeToSearch);

                foreach (XmlNode node in nodes)
                {
                    List<TextNodeData> subnodes = new List<TextNodeData>();
                    {
                        foreach (XmlNode subnode in node.ChildNodes)
                        {
                            // Keeps only child elements whose first child has no children of its
                            // own. For example, <a>text</a> and <a><b/></a> are kept, the latter
                            // with empty text, while <a/> is skipped.
                            if ((subnode.FirstChild != null) && (subnode.FirstChild.FirstChild == null))
                            {
                                TextNodeData t = new TextNodeData
                                {
                                    NodeName = subnode.Name,
                                    NodeText = subnode.InnerText
                                };
                                subnodes.Add(t);
                            }
                        }
                        retval.Add(subnodes);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return retval;
        }

        public XmlHandler(string xmlFilePath)
        {
            // A null, empty or missing path is rejected before any loading, so a constructed
            // instance always holds a parsed document.
            if (string.IsNullOrEmpty(xmlFilePath) || !File.Exists(xmlFilePath))
            {
                throw new Exception("bad XML file!");
            }
            _XmlFilePath = xmlFilePath;
            _XmlDocument = new XmlDocument();
            // With no resolver, external references such as DTDs are not fetched while the text is
            // parsed.
            _XmlDocument.XmlResolver = null;
            // The file is read fully into a string and the reader is disposed before parsing, so
            // the file is not held open by this instance.
            using (StreamReader file = new StreamReader(xmlFilePath))
            {
                string sss = file.ReadToEnd();
                _XmlDocument.LoadXml(sss);
            }
        }

        /// <summary>
        /// The first child can be the XML declaration rather than the root element.
        /// </summary>
        public XmlNode GetFirstChild()
        {
            return _XmlDocument.FirstChild;
        }

        public XmlNodeList GetXmlNodeByName(string nodeName)
        {
            return _XmlDocument.SelectNodes(nodeName);
        }

        /// <summary>
        /// A null or empty name, or null text, is ignored silently; empty text is allowed. Only the
        /// first match is changed, and a name with no match creates a new element instead.
        /// </summary>
        public void WriteNodeText(string nodeName, string nodeText)
        {
            if (string.IsNullOrEmpty(nodeName) || nodeText == null)
            {
                return;
            }
            XmlNodeList nl = _XmlDocument.SelectNodes(nodeName);
            if (nl == null)
            {
                throw new Exception("bad XmlNodeList");
            }
            if (nl.Count == 0)
            {
                CreateNewNode(nodeName, nodeText);
                return;
            }
            nl[0].InnerText = nodeText;
        }

        /// <summary>
        /// Returns null when nothing matches, which is distinct from a matched element whose text
        /// is empty.
        /// </summary>
        public string ReadTextNode(string nodeName)
        {
            XmlNodeList nl = _XmlDocument.SelectNodes(nodeName);
            if (nl != null && nl.Count > 0)
            {
                return nl[0].InnerText;
            }
            return null;
        }

        /// <summary>
        /// Makes at most ten attempts with a 100 ms pause after each failure, and stops at the
        /// first success. The tenth failure is thrown to the caller.
        /// </summary>
        public void SaveXml()
        {
            int retryCount = 10;

            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    _XmlDocument.Save(_XmlFilePath);
                }
                catch (Exception)
                {
                    if (i == retryCount - 1)
                        throw;
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                // Reached only when Save returned without throwing.
                break;
            }
        }

        /// <summary>
        /// Uses only the text after the last '/' as the element name, so "Root/Item" becomes
        /// "Item". The new element is appended to the root element, or to the document itself when
        /// the document is empty.
        /// </summary>
        private void CreateNewNode(string nodeName, string nodeText)
        {
            int p = nodeName.LastIndexOf('/');
            if (p >= 0)
            {
                nodeName = nodeName.Substring(p + 1);
            }
            XmlNode n = _XmlDocument.CreateElement(nodeName);
            n.InnerText = nodeText;
            XmlNode xmlNode;
            if (_XmlDocument.ChildNodes.Count > 0)
            {
                // Skips any declaration, comment or doctype so the element is added under the root
                // element rather than after them.
                xmlNode = (XmlNode)_XmlDocument.DocumentElement ?? _XmlDocument;
            }
            else
            {
                xmlNode = _XmlDocument;
            }
            xmlNode.AppendChild(n);
        }

        /// <summary>
        /// Name and text pair produced by ReadSubNodesTextNodes.
        /// </summary>
        public class TextNodeData
        {
            public string NodeName;
            public string NodeText;
        }
    }
}
