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
    /// Lettura e scrittura di valori negli XML di Millewin per XPath, trasformazioni XSLT e
    /// composizione dell'XML della ricetta da inviare.
    /// </summary>
    public static class MilleUtils
    {
        /// <summary>
        /// Il testo del primo nodo (elemento o attributo) trovato, stringa vuota se non c'è.
        /// </summary>
        public static string GetValue(XmlDocument xd, string xPath)
        {
            return GetValue(xd, null, xPath);
        }

        /// <summary>
        /// Come sopra, sul testo XML.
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
        /// Scrive il valore nel nodo indicato, creando gli elementi mancanti lungo il percorso (e
        /// l'attributo, se l'ultimo passo è "@nome"). Il percorso è fatto di nomi semplici, con
        /// prefisso se c'è un namespace manager ed eventuale indice o condizione tra quadre sui passi
        /// già esistenti.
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
        /// Numero dei nodi trovati dall'XPath.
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
        /// Nome dell'elemento radice, da cui partono i percorsi.
        /// </summary>
        public static string DocumentElement(XmlDocument xd)
        {
            return xd.DocumentElement.Name;
        }

        /// <summary>
        /// Applica il foglio XSLT (il suo testo, come lo dà XsltManager) al testo XML; il resolver
        /// serve per document() e xsl:include del foglio.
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
        /// Aggiunge (o aggiorna) Intestazione/SOFTWARE_INVIANTE con un elemento per ogni parametro
        /// (nome = chiave). Non solleva eccezioni: in caso di errore restituisce il documento com'era.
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
        /// L'XML della ricetta come esce da Millewin (publ_impegnativa) completato per l'invio:
        /// progetto in Intestazione/SOFTWARE_INVIANTE/id_progetto, i parametri della richiesta in
        /// Intestazione/PARAMETRI (un PARAMETRO con attributo nome per ciascuno) e i medici titolare,
        /// firmatario (MEDICO_INVIANTE) e intestatario con codice regionale, codice fiscale, ASL e
        /// regione di convenzione.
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
        /// Ogni parola con l'iniziale maiuscola ("mario DE rossi" dà "Mario De Rossi"); con
        /// keepOtherCapitals le altre lettere restano come sono ("Mario DE Rossi").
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
        /// Crea i passi mancanti del percorso a partire dal più lungo prefisso esistente.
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
            // senza prefisso l'elemento prende il namespace predefinito del genitore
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
