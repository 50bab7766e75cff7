using System.Collections;

namespace Utility
{
    /// <summary>
    /// Un nodo di un documento XML come lo mostra un albero: nome, livello di rientro e attributi.
    /// NodeName nasce dal nome del nodo; per un nodo di testo XmlParser lo sostituisce con il
    /// testo.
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
