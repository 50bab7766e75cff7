using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Eu.Teltaza.MilleCommons.Beans;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Reads and writes values in Millewin XML by XPath, applies XSLT transforms and
    /// builds the prescription XML to send.
    /// </summary>
    public static class MilleUtils
    {
        /// <summary>
        /// The text of the first node (element or attribute) found, empty string if none.
        /// </summary>
        public static string GetValue(XmlDocument xd, string xPath)
        {
            return GetValue(xd, null, xPath);
        }

        /// <summary>
        /// As above, on the XML text.
        /// </summary>
        public static string GetValue(string xml, string xPath)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(xml);
            return GetValue(xd, null, xPath);
        }

        public static string GetValue(XmlDocument xd, XmlNamespaceManager nsmgr, string xPath)
        {
            XmlNode node = nsmgr == null ? xd.SelectSingleNode(xPath) : xd.SelectSingleNode(xPath, nsmgr);
            return node == null ? string.Empty : node.InnerText;
        }

        /// <summary>
        /// Writes the value to the given node, creating the missing elements along the path (and
        /// the attribute, if the last step is "@nome"). The path is made of simple names, with a
        /// prefix if there is a namespace manager, and an optional index or condition in brackets on
        /// steps that already exist.
        /// </summary>
        public static void SetValue(XmlDocument xd, string xPath, string value)
        {
            SetValue(xd, null, xPath, value);
        }

        public static void SetValue(XmlDocument xd, XmlNamespaceManager nsmgr, string xPath, string value)
        {
            XmlNode node = Select(xd, nsmgr, xPath);
            if (node == null)
            {
                node = CreatePath(xd, nsmgr, xPath);
            }
            if (node.NodeType == XmlNodeType.Attribute)
                node.Value = value ?? string.Empty;
            else
                node.InnerText = value ?? string.Empty;
        }

        /// <summary>
        /// Number of nodes found by the XPath.
        /// </summary>
        public static int GetOccurrences(XmlDocument xd, string xPath)
        {
            return GetOccurrences(xd, null, xPath);
        }

        public static int GetOccurrences(XmlDocument xd, XmlNamespaceManager nsmgr, string xPath)
        {
            XmlNodeList list = nsmgr == null ? xd.SelectNodes(xPath) : xd.SelectNodes(xPath, nsmgr);
            return list == null ? 0 : list.Count;
        }

        /// <summary>
        /// Name of the root element, where the paths start.
        /// </summary>
        public static string DocumentElement(XmlDocument xd)
        {
            return xd.DocumentElement.Name;
        }

        /// <summary>
        /// Applies the XSLT stylesheet (its text, as XsltManager gives it) to the XML text; the resolver
        /// serves document() and xsl:include in the stylesheet.
        /// </summary>
        public static string TransformXml(string xml, string xsltText, XmlResolver resolver)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            using (XmlReader xsltReader = XmlReader.Create(new StringReader(xsltText)))
                xslt.Load(xsltReader, new XsltSettings(true, false), resolver ?? new XmlUrlResolver());

            XmlDocument input = new XmlDocument();
            input.LoadXml(xml);

            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                XmlWriterSettings settings = xslt.OutputSettings.Clone();
                settings.OmitXmlDeclaration = true;
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    xslt.Transform(new XmlNodeReader(input), null, writer, resolver);
                }
                return sw.ToString();
            }
        }

        /// <summary>
        /// Adds (or updates) Intestazione/SOFTWARE_INVIANTE with one element per parameter
        /// (name = key). Throws no exceptions: on error it returns the document as it was.
        /// </summary>
        public static XmlDocument AddSoftwareInvianteToMwPrescriptionXd_SAFE(XmlDocument xd, Dictionary<string, string> regParams)
        {
            try
            {
                if (xd?.DocumentElement == null || regParams == null)
                    return xd;

                string root = DocumentElement(xd) + "/Intestazione/SOFTWARE_INVIANTE";
                foreach (KeyValuePair<string, string> p in regParams)
                {
                    if (!string.IsNullOrWhiteSpace(p.Key))
                        SetValue(xd, root + "/" + XmlConvert.EncodeLocalName(p.Key), p.Value);
                }
            }
            catch (Exception)
            {
            }
            return xd;
        }

        /// <summary>
        /// The prescription XML as Millewin produces it (publ_impegnativa), completed for sending:
        /// project in Intestazione/SOFTWARE_INVIANTE/id_progetto, the request parameters in
        /// Intestazione/PARAMETRI (one PARAMETRO with a nome attribute each) and the holder,
        /// signing (MEDICO_INVIANTE) and named (intestatario) doctors with regional code, tax code,
        /// ASL and region of contract.
        /// </summary>
        public static XmlDocument GetMwPrescriptionPost(string progetto, string publImpegnativa, Dictionary<string, string> parametri,
            IPractitioner titolare, IPractitioner firmatario, IPractitioner intestatario)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(publImpegnativa);
            string intestazione = DocumentElement(xd) + "/Intestazione";

            SetValue(xd, intestazione + "/SOFTWARE_INVIANTE/id_progetto", progetto);

            if (parametri != null)
            {
                XmlNode parent = Select(xd, null, intestazione + "/PARAMETRI") ?? CreatePath(xd, null, intestazione + "/PARAMETRI");
                foreach (KeyValuePair<string, string> p in parametri)
                {
                    XmlElement e = xd.CreateElement("PARAMETRO");
                    e.SetAttribute("nome", p.Key);
                    e.InnerText = p.Value ?? string.Empty;
                    parent.AppendChild(e);
                }
            }

            SetPractitioner(xd, intestazione + "/MEDICO_TITOLARE", titolare);
            SetPractitioner(xd, intestazione + "/MEDICO_INVIANTE", firmatario);
            SetPractitioner(xd, intestazione + "/MEDICO_INTESTATARIO", intestatario);
            return xd;
        }

        /// <summary>
        /// Every word with an upper-case initial ("mario DE rossi" gives "Mario De Rossi"); with
        /// keepOtherCapitals the other letters stay as they are ("Mario DE Rossi").
        /// </summary>
        public static string CapitalizeWords(string text, bool keepOtherCapitals)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder sb = new StringBuilder(text.Length);
            bool startOfWord = true;
            foreach (char c in text)
            {
                if (char.IsLetter(c))
                {
                    sb.Append(startOfWord ? char.ToUpper(c) : (keepOtherCapitals ? c : char.ToLower(c)));
                    startOfWord = false;
                }
                else
                {
                    sb.Append(c);
                    startOfWord = char.IsWhiteSpace(c) || c == '-' || c == '\'';
                }
            }
            return sb.ToString();
        }

        private static void SetPractitioner(XmlDocument xd, string xPath, IPractitioner practitioner)
        {
            if (practitioner == null)
                return;

            SetValue(xd, xPath + "/MMG/codice_regionale_mmg", practitioner.CodiceRegionale);
            SetValue(xd, xPath + "/MMG/PERSONA/codice_fiscale", practitioner.CodiceFiscale);
            SetValue(xd, xPath + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_asl", practitioner.CodiceAsl);
            SetValue(xd, xPath + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_regione", practitioner.CodiceRegione);
        }

        private static XmlNode Select(XmlDocument xd, XmlNamespaceManager nsmgr, string xPath)
        {
            if (string.IsNullOrEmpty(xPath))
                return null;
            return nsmgr == null ? xd.SelectSingleNode(xPath) : xd.SelectSingleNode(xPath, nsmgr);
        }

        /// <summary>
        /// Creates the missing steps of the path, starting from the longest existing prefix.
        /// </summary>
        private static XmlNode CreatePath(XmlDocument xd, XmlNamespaceManager nsmgr, string xPath)
        {
            string path = xPath.TrimStart('/');
            int slash = LastStepSeparator(path);
            string parentPath = slash < 0 ? string.Empty : path.Substring(0, slash);
            string step = slash < 0 ? path : path.Substring(slash + 1);

            XmlNode parent;
            if (parentPath.Length == 0)
                parent = xd;
            else
                parent = Select(xd, nsmgr, parentPath) ?? CreatePath(xd, nsmgr, parentPath);

            int bracket = step.IndexOf('[');
            if (bracket >= 0)
                step = step.Substring(0, bracket);

            if (step.StartsWith("@"))
            {
                XmlAttribute attr = CreateAttribute(xd, nsmgr, step.Substring(1));
                ((XmlElement)parent).Attributes.Append(attr);
                return attr;
            }

            XmlElement element = CreateElement(xd, nsmgr, step, parent);
            parent.AppendChild(element);
            return element;
        }

        private static int LastStepSeparator(string path)
        {
            int depth = 0;
            for (int i = path.Length - 1; i >= 0; i--)
            {
                char c = path[i];
                if (c == ']') depth++;
                else if (c == '[') depth--;
                else if (c == '/' && depth == 0) return i;
            }
            return -1;
        }

        private static XmlElement CreateElement(XmlDocument xd, XmlNamespaceManager nsmgr, string qualifiedName, XmlNode parent)
        {
            int colon = qualifiedName.IndexOf(':');
            if (colon > 0 && nsmgr != null)
            {
                string ns = nsmgr.LookupNamespace(qualifiedName.Substring(0, colon));
                return xd.CreateElement(qualifiedName, ns);
            }
            // without a prefix the element takes the parent's default namespace
            return xd.CreateElement(qualifiedName, parent is XmlElement ? ((XmlElement)parent).NamespaceURI : string.Empty);
        }

        private static XmlAttribute CreateAttribute(XmlDocument xd, XmlNamespaceManager nsmgr, string qualifiedName)
        {
            int colon = qualifiedName.IndexOf(':');
            if (colon > 0 && nsmgr != null)
            {
                string ns = nsmgr.LookupNamespace(qualifiedName.Substring(0, colon));
                return xd.CreateAttribute(qualifiedName, ns);
            }
            return xd.CreateAttribute(qualifiedName);
        }
    }
}
