using System.Collections;

namespace Utility
{
    /// <summary>
    /// A node of an XML document as shown in a tree: name, indent level and attributes.
    /// NodeName starts as the node name; for a text node XmlParser replaces it with the
    /// text.
    /// </summary>
    public class VisualNode
    {
        public string NodeName { get; set; }
        public int Indent { get; private set; }
        public Hashtable Attributes { get; private set; }

        public VisualNode(string nodeName, int indent, Hashtable attributes)
        {
            NodeName = nodeName;
            Indent = indent;
            Attributes = attributes ?? new Hashtable();
        }

        public override string ToString()
        {
            return new string(' ', Indent * 2) + NodeName;
        }
    }
}
