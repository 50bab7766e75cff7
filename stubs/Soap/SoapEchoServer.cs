// STAND-IN for the remote SOAP web services that SoapBaseClient calls, which these machines cannot
// reach. A replacement endpoint on 127.0.0.1 that echoes what it received: it reads the SOAP 1.1 or
// 1.2 request (plain, or MTOM multipart/related with binary parts), and answers in the same SOAP
// version an envelope whose Body holds EchoResponse: the action, the request's Body, the request's
// wsse:Security header (e.g. the SAML assertion put in place of the placeholder) and each attachment
// (Content-ID, size, Base64). A request that is not a SOAP envelope gets a SOAP Fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace BackEnd.Stubs
{
    /// <summary>
    /// Handle treats a request as SOAP 1.2 when its Content-Type names application/soap+xml and
    /// then takes the action from the action parameter; otherwise it takes the action from the
    /// SOAPAction header without quotes. SplitMultipart cuts a multipart/related body wherever a
    /// line starts with the boundary delimiter, and the part whose Content-ID matches start= (or
    /// else the first part) is the envelope. Attachments that share a Content-ID keep only the last
    /// one. The answer then uses the envelope's own namespace, so a 1.1 envelope sent as
    /// application/soap+xml is answered as 1.1. Parse errors and roots that are not a SOAP Envelope
    /// go to Fault with HTTP 500, in the version guessed from the Content-Type.
    /// </summary>
    public class SoapEchoServer : LocalHttpServer
    {
        public const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        public const string EchoNs = "urn:backend:stubs:echo";
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public SoapEchoServer(int port = 0) : base(port) { }

        protected override void Handle(HttpListenerContext context)
        {
            string contentType = context.Request.ContentType ?? string.Empty;
            byte[] body = ReadBody(context.Request);
            bool soap12 = contentType.Contains("application/soap+xml") || contentType.Contains("start-info=\"application/soap+xml\"");
            string action = soap12 ? Parameter(contentType, "action") : (context.Request.Headers["SOAPAction"] ?? string.Empty).Trim('"');

            // MTOM: the first part (or the start= one) is the envelope, the others are attachments by Content-ID
            string envelopeText;
            Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
            if (contentType.StartsWith("multipart/related", StringComparison.OrdinalIgnoreCase))
            {
                List<KeyValuePair<string, byte[]>> mime = SplitMultipart(body, Parameter(contentType, "boundary"));
                string start = Parameter(contentType, "start").Trim('<', '>');
                int root = Math.Max(0, mime.FindIndex(p => p.Key == start));
                envelopeText = mime.Count > 0 ? Encoding.UTF8.GetString(mime[root].Value) : string.Empty;
                foreach (var p in mime.Where((p, i) => i != root)) parts[p.Key] = p.Value;
            }
            else
                envelopeText = Encoding.UTF8.GetString(body);

            string ns = soap12 ? Soap12 : Soap11;
            XmlDocument request = new XmlDocument();
            try
            {
                request.LoadXml(envelopeText.Trim());
            }
            catch (XmlException ex)
            {
                Fault(context, ns, "richiesta non XML: " + ex.Message);
                return;
            }
            XmlElement envelope = request.DocumentElement;
            if (envelope.LocalName != "Envelope" || (envelope.NamespaceURI != Soap11 && envelope.NamespaceURI != Soap12))
            {
                Fault(context, ns, "manca la busta SOAP (Envelope) nella richiesta");
                return;
            }
            ns = envelope.NamespaceURI;

            XmlDocument response = new XmlDocument();
            XmlElement renv = (XmlElement)response.AppendChild(response.CreateElement("soap", "Envelope", ns));
            XmlElement rbody = (XmlElement)renv.AppendChild(response.CreateElement("soap", "Body", ns));
            XmlElement echo = (XmlElement)rbody.AppendChild(response.CreateElement("echo", "EchoResponse", EchoNs));
            echo.SetAttribute("soapVersion", ns == Soap12 ? "1.2" : "1.1");
            echo.AppendChild(response.CreateElement("echo", "Action", EchoNs)).InnerText = action;

            XmlElement security = envelope.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Header")
                .SelectMany(h => h.ChildNodes.OfType<XmlElement>()).FirstOrDefault(e => e.LocalName == "Security" && e.NamespaceURI == Wsse);
            XmlElement rsec = (XmlElement)echo.AppendChild(response.CreateElement("echo", "Security", EchoNs));
            if (security != null)
                foreach (XmlNode n in security.ChildNodes) rsec.AppendChild(response.ImportNode(n, true));

            XmlElement received = (XmlElement)echo.AppendChild(response.CreateElement("echo", "Received", EchoNs));
            XmlElement reqBody = envelope.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Body");
            if (reqBody != null)
                foreach (XmlNode n in reqBody.ChildNodes) received.AppendChild(response.ImportNode(n, true));

            foreach (var part in parts)
            {
                XmlElement att = (XmlElement)echo.AppendChild(response.CreateElement("echo", "Attachment", EchoNs));
                att.SetAttribute("contentId", part.Key);
                att.SetAttribute("size", part.Value.Length.ToString());
                att.InnerText = Convert.ToBase64String(part.Value);
            }

            Answer(context, 200, (ns == Soap12 ? "application/soap+xml" : "text/xml") + "; charset=utf-8",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + response.OuterXml);
        }

        private static void Fault(HttpListenerContext context, string ns, string reason)
        {
            string esc = System.Security.SecurityElement.Escape(reason);
            string fault = ns == Soap12
                ? "<soap:Fault><soap:Code><soap:Value>soap:Sender</soap:Value></soap:Code><soap:Reason><soap:Text xml:lang=\"it\">" + esc + "</soap:Text></soap:Reason></soap:Fault>"
                : "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + esc + "</faultstring></soap:Fault>";
            Answer(context, 500, (ns == Soap12 ? "application/soap+xml" : "text/xml") + "; charset=utf-8",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + ns + "\"><soap:Body>" + fault + "</soap:Body></soap:Envelope>");
        }

        /// <summary>Value of the name=... parameter (quoted or not) of a Content-Type.</summary>
        private static string Parameter(string contentType, string name)
        {
            foreach (string piece in contentType.Split(';'))
            {
                string p = piece.Trim();
                if (p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return p.Substring(name.Length + 1).Trim('"');
            }
            return string.Empty;
        }

        /// <summary>Parts of a multipart body: (Content-ID without &lt;&gt;, content without the CRLF before the delimiter).</summary>
        private static List<KeyValuePair<string, byte[]>> SplitMultipart(byte[] body, string boundary)
        {
            List<KeyValuePair<string, byte[]>> parts = new List<KeyValuePair<string, byte[]>>();
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            List<int> marks = new List<int>();
            for (int i = 0; i <= body.Length - delimiter.Length; i++)
                if ((i == 0 || body[i - 1] == '\n') && delimiter.Select((b, k) => body[i + k] == b).All(x => x)) marks.Add(i);
            for (int m = 0; m + 1 < marks.Count; m++)
            {
                int from = marks[m] + delimiter.Length + 2, to = marks[m + 1] - 2; // after "--boundary\r\n", before "\r\n--boundary"
                string text = Encoding.ASCII.GetString(body, from, Math.Max(0, to - from));
                int headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                string id = text.Substring(0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None)
                    .Where(h => h.StartsWith("Content-ID:", StringComparison.OrdinalIgnoreCase))
                    .Select(h => h.Substring(11).Trim().Trim('<', '>')).FirstOrDefault() ?? string.Empty;
                byte[] content = new byte[to - from - headerEnd - 4];
                Array.Copy(body, from + headerEnd + 4, content, 0, content.Length);
                parts.Add(new KeyValuePair<string, byte[]>(id, content));
            }
            return parts;
        }
    }
}
