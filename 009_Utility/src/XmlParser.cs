using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Eu.Teltaza.MilleCommons.Utility;

namespace Utility
{
    /// <summary>
    /// Wraps one XmlDocument loaded in the constructor; the static members work only on their own
    /// arguments.
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// The XML document intances decorated.
        /// </summary>
        public XmlDocument _XmlDoc = null;

        private XmlParser()
        {
        }

        public XmlParser(string xml_source)
        {
            _XmlDoc = new XmlDocument();
            // With no resolver, no external DTDs or entities are fetched while loading; malformed
            // text makes LoadXml throw.
            _XmlDoc.XmlResolver = null;
            _XmlDoc.LoadXml(xml_source);
        }

        /// <summary>
        /// Returns the XML node list.
        /// </summary>
        /// <returns>The XML node list.</returns>
        public XmlNodeList GetXMLNodeList()
        {
            return _XmlDoc.ChildNodes;
        }

        /// <summary>
        /// Returns a list of visual nodes.
        /// <see cref="VisualNode"/> class.
        /// </summary>
        /// <returns>A list of visual nodes.</returns>
        public List<VisualNode> GetVisualNodeList()
        {
            int index = 0;
            XmlNodeList xmlList = GetXMLNodeList();
            List<VisualNode> visualNodesList = new List<VisualNode>();
            foreach (XmlNode node in xmlList)
            {
                // The declaration is skipped; comments, processing instructions and the root
                // element are all listed at indent zero.
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    continue;
                }

                ParseNode(node, visualNodesList, index);
            }

            return visualNodesList;
        }

        /// <summary>
        /// <para>Parse a node and adds it to the visual node list.</para>
        /// <para>If node type is text, the node name is its inner text.</para>
        /// </summary>
        /// <param name="node">The node object.</param>
        /// <param name="visualNodesList">The visual node list.</param>
        /// <param name="indent">Idented node order.</param>
        private void ParseNode(XmlNode node, List<VisualNode> visualNodesList, int indent)
        {
            Hashtable attributesHashtable = null;
            attributesHashtable = GetNodeAttributes(node);
            VisualNode newNode = new VisualNode(node.Name, indent, attributesHashtable);
            // Text nodes are named "#text", so their content is shown in its place.
            if (node.NodeType.Equals(XmlNodeType.Text))
            {
                newNode.NodeName = node.InnerText;
            } 

            visualNodesList.Add(newNode);
            if (node.HasChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    // Parents are added before their children, so list order follows document
                    // order and each level adds one to the indent.
                    ParseNode(childNode, visualNodesList, indent + 1);
                }
            }
        }

        /// <summary>
        /// Returns the attributes of a given node as a Hastable instance.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>Node attributes.</returns>
        private Hashtable GetNodeAttributes(XmlNode node)
        {
            Hashtable attributesHashtable = new Hashtable();
            XmlAttributeCollection attributes = node.Attributes;
            if (attributes != null)
            {
                foreach (XmlAttribute attr in attributes)
                {
                    // Attribute names are unique within one element, so Add never meets a
                    // duplicate key here.
                    attributesHashtable.Add(attr.Name, attr.Value);
                }
            }

            return attributesHashtable;
        }

        /// <summary>
        /// Returns the value of a specified node.
        /// </summary>
        /// <param name="doc">The XML document.</param>
        /// <param name="nodePath">The node path.</param>
        /// <returns>The node value.</returns>
        private static string getValueFromDoc(XmlDocument doc, string nodePath)
        {
            XmlNode node = doc.DocumentElement.SelectSingleNode(nodePath);

            if (node != null)
            {
                // InnerText joins the text of all descendants.
                return node.InnerText;
            }
            else
                return String.Empty;
        }

        /// <summary>
        /// To get web service result token value.
        /// </summary>
        /// <param name="doc">XmlDocumment returned from the query.</param>
        /// <param name="path">Path query ex: NewDataSet/OUTPUT/source.</param>
        /// <returns>Token value string.</returns>
        private static string GetXml_TokenValue(XmlDocument doc, string path)
        {
            string resultSearch = String.Empty;
            string agnosticPath = getAgnosticPath(path);
            if (!String.IsNullOrEmpty(agnosticPath))
                resultSearch = getValueFromDoc(doc, agnosticPath);

            return resultSearch;
        }

        /// <summary>
        /// Returns a given node token or childnode token.
        /// </summary>
        /// <param name="node">Parent Node that holds the childnode or itself.</param>
        /// <param name="path">Child node path.</param>
        /// <returns>Token value string.</returns>
        public static string GetXml_TokenValue(XmlNode node, string path)
        {
            string resultSearch = String.Empty;
            char[] sep = { '/' };

            string[] arr = path.Split(sep,
                StringSplitOptions.RemoveEmptyEntries);
            // The walk runs on a deep copy, so the caller's node is never touched.
            XmlNode n = node.Clone();
            for (int pc = 0; pc < arr.Length; pc++)
            {
                // Once a segment is not found n becomes null, and every later call returns null,
                // so the loop needs no early exit.
                n = FindNodeByName(n, arr[pc]);
            }

            // Only the first child's Value is returned, which is the text of an element like
            // <a>text</a>; if that first child is an element, the result is null.
            if (n != null && n.HasChildNodes)
                resultSearch = n.FirstChild.Value;

            return resultSearch;
        }

        /// <summary>
        /// <para>Search a node by it's name.</para>
        /// <para>The search is case sensitive.</para>
        /// <seealso cref="XmlNode"/>
        /// </summary>
        /// <param name="node">Node clone.</param>
        /// <param name="name">Node name.</param>
        /// <returns>XmlNode instance.</returns>
        public static XmlNode FindNodeByName(XmlNode node, string name)
        {
            XmlNode nodeReturn = null;
            if (node != null)
            {
                //controllo se ci sono dei nodi figlio
                if (node.ChildNodes.Count > 0)
                {
                    for (int nodepos = 0; nodepos <= node.ChildNodes.Count - 1; nodepos++)
                    {
                        // Contains is a substring test, so "ID" also matches "PatientID"; the
                        // first such child in document order wins.
                        if (node.ChildNodes[nodepos].Name.Contains(name))
                        {
                            nodeReturn = node.ChildNodes[nodepos];
                            break;
                        }
                    }
                }
            }

            return nodeReturn;
        }

        /// <summary>
        /// XmlDocumentUtils.FindNodeByName
        /// To get Xml_NODE (ClonedNode) by token Name
        /// </summary>
        /// <param name="xDoc">the cloned Xml</param>
        /// <param name="name">name of the needed node</param>
        /// <returns></returns>
        public static XmlNode FindNodeByName(XmlDocument xDoc, string name)
        {
            XmlNode nodeReturn = null;
            if (xDoc != null)
            {
                //controllo se ci sono dei nodi figlio
                if (xDoc.ChildNodes.Count > 0)
                {
                    for (int nodepos = 0; nodepos <= xDoc.ChildNodes.Count - 1; nodepos++)
                    {
                        // Same substring rule, applied only to the document's top-level children.
                        if (xDoc.ChildNodes[nodepos].Name.Contains(name))
                        {
                            nodeReturn = xDoc.ChildNodes[nodepos];
                            break;
                        }
                    }
                }
            }
            return nodeReturn;
        }

        /// <summary>
        /// Search path in a agnostic environment.
        /// </summary>
        /// <param name="path">Search path.</param>
        /// <returns>Agnostic path.</returns>
        private static string getAgnosticPath(string path)
        {
            char[] sep = { '/' };
            string[] arr = path.Split(sep,
                StringSplitOptions.RemoveEmptyEntries);

            string searchPath = String.Empty;

            // Empty segments are dropped by the split, so "/a//b/" gives two segments; a path with
            // none gives String.Empty, which the caller treats as no search.
            if (!(arr.Length < 1))
                searchPath = GLName(arr[0], true);

            if (!(arr.Length < 2))
            {
                for (int pc = 1; pc < arr.Length; pc++)
                {
                    searchPath += GLName(arr[pc], false);
                }
            }

            return searchPath;
        }

        /// <summary>
        /// Returns the local name for an agnostic path search.
        /// </summary>
        /// <param name="name">Path name.</param>
        /// <param name="isRoot">Root path flag.</param>
        /// <returns>The formatted path name.</returns>
        private static string GLName(string name, bool isRoot)
        {
            return (isRoot) ? "//*[local-name()='" + name + "']" :
                "/*[local-name()='" + name + "']";
        }

        /// <summary>
        /// Returns the segment starting with the received start and end token.
        /// </summary>
        /// <param name="xml_response">The xml string.</param>
        /// <param name="start_token">The start token.</param>
        /// <param name="end_token">The end token.</param>
        /// <returns>The xml string segment, or <see cref="string.Empty"/> 
        /// if start or end token were not found.</returns>
        public static string GetXml_SEGMENT(string xml_response, string start_token, string end_token)
        {
            if (String.IsNullOrEmpty(xml_response)) return String.Empty;
            Int32 endIndex = -1;
            Int32 startIndex = xml_response.IndexOf(start_token);
            if (startIndex >= 0)
            {
                // The end search begins one character past the start, so an end token equal to the
                // start token is not matched at the same position.
                endIndex = xml_response.IndexOf(end_token, startIndex + 1);
                // endIndex is -1 when the end token is missing, which fails this test and yields
                // String.Empty.
                if (endIndex > startIndex)
                {
                    // The length runs through the end of end_token, so both tokens are kept; e.g.
                    // start found at 10 and a four-character end token at 20 gives Substring(10,
                    // 14).
                    xml_response = xml_response.Substring(startIndex, endIndex - startIndex + end_token.Length);
                    return xml_response;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the segment starting with the received start token.
        /// </summary>
        /// <param name="xml_response">The xml string.</param>
        /// <param name="start_token">The start token.</param>
        /// <param name="removeBrackets">If true removes the first and the last bracket.</param>
        /// <returns>The xml string segment, or <see cref="string.Empty"/>
        /// if start or end token were not found.</returns>
        public static string GetXml_SEGMENT(string xml_response, string start_token, bool removeBrackets = true)
        {
            string xmlSegment = String.Empty;

            if (String.IsNullOrEmpty(xml_response)) return String.Empty;
            // start_token is placed into the XPath text as it stands, so it must not contain a
            // single quote; local-name() matches the element whatever its namespace prefix.
            string search_path = @"//*[local-name()='$']";
            search_path = search_path.Replace("$", start_token);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            if (removeBrackets)
                xmlDoc.LoadXml(xml_response.Substring(1, xml_response.Length - 2));
            else
                xmlDoc.LoadXml(xml_response);

            // Only the first matching element in document order is taken; no match yields
            // String.Empty.
            XmlNode node = xmlDoc.DocumentElement.SelectSingleNode(search_path);
            if (node != null)
                xmlSegment = node.OuterXml;

            return xmlSegment;
        }
    }
}
