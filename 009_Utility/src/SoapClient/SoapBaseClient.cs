/*
 * Sends SOAP 1.1 and 1.2 requests with HttpWebRequest and parses the replies, including multipart
 * MTOM/XOP bodies that carry binary attachments. Each send method cleans the caller's envelope
 * text and fills the PLACEHOLDER_* markers. It may also wrap IHE document-set payloads and frame
 * attachments as MIME parts, then writes a body whose exact byte length was set first. The methods
 * marked Obsolete split the reply text on the Content-Type boundary. In the newer path,
 * GetResponseString puts the MIME header in front of multipart bytes, so the Extract* helpers can
 * find the envelope and the part its xop:Include names. Proxy settings and LogHelper are instance
 * state shared by every send method, while TLS settings go to the process-wide
 * ServicePointManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;

using Utility.SoapClient;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;

using Newtonsoft.Json;

namespace Utility.SoapClient
{

    /// <summary>
    /// Esegue la chiamata dell'oggetti SOAP
    /// </summary>
    public class SoapBaseClient
    {
        #region Static

        /// <summary>
        /// Line terminator used when framing MIME parts and headers on both the send and the parse
        /// side. MIME delimiters and header lines need CR LF, so the byte counts and boundary
        /// searches below assume these two characters.
        /// </summary>
        protected const string CRLF = "\r\n";

        #endregion

        #region Proprieta'

        /// <summary>
        /// Optional logging sink. It stays null when the parameterless constructor is used, and
        /// every call site goes through ?. so logging is then skipped without error.
        /// </summary>
        protected DelegateLogHelper LogHelper { get; set; }

        /// <summary>
        /// Proxy address read by the send methods. When it is null or empty no proxy is assigned,
        /// and the request keeps the default proxy that WebRequest.CreateDefault gave it.
        /// </summary>
        private string _proxyServer = null;
        /// <summary>
        /// Proxy address (IP:Porta) to use in soap reuest
        /// </summary>
        public string ProxyServer
        {
            get { return this._proxyServer; }
            set { this._proxyServer = value; }
        }
        /// <summary>
        /// Only used when ProxyServer is also set. An empty username means the proxy gets no
        /// credentials at all, even if a password has been assigned.
        /// </summary>
        private string _proxyUsername;
        /// <summary>
        /// Username for Proxy authentication 
        /// </summary>
        public string ProxyUsername
        {
            get { return _proxyUsername; }
            set { _proxyUsername = value; }
        }
        /// <summary>
        /// Paired with ProxyUsername in a NetworkCredential. It is ignored unless both ProxyServer
        /// and ProxyUsername are non-empty.
        /// </summary>
        private string _proxyPassword;
        /// <summary>
        /// Password for Proxy authentication 
        /// </summary>
        public string ProxyPassword
        {
            get { return _proxyPassword; }
            set { _proxyPassword = value; }
        }
        #endregion

        #region Costruttori

        /// <summary>
        /// Leaves LogHelper null, so an instance built this way writes no request, response or
        /// error logs.
        /// </summary>
        public SoapBaseClient()
        {
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="delegateLog">Method for app log (ATTENZIONE no try catch)</param>
        /// <param name="delegateLogFile">Method for app log file</param>
        public SoapBaseClient(LogExFunction delegateLog, LogFileFunction delegateLogFile)
        {
            // Both delegates go into one DelegateLogHelper, which every send and response method
            // of the instance shares through LogHelper.
            LogHelper = new DelegateLogHelper(delegateLog, delegateLogFile);
        }
        
        #endregion

        #region Time sync
        /// <summary>
        /// Syncro mediante server NTP
        /// </summary>
        /// <returns></returns>
        public static DateTime time_sync2(string syncServer)
        {
            //Specifico la lista dei server NTP
            List<string> syncServers = new List<string>();
            // The caller's server, when given, is tried first. The built-in list follows in fixed
            // order as fallbacks.
            if (!string.IsNullOrEmpty(syncServer))
                syncServers.Add(syncServer);
            syncServers.Add("ntp1.inrim.it");
            syncServers.Add("ntp2.inrim.it");
            syncServers.Add("193.204.114.232");
            syncServers.Add("193.204.114.233");

            // Stays null only if every attempt threw. The loop stops at the first server whose
            // Connect returns without an exception, and if all servers fail the method returns the
            // local DateTime.UtcNow.
            NTPClient ntpClient = null;
            foreach (string item in syncServers)
            {
                try
                {
                    ntpClient = new NTPClient(item);
                    ntpClient.Connect(false);
                }
                catch (Exception)
                {
                    // A failed server resets the client to null, so the check below lets the loop
                    // go on to the next entry instead of stopping.
                    ntpClient = null;
                }
                if (ntpClient != null)
                {
                    break;
                }
            }

            // if all NTP servers fail, set NTPRemote to null, so we will return the computer time 
            return (ntpClient == null) ? DateTime.UtcNow : ntpClient.TransmitTimestamp.ToUniversalTime();
        }

        /// <summary>
        /// Syncro mediante server NTP
        /// </summary>
        /// <returns></returns>
        public static DateTime time_sync2_RealTime(string syncServer)
        {
            //Specifico la lista dei server NTP
            List<string> syncServers = new List<string>();
            // Uses the same server order and fallback as time_sync2. The difference is the return
            // value: here TransmitTimestamp is returned as the client gives it, without the
            // ToUniversalTime conversion that time_sync2 applies.
            if (!string.IsNullOrEmpty(syncServer))
                syncServers.Add(syncServer);
            syncServers.Add("ntp1.inrim.it");
            syncServers.Add("ntp2.inrim.it");
            syncServers.Add("193.204.114.232");
            syncServers.Add("193.204.114.233");

            // Null after the loop means no server answered. In that case the local UTC clock is
            // returned instead.
            NTPClient ntpClient = null;
            foreach (string item in syncServers)
            {
                try
                {
                    ntpClient = new NTPClient(item);
                    ntpClient.Connect(false);
                }
                catch (Exception)
                {
                    ntpClient = null;
                }
                if (ntpClient != null)
                {
                    break;
                }
            }

            // if all NTP servers fail, set NTPRemote to null, so we will return the computer time 
            return (ntpClient == null) ? DateTime.UtcNow : ntpClient.TransmitTimestamp;
        }
        #endregion

        /// <summary>
        /// Inserisco il security token all'interno dell'envelope
        /// </summary>
        /// <param name="soapMessage"></param>
        /// <param name="authentication"></param>
        public string InsertAuthentication(string soapMessage, string authentication)
        {
            // Loads the message and makes sure Envelope/Header holds a WS-Addressing MessageID and
            // a wsse:Security element, then injects the authentication text into Security as raw
            // markup. It throws if the message is not well-formed XML or if no Envelope is found
            // in the detected namespace.
            XmlNode nodoEnvelope;
            // acco il doc xml dal messaggio soap
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(soapMessage);

            string soapNamespace = "";
            // The SOAP version is detected by a plain substring search for the namespace URI
            // preceded by a double quote, so only a double-quoted declaration matches. SOAP 1.1 is
            // checked before SOAP 1.2.
            if (soapMessage.Contains("\"http://schemas.xmlsoap.org/soap/envelope/"))
                soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
            else if (soapMessage.Contains("\"http://www.w3.org/2003/05/soap-envelope"))
                soapNamespace = "http://www.w3.org/2003/05/soap-envelope";

            // inizializzo namespace xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            // The soap prefix is bound to whichever envelope namespace was found, so the same
            // XPath expressions below work for both SOAP versions.
            nsmgr.AddNamespace("soap", soapNamespace);
            nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsmgr.AddNamespace("add", "http://www.w3.org/2005/08/addressing");

            // The // search finds an Envelope anywhere in the document, not only at the root.
            nodoEnvelope = xmlDoc.SelectSingleNode("//soap:Envelope", nsmgr);
            if (nodoEnvelope == null)
                throw new Exception("Non esiste l'header del messaggio soap");

            // inserisco l'header specifico per l'authentication
            XmlNode nodoHeader = nodoEnvelope.SelectSingleNode("soap:Header", nsmgr);
            // A missing Header is created and placed before Body, because SOAP expects Header to
            // come before Body inside Envelope. If there is no Body, the Header is simply
            // appended.
            if (nodoHeader == null)
            {
                nodoHeader = xmlDoc.CreateElement("soap:Header", soapNamespace);
                XmlNode nodoBody = nodoEnvelope.SelectSingleNode("soap:Body", nsmgr);
                if (nodoBody == null)
                {
                    nodoEnvelope.AppendChild(nodoHeader);
                }
                else
                {
                    nodoEnvelope.InsertBefore(nodoHeader, nodoBody);
                }
            }

            // Verifico la presenza di un elemento WS-Addressing MessageID
            XmlNode nodoMessageId = xmlDoc.SelectSingleNode("//add:MessageID", nsmgr);
            // MessageID is looked up across the whole document, so an existing one anywhere stops
            // a new one being added. When one is added, it goes into the Header as urn:uuid:
            // followed by a fresh GUID.
            if (nodoMessageId == null)
            {
                String provaUUID = Guid.NewGuid().ToString();
                nodoMessageId = xmlDoc.CreateElement("add:MessageID", "http://www.w3.org/2005/08/addressing");
                nodoMessageId.InnerText = "urn:uuid:" + provaUUID;
                nodoHeader.AppendChild(nodoMessageId);
            }

            // verifico se non esista il nodo di autenticazione
            XmlNode nodoSecurity = nodoHeader.SelectSingleNode("wsse:Security", nsmgr);
            // Security is only looked for as a direct child of Header. An existing one is reused,
            // and its content is replaced below.
            if (nodoSecurity == null)
            {
                nodoSecurity = xmlDoc.CreateElement("wsse:Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                nodoHeader.AppendChild(nodoSecurity);
            }

            // The marker is set as text and swapped after serialization, because assigning markup
            // through InnerText would escape it. The string replacement inserts the authentication
            // XML unescaped. Example: an authentication value of <wsse:BinarySecurityToken/> ends
            // up as a child element of Security rather than as &lt;...&gt; text.
            nodoSecurity.InnerText = "[PLACEHOLDER_SECURITY]";

            // imposto dati di autenticazione
            string xmlText = xmlDoc.InnerXml;
            // A null or empty authentication leaves an empty Security element. The returned string
            // is the document's InnerXml, so an XML declaration kept by LoadXml is part of it.
            xmlText = xmlText.Replace("[PLACEHOLDER_SECURITY]", (string.IsNullOrEmpty(authentication) ? string.Empty : authentication));

            return xmlText;
        }

        #region Soap Request
        /// <summary>
        /// Invia la richiesta SOAP al servizio web specificato (SOAP action, URI, soap version, timeout)
        /// </summary>
        [Obsolete("Fails in MIME management. Use SendSoapMessageAndEmbedReferencedResponseAttachment()", false)]
        public string SendSoapMessage(string message, string action, string uri, SoapVersion vers, int timeout,
            SoapSecurityToken secToken, byte[] soapAttachment, X509Certificate2 clientCertificate, 
            X509Certificate2 serverCertificate, string idServiceForLog, bool mtomMode = true, bool thrownExceptionOnWebException = false)
        {
            // Builds the request, writes its body, then reads the reply through GetResponse. The
            // order matters: HttpWebRequest headers and ContentLength can only be set before
            // GetRequestStream is called.
            string SoapToSend = string.Empty;
            string response = string.Empty;
            string soapMessageToLog = String.Empty;
            string mtom;
            try
            {
                // Three independent GUIDs are made here. The first is the multipart boundary. The
                // second is the Content-ID of the root SOAP part, which the start parameter refers
                // to as <0.urn:uuid:...>. The third is the Content-ID of the attachment part.
                String boundary = "uuid:" + Guid.NewGuid().ToString();
                String contentIdHeader = "urn:uuid:" + Guid.NewGuid().ToString();
                string soapAttacmentUUid = Guid.NewGuid().ToString();
				

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));

                // setto certificato client se non nullo
                if(clientCertificate != null)
                {
                    webrequest.ClientCertificates.Add(clientCertificate);
                    LogHelper?.LogInfo($"Utilizzato certificato client \"{clientCertificate.GetNameInfo(X509NameType.SimpleName, true)}\" per connessione SSL", null);
                }
                else
                {
                    LogHelper?.LogInfo($"Certificato client per connessione SSL NON utilizzato", null);
                }

                // Timeout covers GetRequestStream and GetResponse, and ReadWriteTimeout covers
                // reads and writes on the streams. Both take the caller's value in milliseconds.
                webrequest.Timeout = timeout;
                webrequest.ReadWriteTimeout = timeout;

                // SOAP 1.2 carries the action as a Content-Type parameter. SOAP 1.1 uses the
                // SOAPAction header set further down instead.
                if (vers == SoapVersion.SOAP12)
                {
                    // Set the content type to indicate a SOAP 1.2 payload
                    mtom = "application/soap+xml; charset=utf-8";
                    if (!String.IsNullOrEmpty(action)) mtom += ";action=\"" + action + "\"";

                    // With an attachment in MTOM mode the body becomes multipart/related. The type
                    // and start-info parameters say the root part is an XOP-packaged SOAP 1.2
                    // envelope. In base64 mode the plain SOAP 1.2 type is kept, because the
                    // attachment then goes inline in the XML.
                    if (soapAttachment != null && mtomMode)
                    {
                        mtom = "multipart/related";
                        mtom += "; type=\"application/xop+xml\"";
                        mtom += "; boundary=\"" + boundary + "\"";

                        // The start value must equal the Content-ID written into the root part
                        // header below. Example: with boundary uuid:B, root id urn:uuid:R and
                        // action A, the header reads multipart/related;
                        // type="application/xop+xml"; boundary="uuid:B"; start="<0.urn:uuid:R>";
                        // start-info="application/soap+xml"; action="A".
                        mtom += "; start=\"<0." + contentIdHeader + ">\"";
                        mtom += "; start-info=\"application/soap+xml\"";

                        if (!String.IsNullOrEmpty(action))
                        {
                            mtom += "; action=\"" + action + "\"";
                        }
                    }

                    webrequest.ContentType = mtom;
                }
                else
                {
                    // Set the content type header for the SOAP 1.1 request
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }

                // Set the HTTP method
                webrequest.Method = "POST";

                // Set the SOAP action if appropriate
                if (vers == SoapVersion.SOAP11 && !String.IsNullOrEmpty(action))
                    SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Set proxy
                if (!String.IsNullOrEmpty(_proxyServer))
                {
                    // The second argument makes local addresses bypass the proxy. Credentials are
                    // attached only when a username is set.
                    WebProxy _proxy = new WebProxy(_proxyServer, true);
                    if (!String.IsNullOrEmpty(_proxyUsername))
                        _proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                    webrequest.Proxy = _proxy;
                }

                // Build the request envelope
                SoapToSend = CleanEnvelope(message);

                // Every placeholder is matched case-insensitively, and all occurrences are
                // replaced. Without a token, the SAML marker is replaced with nothing, so the
                // literal marker never reaches the server.
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                    secToken != null ? secToken.Assertion : string.Empty, RegexOptions.IgnoreCase);

                // UUID
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                // Each call gets a fresh urn:uuid message id, so two sends of the same template
                // never share one.
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Header
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // Attachment
                string soapFooter = string.Empty;
                // Envelope rewriting and MIME framing happen only for SOAP 1.2 requests that have
                // an attachment.
                if (vers == SoapVersion.SOAP12)
                {
                    if (soapAttachment != null)
                    {

                        // Agregazioni di tag per IHE
                        if (action.Contains("ProvideAndRegisterDocumentSet-b"))
                        {
                            // For the ProvideAndRegisterDocumentSet-b action, SubmitObjectsRequest
                            // is wrapped in ihe:ProvideAndRegisterDocumentSetRequest. The action
                            // must be non-null here. The original opening tag, with its attributes
                            // and namespace declarations, is renamed to the wrapper. A bare
                            // SubmitObjectsRequest is reopened before RegistryObjectList, and the
                            // wrapper is closed after </lcm:SubmitObjectsRequest>. The moved
                            // namespace declarations stay in scope for the inner elements.
                            SoapToSend = Regex.Replace(SoapToSend, "<lcm:SubmitObjectsRequest",
                                "<ihe:ProvideAndRegisterDocumentSetRequest xmlns:ihe=\"urn:ihe:iti:xds-b:2007\"", RegexOptions.IgnoreCase);

                            SoapToSend = Regex.Replace(SoapToSend, "<rim:RegistryObjectList>", "<lcm:SubmitObjectsRequest>\n<rim:RegistryObjectList>",
                                RegexOptions.IgnoreCase);

                            SoapToSend = Regex.Replace(SoapToSend, "</lcm:SubmitObjectsRequest>", "</lcm:SubmitObjectsRequest>\n</ihe:ProvideAndRegisterDocumentSetRequest>",
                                RegexOptions.IgnoreCase);

                            // The Document element is inserted right after
                            // </lcm:SubmitObjectsRequest>. After the previous replacement that tag
                            // is directly followed by the wrapper's closing tag, so Document
                            // becomes the wrapper's last child. In MTOM mode Document holds an
                            // xop:Include pointing at the attachment's Content-ID; in base64 mode
                            // it holds the encoded bytes inline.
                            if (mtomMode)
                            {
                                SoapToSend = Regex.Replace(SoapToSend, "</lcm:SubmitObjectsRequest>", "</lcm:SubmitObjectsRequest>\n<ihe:Document id=\"[PLACEHOLDER_ID]\">\n<xop:Include href=\"cid:[PLACEHOLDER_CDA_UID]\" xmlns:xop=\"http://www.w3.org/2004/08/xop/include\"/>\n</ihe:Document>",
                                    RegexOptions.IgnoreCase);
                                SoapToSend = SoapToSend.Replace("[PLACEHOLDER_CDA_UID]", soapAttacmentUUid);
                            }
                            else // base 64
                            {
                                SoapToSend = Regex.Replace(SoapToSend, "</lcm:SubmitObjectsRequest>", "</lcm:SubmitObjectsRequest>\n<ihe:Document id=\"[PLACEHOLDER_ID]\">[PLACEHOLDER_CDA_BASE64]</ihe:Document>",
                                    RegexOptions.IgnoreCase);
                                SoapToSend = SoapToSend.Replace("[PLACEHOLDER_CDA_BASE64]", Convert.ToBase64String(soapAttachment));
                            }

                            // The rewritten text must now be well-formed XML, or LoadXml throws.
                            // It is parsed only to read the ExtrinsicObject id, which then
                            // replaces [PLACEHOLDER_ID] as the Document id.
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(SoapToSend);

                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                            nsmgr.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                            nsmgr.AddNamespace("ihe", "urn:ihe:iti:xds-b:2007");
                            nsmgr.AddNamespace("lcm", "urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0");
                            nsmgr.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");

                            // GetValue reads the id attribute of the ExtrinsicObject on a SOAP 1.2
                            // path. The soap prefix is fixed to the SOAP 1.2 namespace here,
                            // whatever the envelope declares.
                            string ECR_Id = MilleUtils.GetValue(xmlDoc, nsmgr, "soap:Envelope/soap:Body/ihe:ProvideAndRegisterDocumentSetRequest/lcm:SubmitObjectsRequest/rim:RegistryObjectList/rim:ExtrinsicObject/@id");
                            SoapToSend = SoapToSend.Replace("[PLACEHOLDER_ID]", ECR_Id);
                        }

                        // Prefixes the root part header, whose Content-ID matches the start
                        // parameter, and appends the attachment part header. The raw attachment
                        // bytes are not put in this string; they are written to the stream between
                        // this text and soapFooter. Resulting layout: --boundary, root headers,
                        // envelope, blank line, --boundary, attachment headers, blank line, bytes,
                        // blank line, --boundary--.
                        if (mtomMode)
                        {
                            SoapToSend = "--" + boundary + "\r\n" +
                                 "Content-ID: <0." + contentIdHeader + ">\r\n" +
                                 "Content-Transfer-Encoding: 8bit\r\n" +
                                 "Content-Type: application/xop+xml; charset=utf-8; type=\"application/soap+xml\"\r\n\r\n" +
                                 SoapToSend;

                            // Fill in the MTOM link to the attachment
                            SoapToSend = SoapToSend.Replace("PLACEHOLDER_ATTACHMENT_UUID", "cid:" + soapAttacmentUUid);

                            SoapToSend = SoapToSend + "\r\n\r\n--" + boundary + CRLF;
                            SoapToSend = SoapToSend + "Content-ID: <" + soapAttacmentUUid + ">\r\n" +
                                                      "Content-Transfer-Encoding: binary\r\n" +
                                                      "Content-Type: application/octet-stream\r\n\r\n";

                            soapFooter = "\r\n\r\n--" + boundary + "--\r\n";
                        }
                    }
                }

                Stream myWriter = null;
                // ServicePointManager settings are process-wide, so the allowed TLS versions apply
                // to every later HttpWebRequest in the application, not only to this one.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                try
                {
                    // Without a pinned server certificate, the process-wide callback accepts a
                    // connection only when SSL validation reported no errors. With one, a callback
                    // on this request alone accepts exactly when the presented certificate equals
                    // the pinned one, whatever chain or name errors exist, and it logs the
                    // outcome.
                    if (serverCertificate == null)
                    {
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate,
                            X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };

                        LogHelper?.LogInfo($"Certificato server per connessione SSL NON utilizzato", null);
                    }
                    else
                    {
                        // IMPOSTO IL TIPO DI CERTIFICATO DA ACCETTARE COME SERVER
                        webrequest.ServerCertificateValidationCallback = delegate (object sender, X509Certificate remoteServerCertificate,
                            X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
                            bool verify = remoteServerCertificate.Equals(serverCertificate);
                            LogHelper?.LogInfo($"Verificato certificato server \"{serverCertificate.GetNameInfo(X509NameType.SimpleName, true)}\" per connessione SSL: " +
                                        $"verifica {(verify ? "riuscita" : "fallita")}{Environment.NewLine}{(verify ? "" : $"(certificato remoto = \"{remoteServerCertificate.Subject}\")")}", null);
                            return verify;
                        };
                    }

                    // Get the binary for the request
                    // AGGIUNTO PER GESTIONE CON CARATTERI SPECIALI
                    int TotBytes = 0;
                    // UTF-8 byte counts are used rather than string length, because non-ASCII
                    // characters take several bytes and ContentLength must equal the bytes
                    // written. HttpWebRequest fails the request on a mismatch. Example: an
                    // envelope containing è counts two bytes for that character.
                    byte[] data = Encoding.UTF8.GetBytes(SoapToSend);
                    TotBytes += data.Length;

                    // Get the footer binary (if present)
                    byte[] footer = null;
                    if (!string.IsNullOrEmpty(soapFooter))
                    {
                        footer = Encoding.UTF8.GetBytes(soapFooter);
                        TotBytes += footer.Length;
                    }

                    // Attachment
                    if (soapAttachment != null && mtomMode) TotBytes += soapAttachment.Length;

                    // Set the content length
                    webrequest.ContentLength = Convert.ToInt32(TotBytes);
                    // With KeepAlive off, the connection is closed after this exchange instead of
                    // being kept for reuse.
                    webrequest.KeepAlive = false;

                    // Write the request
                    myWriter = webrequest.GetRequestStream();
                    // The write order follows the layout built above: text part, raw attachment
                    // bytes, then footer. The log copy mirrors it, with the attachment decoded as
                    // UTF-8 text.
                    myWriter.Write(data, 0, data.Length);
                    soapMessageToLog = SoapToSend;

                    // Attachment
                    if (soapAttachment != null && mtomMode)
                    {
                        myWriter.Write(soapAttachment, 0, soapAttachment.Length);
                        soapMessageToLog += System.Text.Encoding.UTF8.GetString(soapAttachment);
                    }

                    // Write the footer
                    if (footer != null)
                    {
                        myWriter.Write(footer, 0, footer.Length);
                        soapMessageToLog += soapFooter;
                    }

                    // Close the Stream object
                    myWriter.Close();
                }
                catch (Exception ex)
                {
                    // Closing the stream is attempted before the exception is rethrown. A failure
                    // while closing is swallowed, so the write error is the one that propagates.
                    try
                    {
                        if (myWriter != null) myWriter.Close();
                    }
                    catch
                    { }
                    throw ex;
                }

                // Inizio LOG
                LogHelper?.LogRequest(soapMessageToLog, idServiceForLog, soapAttachment != null && mtomMode ? ".txt" : ".xml");
                // Fine LOG

                response = GetResponse(webrequest, thrownExceptionOnWebException, idServiceForLog);

                // Inizio LOG
                LogHelper?.LogResponse(response, idServiceForLog, ".xml");
                // Fine LOG 
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // GetResponse may return an HTTP error body instead of throwing when
            // thrownExceptionOnWebException is false. Callers therefore cannot rely on an
            // exception to detect a failed call.
            return response;
        }

        /// <summary>
        /// Invia la richiesta SOAP al servizio web specificato (SOAP action, URI, soap version, timeout)
        /// </summary>
        [Obsolete("Fails in MIME management. Use SendSoapMessageAndGetReferencedBinaryAttachment()", false)]
        public String SendSoapMessage(string message, string action, string uri, SoapVersion vers, int timeout,
            SoapSecurityToken secToken, byte[] soapAttachment, X509Certificate2 clientCertificate, string idServiceForLog, out byte[] binaryAttach)
        {
            // This variant returns the reply's PDF bytes through binaryAttach. Request building
            // mirrors the overload above, but without IHE rewriting, server-certificate pinning or
            // an mtomMode choice, and with fixed 120000 ms timeouts.
            string SoapToSend = string.Empty;
            string response = string.Empty;
            string soapMessageToLog = string.Empty;

            try
            {
                String boundary = "uuid:" + Guid.NewGuid().ToString();
                String contentIdHeader = "urn:uuid:" + Guid.NewGuid().ToString();
                string soapAttacmentUUid = Guid.NewGuid().ToString();

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));

                if (clientCertificate != null)
                    webrequest.ClientCertificates.Add(clientCertificate);

                // testo 06/12/2022
                webrequest.Timeout = 120000;
                webrequest.ReadWriteTimeout = 120000;

                if (vers == SoapVersion.SOAP12)
                {
                    // Set the content type to indicate a SOAP 1.2 payload
                    string mtom = "application/soap+xml; charset=utf-8";
                    if (!String.IsNullOrEmpty(action)) mtom += ";action=\"" + action + "\"";

                    webrequest.ContentType = mtom;
                }
                else
                {
                    // Set the content type header for the SOAP 1.1 request
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }

                // Set the HTTP method
                webrequest.Method = "POST";

                // Set the SOAP action if appropriate
                if (vers == SoapVersion.SOAP11 && !String.IsNullOrEmpty(action))
                    SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Set proxy
                if (!String.IsNullOrEmpty(ProxyServer))
                {
                    WebProxy _proxy = new WebProxy(ProxyServer, true);
                    if (!String.IsNullOrEmpty(ProxyUsername))
                        _proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                    webrequest.Proxy = _proxy;
                }

                // Build the request envelope
                SoapToSend = CleanEnvelope(message);

                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                    secToken != null ? secToken.Assertion : string.Empty, RegexOptions.IgnoreCase);

                if (secToken != null)
                    SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                        secToken.Assertion, RegexOptions.IgnoreCase);

                // UUID
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Header
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // Attachment
                string soapFooter = string.Empty;
                // With an attachment, the body always gets the MIME framing used by the MTOM path
                // above, because this overload has no inline base64 alternative.
                if (vers == SoapVersion.SOAP12)
                {
                    if (soapAttachment != null)
                    {
                        SoapToSend = "--" + boundary + "\r\n" +
                             "Content-ID: <0." + contentIdHeader + ">\r\n" +
                             "Content-Transfer-Encoding: 8bit\r\n" +
                             "Content-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"\r\n\r\n" +
                             SoapToSend;

                        // Fill in the MTOM link to the attachment
                        SoapToSend = SoapToSend.Replace("PLACEHOLDER_ATTACHMENT_UUID", "cid:" + soapAttacmentUUid);

                        SoapToSend = SoapToSend + "\r\n\r\n--" + boundary + CRLF;
                        SoapToSend = SoapToSend + "Content-ID: <" + soapAttacmentUUid + ">\r\n" +
                                                  "Content-Transfer-Encoding: binary\r\n" +
                                                  "Content-Type: application/octet-stream\r\n\r\n";

                        soapFooter = "\r\n\r\n--" + boundary + "--\r\n";
                    }


                }

                Stream myWriter = null;

                try
                {
                    // Replaces whatever process-wide callback was set before, including one set by
                    // another call, with the check that accepts only error-free connections.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Get the binary for the request
                    // AGGIUNTO PER GESTIONE CON CARATTERI SPECIALI
                    int TotBytes = 0;
                    byte[] data = Encoding.UTF8.GetBytes(SoapToSend);
                    TotBytes += data.Length;

                    // Get the footer binary (if present)
                    byte[] footer = null;
                    if (!string.IsNullOrEmpty(soapFooter))
                    {
                        footer = Encoding.UTF8.GetBytes(soapFooter);
                        TotBytes += footer.Length;
                    }

                    // Attachment
                    if (soapAttachment != null) TotBytes += soapAttachment.Length;

                    // Set the content length
                    webrequest.ContentLength = Convert.ToInt32(TotBytes); // data.Length
                    webrequest.KeepAlive = false; // Proviamo !!!!!  NB TYPE=soap per soap inbound andrebbe a TRUE

                    // Write the request
                    myWriter = webrequest.GetRequestStream();
                    myWriter.Write(data, 0, data.Length);
                    soapMessageToLog = SoapToSend;

                    // Attachment
                    if (soapAttachment != null)
                    {
                        myWriter.Write(soapAttachment, 0, soapAttachment.Length);
                        // The log string is rebuilt from SoapToSend plus the attachment decoded as
                        // UTF-8. The footer is added next when present.
                        soapMessageToLog = SoapToSend + System.Text.Encoding.UTF8.GetString(soapAttachment);
                    }

                    // Write the footer
                    if (footer != null)
                    {
                        myWriter.Write(footer, 0, footer.Length);
                        soapMessageToLog += soapFooter;
                    }

                    // Close the Stream object
                    myWriter.Close();
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (myWriter != null) myWriter.Close();
                    }
                    catch
                    { }
                    throw ex;
                }

                // Inizio LOG
                LogHelper?.LogRequest(soapMessageToLog, idServiceForLog, soapAttachment != null ? ".txt" : ".xml");
                // Fine LOG

                response = GetResponsWithPdfBinaryAttach(webrequest, out binaryAttach);

                // Inizio LOG
                LogHelper?.LogResponse(response, idServiceForLog, ".xml");
                // Fine LOG 
            }
            catch (Exception ex)
            {
                // Errors are logged here before being rethrown, since
                // GetResponsWithPdfBinaryAttach leaves HTTP errors unlogged.
                LogHelper?.LogError(ex.Message, ex);
                throw ex;
            }

            return response;
        }

        private string CleanEnvelope(string SourceMessg)
        {
            // Compacts the envelope so that the literal tag matches used later, such as
            // <rim:RegistryObjectList>, find their targets. The steps remove whitespace between
            // tags, every CR and LF anywhere including inside text values, then spaces right after
            // > or right before <. Example: <a>\r\n  <b> x </b>\r\n</a> becomes <a><b>x</b></a>.
            string strCleaned = Regex.Replace(SourceMessg, @">[\s]+<", "><", RegexOptions.IgnoreCase);
            // Primo in quanto dati salvati come varchar anche se non ce né bisogno
            strCleaned = Regex.Replace(strCleaned, @"[\r\n]+", "", RegexOptions.IgnoreCase);
            // Rimuove spazi multipli all'interno dei tag e spazi in testa e coda
            strCleaned = Regex.Replace(strCleaned, @">[ ]+", ">", RegexOptions.IgnoreCase);
            strCleaned = Regex.Replace(strCleaned, @"[ ]+<", "<", RegexOptions.IgnoreCase);
            return strCleaned;
        }

        /// <summary>
        /// Method and Accept are restricted headers that WebHeaderCollection.Add rejects on an
        /// HttpWebRequest, so they are routed to their properties. Every other name, such as
        /// SOAPAction, goes into Headers.
        /// </summary>
        private void SetHeader(HttpWebRequest webrequest, string Name, string Value)
        {
            switch (Name)
            {
                case "Method": webrequest.Method = Value; break;
                case "Accept": webrequest.Accept = Value; break;
                default: webrequest.Headers.Add(Name, Value); break;
            }
        }

        protected static string GetSingleNodeValue(XmlNode ParentNode, string Path)
        {
            if (ParentNode == null) return null;

            // Converto i nodi path in local-name()
            string[] nodi = Path.Split('/');
            string path = ".";
            foreach (string nodo in nodi) path += string.Format("//*[local-name()='{0}']", nodo);

            XmlNode node = ParentNode.SelectSingleNode(path);
            if (node != null) return node.InnerText;
            return null;
        }
        #endregion

        #region Soap Response
        /// <summary>
        /// Gets the SOAP response from the web request object
        /// </summary>
        /// <param name="webrequest"></param>
        /// <returns></returns>
        [Obsolete("Fails in MIME management. Use GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment()", false)]
        protected string GetResponse(HttpWebRequest webrequest, bool thrownExceptionOnWebException, string idServiceForLog = "")
        {
            // Reads the whole reply as UTF-8 text. For a multipart reply it returns the text of
            // the selected XML part from its declaration onward; otherwise it returns the whole
            // body. HTTP errors are returned or thrown depending on thrownExceptionOnWebException.
            StreamReader srGetResp = null;
            string results = String.Empty;
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)webrequest.GetResponse();
                // AGGIUNTO PERCHE' NORMALMENTE LA NOSTRA RISP. E' UTF-8 FORZANDOLO LA PRENDE SENZA BOM (CON CARATTERI STRANI) 
                System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
                srGetResp = new StreamReader(resp.GetResponseStream(), enc);

                string content = srGetResp.ReadToEnd();

                // Gestione DIM in allegato
                int startIndex = resp.ContentType.ToLower().IndexOf("boundary=");
                // The boundary parameter is parsed only when it appears after index 0 of the
                // Content-Type. Its value runs to the next ; or to the end, loses its quotes and
                // gets the -- prefix. Example: multipart/related; boundary="uuid:X"; type=...
                // gives --uuid:X.
                if (startIndex > 0)
                {
                    startIndex += "boundary=".Length;
                    int endIndex = resp.ContentType.IndexOf(";", startIndex) > -1 ? resp.ContentType.IndexOf(";", startIndex) : resp.ContentType.Length;
                    var boundary = "--" + resp.ContentType.Substring(startIndex, endIndex - startIndex);
                    boundary = boundary.Replace("\"", string.Empty);
                    List<string> mimeHeadAndSoap = new List<string>();

                    int index = -1;
                    int lastStartIndex = 0;

                    // Collects the text between consecutive delimiters. Each part starts two
                    // characters after a delimiter, skipping its CRLF, and ends two characters
                    // before the next one. Text before the first delimiter is skipped while
                    // lastStartIndex is still 0. Example: --b\r\nP1\r\n--b\r\nP2\r\n--b-- yields
                    // P1 and P2, because the closing --b-- only ends the last part.
                    while ((index = content.IndexOf(boundary, index + 1)) >= 0)
                    {
                        if (lastStartIndex > 0)
                            mimeHeadAndSoap.Add(content.Substring(lastStartIndex, index - lastStartIndex - 2));
                        lastStartIndex = index + boundary.Length + 2;
                    }

                    string soapResponse = string.Empty;
                    int soapResponseIndex = -1;

                    // Every part is scanned, and a later part containing <?xml overrides an
                    // earlier one, so the last such part wins, taken from its declaration onward.
                    // A part without an XML declaration is never selected.
                    for (int i = 0; i < mimeHeadAndSoap.Count; i++)
                    {
                        string soapOrMime = mimeHeadAndSoap[i];
                        int startSoapResponse = soapOrMime.IndexOf("<?xml");

                        if (startSoapResponse < 0)
                        {
                            continue;
                        }

                        soapResponse = soapOrMime.Substring(startSoapResponse);
                        soapResponseIndex = i;
                    }

                    // A multipart reply with no XML part is treated as a failure, which the
                    // general catch below logs and rethrows.
                    if (soapResponseIndex < 0) throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!");

                    // preipetazione 14/05/2024 - salvataggio allegato file CDA2.0
                    int referencedChildOfSoapResponseIndex = soapResponse.IndexOf("<xop:Include");
                    if (referencedChildOfSoapResponseIndex >= 0)
                    {
                        referencedChildOfSoapResponseIndex = referencedChildOfSoapResponseIndex + 23;
                        string idContent = soapResponse.Substring(referencedChildOfSoapResponseIndex, soapResponse.IndexOf("\"", referencedChildOfSoapResponseIndex) - referencedChildOfSoapResponseIndex);
                        idContent = "Content-ID: <" + HttpUtility.UrlDecode(idContent) + ">";
                        for (int i = 0; i < mimeHeadAndSoap.Count; i++)
                        {
                            if (i == soapResponseIndex)
                                continue;
                            string part = mimeHeadAndSoap[i];
                            foreach (string item in mimeHeadAndSoap)
                            {
                                startIndex = item.IndexOf(idContent);
                                if (startIndex < 0)
                                    continue;
                                startIndex = item.IndexOf("\r\n\r\n");
                                if (startIndex < 0)
                                    break;
                                startIndex += 2;
                                string referencedBody = item.Substring(startIndex);
                                mimeHeadAndSoap[i] = part.Remove(referencedChildOfSoapResponseIndex, part.IndexOf(">", referencedChildOfSoapResponseIndex) - referencedChildOfSoapResponseIndex);
                                mimeHeadAndSoap[i] = part.Insert(referencedChildOfSoapResponseIndex, referencedBody);
                            }
                            // toglie intestazione
                            startIndex = mimeHeadAndSoap[i].IndexOf("\r\n\r\n");
                            startIndex += "\r\n\r\n".Length;
                            mimeHeadAndSoap[i] = mimeHeadAndSoap[i].Substring(startIndex);
                        }
                    }

                    results = soapResponse;
                }
                else
                {
                    results = content;
                }
                //gestione eccezione su servizio di testing
            }
            catch (WebException webEx)
            {
                // The HTTP error is logged. When the server's error body can be read, it is also
                // saved under the service id with an _EXCEPTION_STREAM suffix. Failures while
                // reading or logging the body are ignored.
                LogHelper?.LogError(webEx.Message, webEx);

                string errorBody = webEx.Message;
                //SALVO ECCEZIONE COMPLETA
                if (webEx.Response != null)
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            errorBody = reader.ReadToEnd();
                            try
                            {
                                LogHelper?.LogResponse(errorBody, idServiceForLog + "_EXCEPTION_STREAM", ".xml");
                            }
                            catch
                            { }
                        }
                    }
                    catch
                    {
                    }
                }

                // A body consisting of the literal text undefined falls back to the exception
                // message. Any other body, or the message when none was read, becomes the result.
                results = !"undefined".Equals(errorBody) ? errorBody : webEx.Message;

                // TEST
                if (thrownExceptionOnWebException)
                {
                    // When the caller asks for exceptions, ErrorCode and Description are read by
                    // local name from an XML error body and appended to a new WebException
                    // message, for example "... (E1 - Bad input)". That exception is also logged
                    // as JSON. If the body is not XML, parsing throws, the empty catch skips this
                    // step, and the original WebException is thrown.
                    try
                    {
                        //SALVO ECCEZIONE FORMATO JSON
                        XDocument XmlDoc;
                        XmlDoc = XDocument.Parse(results);

                        string ErrorCode = XmlDoc.Descendants().Where(d => d?.Name?.LocalName?.Equals("ErrorCode") == true)?.FirstOrDefault()?.Value;
                        string Description = XmlDoc.Descendants().Where(d => d?.Name?.LocalName?.Equals("Description") == true)?.FirstOrDefault()?.Value;

                        webEx = new WebException(webEx.Message + $" ({ErrorCode} - {Description})", webEx.InnerException, webEx.Status, webEx.Response);

                        LogHelper?.LogResponse(JsonConvert.SerializeObject(webEx), idServiceForLog + "_EXCEPTION", ".json");
                    }
                    catch
                    { }
                    throw webEx;
                }
                // FINE TEST
            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw ex;
            }
            finally
            {
                // The finally block runs on every path and closes the reader and the response.
                // Closing the response releases the underlying connection.
                if (srGetResp != null) srGetResp.Close();
                if (resp != null) resp.Close();
            }

            return results;
        }

        /// <summary>
        /// Copies the stream to its end in 1024-byte chunks. The stream itself is left open;
        /// callers close it through the response in their finally blocks.
        /// </summary>
        private byte[] GetData(Stream input)
        {
            MemoryStream ms = new MemoryStream();
            int read = 0;
            byte[] buffer = new byte[1024];
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, read);
            }
            return ms.ToArray();
        }

        private byte[] GetAttachmentData(byte[] data, byte[] boundary1, byte[] boundary2)
        {
            long i;
            long j;
            long startIndex;
            bool isAttachments;
            int actualStart;
            int actualEnd;
            int actualLength;
            byte[] temp;
            if (((data != null) && (boundary1 != null)) && boundary2 != null)
            {
                if (boundary1.Length > data.Length)
                {
                    return null;
                }
                actualStart = 0;
                for (i = 0; i < data.Length; i++)
                {
                    startIndex = i;
                    isAttachments = true;
                    for (j = 0; j < boundary1.Length; j++)
                    {
                        if (data[startIndex] != boundary1[j])
                        {
                            isAttachments = false;
                            break;
                        }
                        if (startIndex < data.Length)
                        {
                            startIndex++;
                        }
                    }
                    if (isAttachments)
                    {
                        actualStart = Convert.ToInt32(startIndex - boundary1.Length);
                    }
                }

                actualStart = actualStart + boundary1.Length;
                actualEnd = data.Length - boundary2.Length;
                actualLength = actualEnd - actualStart;

                try
                {
                    temp = new byte[actualLength];
                    Array.Copy(data, actualStart, temp, 0, actualLength);
                    return temp;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans every position for boundary1, keeps the last match, and returns the bytes from the
        /// start of that match to the end of data, so the marker itself is included. Example: data
        /// xx%PDF-abc with marker %PDF- returns %PDF-abc. With no match actualStart stays 0 and the
        /// whole buffer is returned. Null comes back for null inputs or a marker longer than data.
        /// </summary>
        private byte[] GetAttachmentData(byte[] data, byte[] boundary1)
        {
            long i;
            long j;
            long startIndex;
            bool isAttachments;
            int actualStart;
            int actualEnd;
            int actualLength;
            byte[] temp;
            if ((data != null) && (boundary1 != null))
            {
                if (boundary1.Length > data.Length)
                {
                    return null;
                }
                actualStart = 0;
                for (i = 0; i < data.Length; i++)
                {
                    startIndex = i;
                    isAttachments = true;
                    for (j = 0; j < boundary1.Length; j++)
                    {
                        if (data[startIndex] != boundary1[j])
                        {
                            isAttachments = false;
                            break;
                        }
                        if (startIndex < data.Length)
                        {
                            startIndex++;
                        }
                    }
                    if (isAttachments)
                    {
                        actualStart = Convert.ToInt32(startIndex - boundary1.Length);
                    }
                }

                actualStart = actualStart + 0;
                actualEnd = data.Length;
                actualLength = actualEnd - actualStart;

                try
                {
                    temp = new byte[actualLength];
                    Array.Copy(data, actualStart, temp, 0, actualLength);
                    return temp;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        [Obsolete("Fails in MIME management. Use GetResponseSoapEnvelopeAndReferencedBinaryAttachment()", false)]
        protected string GetResponsWithPdfBinaryAttach(HttpWebRequest webrequest, out byte[] binaryAttach)
        {
            // The whole reply is read once as bytes, so the same data can feed both the PDF
            // extraction and the text parsing below.
            List<string> mimeHeaderAndSoapAndOtherMimeElement = new List<string>();
            StreamReader srGetResp = null;
            string results = String.Empty;
            HttpWebResponse resp = null;

            binaryAttach = null;

            try
            {
                resp = (HttpWebResponse)webrequest.GetResponse();

                //SALVO STREAM ORIGINALE
                byte[] buffer = GetData(resp.GetResponseStream());

                // binaryAttach receives everything from the last %PDF- marker to the final byte of
                // the reply. If the marker is absent, it receives the whole reply.
                byte[] boundaryBytes1 = Encoding.UTF8.GetBytes("%PDF-");
                binaryAttach = GetAttachmentData(buffer, boundaryBytes1);

                //TRASFORMO BYTES IN STRING PER FARE L'ELENCO DEGLI ELEMENTI CON IL BOUNDARY
                MemoryStream memoryStream = new MemoryStream(buffer);
                // A StreamReader with no explicit encoding detects a byte order mark and otherwise
                // decodes as UTF-8. Binary content is decoded too, but only the XML part of the
                // text is used.
                StreamReader streamReader = new StreamReader(memoryStream);
                string currVal = streamReader.ReadToEnd();

                //EHDLABIII-1023 Salvataggio DOC negli allegati del PTR
                int startIndex = resp.ContentType.ToLower().IndexOf("boundary=");
                // Boundary parsing, splitting and XML-part selection work as in GetResponse. The
                // attachment was already taken from the raw bytes above, so no xop:Include
                // handling follows.
                if (startIndex > 0)
                {
                    startIndex += "boundary=".Length;
                    int endIndex = resp.ContentType.IndexOf(";", startIndex) > -1 ? resp.ContentType.IndexOf(";", startIndex) : resp.ContentType.Length;

                    var boundary = "--" + resp.ContentType.Substring(startIndex, endIndex - startIndex);
                    boundary = boundary.Replace("\"", string.Empty);

                    int index = -1;
                    int lastStartIndex = 0;

                    while ((index = currVal.IndexOf(boundary, index + 1)) >= 0)
                    {
                        if (lastStartIndex > 0)
                            mimeHeaderAndSoapAndOtherMimeElement.Add(currVal.Substring(lastStartIndex, index - lastStartIndex - 2));
                        lastStartIndex = index + boundary.Length + 2;
                    }

                    string soapResponse = string.Empty;
                    int soapResponseIndex = -1;

                    for (int i = 0; i < mimeHeaderAndSoapAndOtherMimeElement.Count; i++)
                    {
                        string soapOrMime = mimeHeaderAndSoapAndOtherMimeElement[i];
                        int startSoapResponse = soapOrMime.IndexOf("<?xml");

                        if (startSoapResponse < 0)
                        {
                            continue;
                        }

                        soapResponse = soapOrMime.Substring(startSoapResponse);
                        soapResponseIndex = i;
                    }

                    if (soapResponseIndex < 0) throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!");

                    results = soapResponse;
                }
                else
                {
                    results = currVal;
                }
                //gestione eccezione su servizio di testing
            }
            catch (WebException webEx)
            {
                // HTTP errors are not rethrown. The server's error body, or the exception message
                // when no body can be read, becomes the return value. binaryAttach stays null,
                // because it is assigned only after GetResponse succeeds.
                String errorBody = webEx.Message;
                //SALVO ECCEZIONE COMPLETA
                if (webEx.Response != null)
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            errorBody = reader.ReadToEnd();
                        }
                    }
                    catch
                    { }
                }
                results = errorBody;

            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw;
            }
            finally
            {
                if (srGetResp != null) srGetResp.Close();
                if (resp != null) resp.Close();
            }

            return results;
        }

        [Obsolete("Fails in MIME management. Use GetResponseString()", false)]
        protected string GetResponse2(HttpWebRequest webrequest, out List<string> oRespContent)
        {
            // Returns the selected XML text and, through oRespContent, every part found. The list
            // is empty when the reply is not multipart or when an HTTP error occurred.
            List<string> mimeHeaderAndSoapAndOtherMimeElement = new List<string>();
            StreamReader srGetResp = null;
            string results = String.Empty;
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)webrequest.GetResponse();

                //SALVO STREAM ORIGINALE
                byte[] buffer = GetData(resp.GetResponseStream());

                //TRASFORMO BYTES IN STRING PER FARE L'ELENCO DEGLI ELEMENTI CON IL BOUNDARY
                MemoryStream memoryStream = new MemoryStream(buffer);
                StreamReader streamReader = new StreamReader(memoryStream);
                string currVal = streamReader.ReadToEnd();

                //EHDLABIII-1023 Salvataggio DOC negli allegati del PTR
                int startIndex = resp.ContentType.ToLower().IndexOf("boundary=");
                if (startIndex > 0)
                {
                    startIndex += "boundary=".Length;
                    int endIndex = resp.ContentType.IndexOf(";", startIndex) > -1 ? resp.ContentType.IndexOf(";", startIndex) : resp.ContentType.Length;
                    var boundary = "--" + resp.ContentType.Substring(startIndex, endIndex - startIndex);
                    boundary = boundary.Replace("\"", string.Empty);

                    int index = -1;
                    int lastStartIndex = 0;

                    while ((index = currVal.IndexOf(boundary, index + 1)) >= 0)
                    {
                        if (lastStartIndex > 0)
                            mimeHeaderAndSoapAndOtherMimeElement.Add(currVal.Substring(lastStartIndex, index - lastStartIndex - 2));
                        // Unlike GetResponse, the stored start position is the delimiter's own
                        // index, so each collected part begins with --boundary and its CRLF.
                        lastStartIndex = index;
                    }

                    string soapResponse = string.Empty;
                    int soapResponseIndex = -1;

                    for (int i = 0; i < mimeHeaderAndSoapAndOtherMimeElement.Count; i++)
                    {
                        string soapOrMime = mimeHeaderAndSoapAndOtherMimeElement[i];
                        int startSoapResponse = soapOrMime.IndexOf("<?xml");

                        if (startSoapResponse < 0)
                        {
                            continue;
                        }

                        soapResponse = soapOrMime.Substring(startSoapResponse);
                        soapResponseIndex = i;
                    }

                    if (soapResponseIndex < 0) throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!");

                    results = soapResponse;
                }
                else
                {
                    results = currVal;
                }
                //gestione eccezione su servizio di testing
            }
            catch (WebException webEx)
            {
                LogHelper?.LogError(webEx.Message, webEx);

                string errorBody = webEx.Message;
                //SALVO ECCEZIONE COMPLETA
                if (webEx.Response != null)
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            errorBody = reader.ReadToEnd();
                        }
                    }
                    catch
                    { }
                }
                // An HTTP error body becomes the return value instead of an exception, as in
                // GetResponsWithPdfBinaryAttach, but here the error is logged first.
                results = errorBody;

            }
            catch (Exception ex)
            {
                LogHelper?.LogError(ex.Message, ex);
                throw;
            }
            finally
            {
                if (srGetResp != null) srGetResp.Close();
                if (resp != null) resp.Close();
            }

            oRespContent = mimeHeaderAndSoapAndOtherMimeElement;
            return results;
        }


        /// <summary>
        /// Wraps Regex.Replace so a failure names the parameter and pattern, for example "Errore
        /// sul parametro 'WS URI' (PLACEHOLDER_HEADER_TO)". Matching is case-insensitive, and the
        /// replacement is read as a regex replacement string, so $ sequences in it act as
        /// substitution tokens.
        /// </summary>
        protected string RegexReplace(string Input, string Pattern, string Replacement, string ParameterDesc)
        {
            string risultato;
            try
            {
                risultato = Regex.Replace(Input, Pattern, Replacement, RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Errore sul parametro '{0}' ({1})", ParameterDesc, Pattern), ex);
            }
            return risultato;
        }
        #endregion

        [Obsolete("Fails in MIME management. Use SendSoapMessageWithBasicAuthAndGetReferencedBinaryAttachment()", false)]
        public string SendSoapMessageWithBasicAuth(string username, string password, string message, string action, string uri, SoapVersion Vers, int TOut, byte[] soapAttachment, out string SoapToSend, out byte[] binaryAttach)
        {
            // Sends with HTTP Basic authentication and reads the reply through
            // GetResponsWithPdfBinaryAttach. The SoapToSend out parameter returns the built text
            // part, including MIME headers but without the raw attachment bytes and footer.
            string respStr = string.Empty;
            string responseString = string.Empty;
            string auth = string.Empty;
            try
            {
                String boundary = "uuid:" + Guid.NewGuid().ToString();
                String contentIdHeader = "urn:uuid:" + Guid.NewGuid().ToString();
                string soapAttacmentUUid = Guid.NewGuid().ToString();

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                webrequest.Timeout = 120000;
                webrequest.ReadWriteTimeout = 120000;

                // Basic credentials are username:password encoded as ISO-8859-1 and then Base64.
                // Example: u and p give u:p, bytes 75 3A 70, and the header value Basic dTpw.
                auth = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                webrequest.Headers.Add("Authorization", "Basic " + auth);

                if (Vers == SoapVersion.SOAP12)
                {
                    // Set the content type to indicate a SOAP 1.2 payload
                    string mtom = "application/soap+xml; charset=utf-8";
                    if (!String.IsNullOrEmpty(action)) mtom += ";action=\"" + action + "\"";

                    webrequest.ContentType = mtom;
                }
                else
                {
                    // Set the content type header for the SOAP 1.1 request
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }

                // Set the HTTP method
                webrequest.Method = "POST";

                // Set the SOAP action if appropriate
                if (Vers == SoapVersion.SOAP11 && !String.IsNullOrEmpty(action))
                    SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Set proxy
                if (!String.IsNullOrEmpty(ProxyServer))
                {
                    WebProxy _proxy = new WebProxy(ProxyServer, true);
                    if (!String.IsNullOrEmpty(ProxyUsername))
                        _proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                    webrequest.Proxy = _proxy;
                }

                // Build the request envelope
                SoapToSend = CleanEnvelope(message);
                // Only the message id and To header placeholders are filled here. This method has
                // no SAML token and leaves PLACEHOLDER_SAMLASSERTION as it is.
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Header
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // Attachment
                string soapFooter = string.Empty;
                if (Vers == SoapVersion.SOAP12)
                {
                    if (soapAttachment != null)
                    {
                        SoapToSend = "--" + boundary + "\r\n" +
                             "Content-ID: <0." + contentIdHeader + ">\r\n" +
                             "Content-Transfer-Encoding: 8bit\r\n" +
                             "Content-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"\r\n\r\n" +
                             SoapToSend;

                        // Fill in the MTOM link to the attachment
                        SoapToSend = SoapToSend.Replace("PLACEHOLDER_ATTACHMENT_UUID", "cid:" + soapAttacmentUUid);

                        SoapToSend = SoapToSend + "\r\n\r\n--" + boundary + CRLF;
                        SoapToSend = SoapToSend + "Content-ID: <" + soapAttacmentUUid + ">\r\n" +
                                                  "Content-Transfer-Encoding: binary\r\n" +
                                                  "Content-Type: application/octet-stream\r\n\r\n";

                        soapFooter = "\r\n\r\n--" + boundary + "--\r\n";
                    }
                }

                Stream myWriter = null;
                try
                {
                    // Sets the same process-wide callback and TLS versions as the other send
                    // methods, replacing any earlier setting for the whole application.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Get the binary for the request
                    respStr = SoapToSend + soapFooter;

                    // AGGIUNTO PER GESTIONE CON CARATTERI SPECIALI
                    int TotBytes = 0;
                    byte[] data = Encoding.UTF8.GetBytes(SoapToSend);
                    TotBytes += data.Length;

                    // Get the footer binary (if present)
                    byte[] footer = null;
                    if (!string.IsNullOrEmpty(soapFooter))
                    {
                        footer = Encoding.UTF8.GetBytes(soapFooter);
                        TotBytes += footer.Length;
                    }

                    if (soapAttachment != null) TotBytes += soapAttachment.Length;

                    // Set the content length
                    webrequest.ContentLength = Convert.ToInt32(TotBytes); ; // data.Length
                    webrequest.KeepAlive = false;

                    // Write the request
                    myWriter = webrequest.GetRequestStream();
                    myWriter.Write(data, 0, data.Length);

                    // Attachment
                    if (soapAttachment != null) myWriter.Write(soapAttachment, 0, soapAttachment.Length);

                    // Write the footer
                    if (footer != null) myWriter.Write(footer, 0, footer.Length);

                    // Close the Stream object
                    myWriter.Close();
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (myWriter != null)
                            myWriter.Close();
                    }
                    catch
                    { }
                    throw ex;
                }

                responseString = GetResponsWithPdfBinaryAttach(webrequest, out binaryAttach);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return responseString;
        }

        public static void ThrowSoapFaultException(string soapResponseMessage, LogExFunction delegateLog)
        {
            // Parses the text and delegates. Text that is not XML throws an XmlException before
            // any fault check is made.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(soapResponseMessage);
            ThrowSoapFaultException(doc, delegateLog);
        }

        public static void ThrowSoapFaultException(XmlDocument doc, LogExFunction delegateLog)
        {
            // inizializzo namespace xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Both envelope namespaces are registered, so one XPath union finds a SOAP 1.1 or SOAP
            // 1.2 fault. A document without a fault returns normally, which is how a caller knows
            // the reply was not a fault.
            nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsmgr.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");
            nsmgr.AddNamespace("soap12", "http://www.w3.org/2003/05/soap-envelope");

            // A SOAP 1.1 or a SOAP 1.2 fault
            XmlNode nodeFault = doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault | //soap12:Envelope/soap12:Body/soap12:Fault", nsmgr);
            if (nodeFault == null)
                return;

            XmlNode nodo;
            try
            {
                // These lookups start with //, which in XPath searches the whole document from its
                // root. They match by local name, whatever the namespace. A missing field gives an
                // empty string and a missing detail gives a null node, so a SOAP 1.2 fault, which
                // uses Code and Reason, yields empty code and string here.
                nodo = nodeFault.SelectSingleNode("//*[local-name()='faultcode']");
                string codice = (nodo == null ? string.Empty : nodo.InnerText);

                nodo = nodeFault.SelectSingleNode("//*[local-name()='faultstring']");
                string stringa = (nodo == null ? string.Empty : nodo.InnerText);

                nodo = nodeFault.SelectSingleNode("//*[local-name()='faultactor']");
                string attore = (nodo == null ? string.Empty : nodo.InnerText);

                nodo = nodeFault.SelectSingleNode("//*[local-name()='detail']");
                XmlNode dettaglio = (nodo == null ? null : nodo.ChildNodes[0]);

                nodo = nodeFault.SelectSingleNode("//*[local-name()='detail']");
                string dettaglio_text = (nodo == null ? string.Empty : nodo.InnerText);

                // A non-empty detail text is logged through the delegate. If it contains err_00044
                // in any letter case, a SoapClientException with faultcode and faultstring is
                // thrown. Otherwise a SoapException carrying code, string, actor and the first
                // detail child is thrown.
                if (!string.IsNullOrEmpty(dettaglio_text))
                {
                    delegateLog?.Invoke(dettaglio_text, LogLevel.Error, System.Reflection.MethodBase.GetCurrentMethod().Name, null);

                    // GENERA ECCEZIONE X GESTIRE CODICE CONTINGENTE
                    if (dettaglio_text.ToLower().Contains("err_00044"))
                        throw new SoapClientException(codice, stringa);
                }


                // GESTIONE GENERICA DEL FAULT INDIPENDENTEMIMENTE DAL CODICE (DEFAULT IN CASO DI ERRORE INIZIALE)
                throw new SoapException(stringa, new XmlQualifiedName(codice), attore, dettaglio);

            }
            // A SOAP 1.2 fault with a Detail goes on to the SOAP 1.2 branch below
            catch (SoapException ex) when (nodeFault.SelectSingleNode("soap12:Detail", nsmgr) == null)
            {
                // The filter is evaluated before the stack unwinds. A SoapException from a fault
                // without a soap12:Detail child is rethrown here. When such a Detail exists, the
                // exception goes on to the general handler below.
                throw ex; // Eccezione gestita con fault
            }
            catch (Exception)
            {
                // SOAP 1.2
                string msg = "";
                // Reached for a SoapException whose fault has soap12:Detail, and for any exception
                // that is not a SoapException. It expects an unqualified detail or a soap12:Detail
                // child whose first child holds wsrf-bf:Description and wsrf-bf:ErrorCode, and
                // turns them into a SoapClientException. If any of these nodes is missing, a
                // NullReferenceException escapes instead.
                string code = "";

                XmlNode xmlNode = nodeFault.SelectSingleNode("detail | soap12:Detail", nsmgr).ChildNodes[0];
                msg = xmlNode.SelectSingleNode("wsrf-bf:Description", nsmgr).InnerText;
                code = xmlNode.SelectSingleNode("wsrf-bf:ErrorCode", nsmgr).InnerText;

                // GENERA ECCEZIONE X GESTIRE CODICE CONTINGENTE
                throw new SoapClientException(code, msg);
            }
        }

        /// <summary>
        /// Esegue una chiamata SOAP. Eventuali DIM verranno inserite nel body del SoapEnvelope ritornato valorizzandone i campi @FileName @MimeType contenuto MIME64
        /// </summary>
        /// <param name="message"></param>
        /// <param name="action"></param>
        /// <param name="uri"></param>
        /// <param name="vers"></param>
        /// <param name="timeout"></param>
        /// <param name="mtomMode">true = allegato binario, false = allegato base64</param>
        /// <param name="attachmentBinaryList"></param>
        /// <param name="idServiceForLog">File tag for log</param>
        /// <param name="secToken"></param>
        /// <param name="clientCertificate"></param>
        /// <returns></returns>
        public string SendSoapMessageAndEmbedReferencedResponseAttachment(string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode,
             List<byte[]> attachmentBinaryList, string idServiceForLog,
            SoapSecurityToken secToken, X509Certificate2 clientCertificate)
        {
            // Builds and writes the request, then logs it under idServiceForLog, using .txt when
            // the attachments are MTOM-framed. Then it reads the reply with the attachment
            // embedded. The response is logged inside GetResponseString under a name taken from
            // the action.
            string response = string.Empty;
            string requestMessage = string.Empty;
            try
            {
                HttpWebRequest webrequest = GetWebRequest_ForSendSoapMessage(message, action, uri, vers, timeout, mtomMode,
                     attachmentBinaryList, secToken, clientCertificate,
                     out requestMessage);

                LogHelper?.LogRequest(requestMessage, idServiceForLog, attachmentBinaryList != null && mtomMode ? ".txt" : ".xml");

                response = GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment(webrequest);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }


        /// <summary>
        /// Single-attachment form of the new send path: a non-null attachment becomes a one-element
        /// list. The reply envelope is returned, and the part its xop:Include references, MIME
        /// headers included, comes back through referencedBinaryAttach. That value is null for a
        /// non-multipart reply or when there is no reference.
        /// </summary>
        public string SendSoapMessageAndGetReferencedBinaryAttachment(string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode, byte[] soapAttachment,
             string idServiceForLog,
            SoapSecurityToken secToken, X509Certificate2 clientCertificate, out byte[] referencedBinaryAttach)
        {
            string response = string.Empty;
            string requestMessage = string.Empty;
            try
            {
                HttpWebRequest webrequest = GetWebRequest_ForSendSoapMessage(message, action, uri, vers, timeout, mtomMode,
                     soapAttachment != null ? new List<byte[]>() { soapAttachment } : null, secToken, clientCertificate,
                     out requestMessage);

                LogHelper?.LogRequest(requestMessage, idServiceForLog, soapAttachment != null && mtomMode ? ".txt" : ".xml");

                response = GetResponseSoapEnvelopeAndReferencedBinaryAttachment(webrequest, out referencedBinaryAttach);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }


        /// <summary>
        /// Same flow as SendSoapMessageAndGetReferencedBinaryAttachment, but with a Basic
        /// Authorization header instead of a SAML token or client certificate. Token and
        /// certificate are passed as null, so the SAML placeholder is emptied.
        /// </summary>
        public string SendSoapMessageWithBasicAuthAndGetReferencedBinaryAttachment(string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode, byte[] soapAttachment,
             string idServiceForLog, string username, string password,
            out byte[] referencedBinaryAttach)
        {
            string response = string.Empty;
            string requestMessage = string.Empty;
            try
            {
                // aggiunto auth
                string auth = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

                HttpWebRequest webrequest = GetWebRequest_ForSendSoapMessage(message, action, uri, vers, timeout, mtomMode,
                     soapAttachment != null ? new List<byte[]>() { soapAttachment } : null, null, null, "Basic " + auth,
                     out requestMessage);

                LogHelper?.LogRequest(requestMessage, idServiceForLog, soapAttachment != null && mtomMode ? ".txt" : ".xml");

                response = GetResponseSoapEnvelopeAndReferencedBinaryAttachment(webrequest, out referencedBinaryAttach);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }


        /// <summary>
        /// 
        /// REF SOAP DOTNET https://learn.microsoft.com/en-us/dotnet/framework/wcf/feature-details/how-to-send-attachments-with-mitigates-mtom
        /// </summary>
        /// <param name="message"></param>
        /// <param name="Action"></param>
        /// <param name="uri"></param>
        /// <param name="vers"></param>
        /// <param name="timeout"></param>
        /// <param name="soapAttachment"></param>
        /// <returns></returns>
        private HttpWebRequest GetWebRequest_ForSendSoapMessage(string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode,
             List<byte[]> attachmentBinaryList,
            SoapSecurityToken secToken, X509Certificate2 clientCertificate,
            out string requestMessageForLog)
        {
            // Overload without an Authorization header; it passes null for that argument.
            return GetWebRequest_ForSendSoapMessage(message, action, uri, vers, timeout, mtomMode, attachmentBinaryList, secToken, clientCertificate, null, out requestMessageForLog);
        }

        /// <summary>
        /// Builds the full request and writes its body, then returns the request before any
        /// response is read. Callers then obtain the reply through GetResponseString.
        /// requestMessageForLog receives the written body as text, with attachments decoded as
        /// UTF-8. Attachments change the envelope only for SOAP 1.2, and mtomMode chooses between
        /// MIME framing and inline base64.
        /// </summary>
        private HttpWebRequest GetWebRequest_ForSendSoapMessage(string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode,
             List<byte[]> attachmentBinaryList,
            SoapSecurityToken secToken, X509Certificate2 clientCertificate, string authorizationHeader,
            out string requestMessageForLog)
        {
            string SoapToSend = string.Empty;

            try
            {
                string boundary = "uuid:" + Guid.NewGuid().ToString();
                string soapHeaderContentIdHeader = "urn:uuid:" + Guid.NewGuid().ToString();
                // One Content-ID per attachment, kept in the same order as attachmentBinaryList.
                // Index i links the MIME header written for attachment i to the xop:Include inside
                // Document i.
                List<string> mtomAttachmentsContentIdHeader = new List<string>();
                if (attachmentBinaryList != null)
                {
                    for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                    {
                        mtomAttachmentsContentIdHeader.Add(Guid.NewGuid().ToString());
                    }
                }

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));

                // setto certificato client se non nullo
                if (clientCertificate != null)
                    webrequest.ClientCertificates.Add(clientCertificate);

                // The Authorization value is added as a raw header, so it is sent with the first
                // request rather than only after an authentication challenge.
                if (!string.IsNullOrEmpty(authorizationHeader))
                    webrequest.Headers.Add("Authorization", authorizationHeader);

                webrequest.Timeout = timeout;
                webrequest.ReadWriteTimeout = timeout;

                if (vers == SoapVersion.SOAP12)
                {
                    // Set the content type to indicate a SOAP 1.2 payload
                    string mtom = "application/soap+xml; charset=utf-8";
                    if (!String.IsNullOrEmpty(action)) mtom += ";action=\"" + action + "\"";
                    if (attachmentBinaryList != null && mtomMode)
                    {
                        mtom = "multipart/related";
                        mtom += "; type=\"application/xop+xml\"";
                        mtom += "; boundary=\"" + boundary + "\"";

                        mtom += "; start=\"<0." + soapHeaderContentIdHeader + ">\"";
                        mtom += "; start-info=\"application/soap+xml\"";

                        if (!String.IsNullOrEmpty(action))
                        {
                            mtom += "; action=\"" + action + "\"";
                        }
                    }

                    webrequest.ContentType = mtom;
                }
                else
                {
                    // Set the content type header for the SOAP 1.1 request
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }

                // Set the HTTP method
                webrequest.Method = "POST";

                // Set the SOAP action if appropriate
                if (vers == SoapVersion.SOAP11 && !String.IsNullOrEmpty(action))
                    SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Set proxy
                if (!String.IsNullOrEmpty(_proxyServer))
                {
                    WebProxy _proxy = new WebProxy(_proxyServer, true);
                    if (!String.IsNullOrEmpty(_proxyUsername))
                        _proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                    webrequest.Proxy = _proxy;
                }

                // Build the request envelope
                SoapToSend = CleanEnvelope(message);

                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                    secToken != null ? secToken.Assertion : string.Empty, RegexOptions.IgnoreCase);

                // UUID
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Header
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // Attachment
                if (vers == SoapVersion.SOAP12)
                {
                    if (attachmentBinaryList != null)
                    {

                        // Agregazioni di tag per IHE
                        if (action.Contains("ProvideAndRegisterDocumentSet-b"))
                        {
                            // Same wrapping of SubmitObjectsRequest inside
                            // ihe:ProvideAndRegisterDocumentSetRequest as in SendSoapMessage. The
                            // action must be non-null when attachments are given.
                            SoapToSend = Regex.Replace(SoapToSend, "<lcm:SubmitObjectsRequest",
                                "<ihe:ProvideAndRegisterDocumentSetRequest xmlns:ihe=\"urn:ihe:iti:xds-b:2007\"", RegexOptions.IgnoreCase);

                            SoapToSend = Regex.Replace(SoapToSend, "<rim:RegistryObjectList>", "<lcm:SubmitObjectsRequest>\n<rim:RegistryObjectList>",
                                RegexOptions.IgnoreCase);

                            SoapToSend = Regex.Replace(SoapToSend, "</lcm:SubmitObjectsRequest>", "</lcm:SubmitObjectsRequest>\n</ihe:ProvideAndRegisterDocumentSetRequest>",
                                RegexOptions.IgnoreCase);

                            // Each pass inserts a Document just before the wrapper's closing tag,
                            // so Documents appear in attachment order. Example with two
                            // attachments in MTOM mode: Document [PLACEHOLDER_ID_0] pointing at
                            // Content-ID 0 comes first, then Document [PLACEHOLDER_ID_1] pointing
                            // at Content-ID 1, both before
                            // </ihe:ProvideAndRegisterDocumentSetRequest>.
                            for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                            {
                                if (mtomMode)
                                {
                                    SoapToSend = Regex.Replace(SoapToSend, "</ihe:ProvideAndRegisterDocumentSetRequest>",
                                        $"<ihe:Document id=\"[PLACEHOLDER_ID_{i}]\">\n<xop:Include href=\"cid:[PLACEHOLDER_CDA_UID_{i}]\" xmlns:xop=\"http://www.w3.org/2004/08/xop/include\"/>\n</ihe:Document>\n</ihe:ProvideAndRegisterDocumentSetRequest>",
                                        RegexOptions.IgnoreCase);
                                    SoapToSend = SoapToSend.Replace($"[PLACEHOLDER_CDA_UID_{i}]", mtomAttachmentsContentIdHeader[i]);
                                }
                                else // base 64
                                {
                                    SoapToSend = Regex.Replace(SoapToSend, "</ihe:ProvideAndRegisterDocumentSetRequest>",
                                        $"<ihe:Document id=\"[PLACEHOLDER_ID_{i}]\">[PLACEHOLDER_CDA_BASE64_{i}]</ihe:Document>\n</ihe:ProvideAndRegisterDocumentSetRequest>",
                                        RegexOptions.IgnoreCase);
                                    SoapToSend = SoapToSend.Replace($"[PLACEHOLDER_CDA_BASE64_{i}]", Convert.ToBase64String(attachmentBinaryList[i]));
                                }

                                // The envelope is parsed again on every pass, so it must stay
                                // well-formed after each insertion. Attachment i takes the id of
                                // ExtrinsicObject[i + 1], because XPath positions start at 1.
                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(SoapToSend);

                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                                nsmgr.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                                nsmgr.AddNamespace("ihe", "urn:ihe:iti:xds-b:2007");
                                nsmgr.AddNamespace("lcm", "urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0");
                                nsmgr.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");

                                string ECR_Id = MilleUtils.GetValue(xmlDoc, nsmgr, $"soap:Envelope/soap:Body/ihe:ProvideAndRegisterDocumentSetRequest/lcm:SubmitObjectsRequest/rim:RegistryObjectList/rim:ExtrinsicObject[{i + 1}]/@id");
                                SoapToSend = SoapToSend.Replace($"[PLACEHOLDER_ID_{i}]", ECR_Id);
                            }
                        }

                        // Only the root part header is prefixed here. Each attachment's header,
                        // its bytes and the closing delimiter are added later as separate byte
                        // arrays. The trailing CRLF comes before the first attachment header,
                        // which itself starts with \r\n--boundary.
                        if (mtomMode)
                        {
                            SoapToSend = "--" + boundary + "\r\n" +
                                 "Content-ID: <0." + soapHeaderContentIdHeader + ">\r\n" +
                                 "Content-Transfer-Encoding: 8bit\r\n" +
                                 "Content-Type: application/xop+xml; charset=utf-8; type=\"application/soap+xml\"\r\n\r\n" +
                                 SoapToSend + CRLF;
                        }
                    }
                }

                Stream myWriter = null;
                try
                {
                    // Process-wide settings, as in the other send methods. Only connections with
                    // no SSL policy errors are accepted.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Get the binary for the request
                    // AGGIUNTO PER GESTIONE CON CARATTERI SPECIALI
                    int TotBytes = 0;
                    byte[] data = null;
                    byte[] footer = null;
                    data = Encoding.UTF8.GetBytes(SoapToSend);
                    TotBytes += data.Length;

                    // Attachment headers are encoded in advance so their lengths join
                    // ContentLength before the stream is opened; allegati[i] is the header for
                    // attachmentBinaryList[i]. The boundary is uuid: plus a 36-character GUID,
                    // which makes each header 176 bytes and the footer 49. Example: a 500-byte
                    // root part plus one 1000-byte file gives 500 + 176 + 1000 + 49 = 1725.
                    List<byte[]> allegati = new List<byte[]>();
                    if (attachmentBinaryList != null && mtomMode)
                    {
                        for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                        {
                            string header = "\r\n--" + boundary + "\r\n" +
                                               "Content-ID: <" + mtomAttachmentsContentIdHeader[i] + ">\r\n" +
                                               "Content-Transfer-Encoding: binary\r\n" +
                                               "Content-Type: application/octet-stream\r\n\r\n";
                            allegati.Add(Encoding.UTF8.GetBytes(header));
                            TotBytes += allegati[i].Length;

                            // Attachment
                            TotBytes += attachmentBinaryList[i].Length;

                        }

                        string end = "\r\n--" + boundary + "--\r\n";

                        // Get the footer binary (if present)
                        footer = Encoding.UTF8.GetBytes(end);
                        TotBytes += footer.Length;
                    }


                    // Set the content length
                    webrequest.ContentLength = TotBytes;
                    // With KeepAlive off, the connection is closed after the exchange instead of
                    // being kept for reuse.
                    webrequest.KeepAlive = false; // Proviamo !!!!!  NB TYPE=soap per soap inbound andrebbe a TRUE

                    // Write the request
                    myWriter = webrequest.GetRequestStream();
                    myWriter.Write(data, 0, data.Length);
                    // The log copy decodes every written array as UTF-8, so binary attachment
                    // bytes that are not valid UTF-8 show up as replacement characters in the log
                    // only.
                    requestMessageForLog = Encoding.UTF8.GetString(data);

                    // Attachment
                    if (attachmentBinaryList != null && mtomMode)
                    {
                        // The write order must match the ContentLength sum exactly: root part,
                        // then header and bytes for each attachment in list order, then the
                        // footer.
                        for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                        {
                            myWriter.Write(allegati[i], 0, allegati[i].Length);
                            requestMessageForLog += Encoding.UTF8.GetString(allegati[i]);
                            myWriter.Write(attachmentBinaryList[i], 0, attachmentBinaryList[i].Length);
                            requestMessageForLog += Encoding.UTF8.GetString(attachmentBinaryList[i]);
                        }
                        myWriter.Write(footer, 0, footer.Length);
                        requestMessageForLog += Encoding.UTF8.GetString(footer);
                    }

                    // Close the Stream object
                    myWriter.Close();
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (myWriter != null) myWriter.Close();
                    }
                    catch
                    { }
                    throw ex;
                }

                return webrequest;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Esegue una chiamata SOAP
        /// </summary>
        /// <param name="webRequest"></param>
        /// <param name="binaryResponse"></param>
        /// <returns></returns>
        private string GetResponseString(HttpWebRequest webRequest, out byte[] binaryResponse)
        {
            // Gets the reply for a request already written by GetWebRequest_ForSendSoapMessage. It
            // returns the raw bytes and a string with one character per byte, so string offsets
            // equal byte offsets for the parsers that follow.
            HttpWebResponse resp = null;
            StreamReader srGetResp = null;
            string responseString = string.Empty;
            string LogFileNameDesc = string.Empty;
            try
            {
                // The log name is cut from the request Content-Type. It starts eight characters
                // after the word action, which is the length of action=", and the last character
                // is dropped. Example: ...; action="urn:x:Retrieve" gives urn:x:Retrieve.
                LogFileNameDesc = webRequest.ContentType.Substring(webRequest.ContentType.IndexOf("action") + "action:\\".Length);
                LogFileNameDesc = LogFileNameDesc.Substring(0, LogFileNameDesc.Length - 1);

                // EXCEPTION
                resp = (HttpWebResponse)webRequest.GetResponse();

                Stream inputStream = resp.GetResponseStream();
                binaryResponse = GetData(inputStream);

                // aggiunta intestazioni dell'http headers
                if (resp.ContentType.Contains("multipart"))
                {
                    // mime header
                    byte[] mimeHeaders = Encoding.UTF8.GetBytes("MIME-VERSION: " + resp.Headers.Get("MIME-VERSION")+ "\r\nContent-Type: "+resp.ContentType+"\r\n\r\n");
                     
                    // unione dei risultati
                    byte[] buffer2 = new byte[mimeHeaders.Length + binaryResponse.Length];
                    // For a multipart reply, MIME-VERSION and the HTTP Content-Type are prepended
                    // to the bytes, followed by a blank line. The result then starts with MIME and
                    // carries boundary=. GetResponseSoapEnvelopeAndReferencedBinaryAttachment
                    // tests that prefix, and ExtractMimePartBinaryList finds the boundary there.
                    Buffer.BlockCopy(mimeHeaders, 0, buffer2, 0, mimeHeaders.Length);
                    Buffer.BlockCopy(binaryResponse, 0, buffer2, mimeHeaders.Length, binaryResponse.Length);
                    binaryResponse =  buffer2;
                 }

                // Ritorno la stringa in formato avvertendo di potenziale rumore
                responseString = new string(binaryResponse.Select(Convert.ToChar).ToArray());

                // Convert.ToChar maps each byte to the character with the same code instead of
                // decoding UTF-8, so binary parts keep their length. Multi-byte UTF-8 text shows
                // as one character per byte. The log extension is .xml when the text starts with <
                // and .txt otherwise.
                LogHelper?.LogResponse(responseString, LogFileNameDesc, responseString.StartsWith("<") ? ".xml" : ".txt");
            }
            catch (WebException webEx)
            {
                // An HTTP error with a readable, non-empty body is logged and turned into a plain
                // Exception whose message is that body. Otherwise the original WebException is
                // rethrown.
                if (webEx.Response != null)
                {
                    string webResponse = String.Empty;
                    try
                    {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            webResponse = reader.ReadToEnd();

                            LogHelper?.LogResponse(webResponse, LogFileNameDesc, webResponse.StartsWith("<") ? ".xml" : ".txt");
                        }
                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrEmpty(webResponse))
                        throw new Exception(webResponse);
                }

                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (srGetResp != null) srGetResp.Close();
                if (resp != null) resp.Close();
            }

            return responseString;
        }


        /// <summary>
        /// Ritorna l'envelope soap e nel secondo parametro l'eventuale componente binaria riferita all'interno del soap envelope creando un "ponte"
        /// </summary>
        /// <param name="webRequest"></param>
        /// <param name="referencedBinaryAttachment"></param>
        /// <returns></returns>
        private string GetResponseSoapEnvelopeAndReferencedBinaryAttachment(HttpWebRequest webRequest, out byte[] referencedBinaryAttachment)
        {
            // Reads the reply and extracts the SOAP envelope part, which is required; its absence
            // throws. Only for multipart replies, it also extracts the part referenced by the
            // envelope's xop:Include, including that part's MIME headers. The attachment is null
            // when there is no reference or no matching part.
            byte[] binaryResponse = null;
            string responseString = string.Empty;
            string responseEnvelopePartString = string.Empty;
            try
            {
                // chiamata al sevizio 
                responseString = GetResponseString(webRequest, out binaryResponse);

                // Estraggo la body part contenente la busta soap che sarà sempre e comunque presente
                responseEnvelopePartString = ExtractEnvelopePart(responseString, binaryResponse);

                // Perchè nessuta envelope?
                if (string.IsNullOrEmpty(responseEnvelopePartString))
                {
                    throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!"); ;
                }

                // ritorno la parte binaria di risposta completa del suo mime part header da questo metodo solo se la risposta è un multipart
                if (responseString.StartsWith("MIME"))
                {
                    // The MIME prefix is the marker GetResponseString leaves when the reply's
                    // Content-Type contained multipart. A plain reply therefore skips attachment
                    // extraction.
                    referencedBinaryAttachment = ExtractReferencedBinaryAttachment(responseString, binaryResponse);
                }
                else
                {
                    referencedBinaryAttachment = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return responseEnvelopePartString;
        }

        /// <summary>
        /// Esegue una chiamata SOAP. Eventuali DIM verranno inserite nel body del SoapEnvelope ritornato valorizzandone i campi @FileName @MimeType contenuto MIME64
        /// </summary>
        /// <param name="webrequest"></param>
        /// <returns></returns>
        private string GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment(HttpWebRequest webRequest)
        {
            // Turns a referenced attachment into XML inside the returned envelope. The xop:Include
            // is removed, and each MIME header of the part becomes a child element of the first
            // Document element. A MIME child then holds a rebuilt multipart/mixed text with the
            // body in base64. Without an attachment the envelope is returned unchanged.
            byte[] referencedBinaryAttachment = null;
            string response = string.Empty;
            try
            {
                // chiamata al sevizio
                response = GetResponseSoapEnvelopeAndReferencedBinaryAttachment(webRequest, out referencedBinaryAttachment);

                if (!string.IsNullOrEmpty(response) && referencedBinaryAttachment != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(response);

                    // inizializzo namespace xml
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                    nsmgr.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");

                    //Rimozione riferimento. Fa parte della busta soap che ritorna reference ed il suo binario
                    XmlNode nodeInclude = doc.SelectSingleNode("//*[local-name()='Include']", nsmgr);
                    if (nodeInclude != null && !string.IsNullOrEmpty(nodeInclude.Attributes["href"].Value))
                    {
                        nodeInclude.ParentNode.RemoveChild(nodeInclude);
                    }

                    // sostituzione parte binaria (MIME) componente SQUADRA
                    XmlNode xnDocument = doc.SelectSingleNode("//*[local-name()='Document']", nsmgr);
                    XmlNode element = null;
                    string contentType = string.Empty;
                    string contentTransferEncoding = string.Empty;
                    string x_ns_uri = string.Empty;
                    // The namespace for the new elements is the default namespace of the Body's
                    // first child, read by parsing the Body's inner XML on its own. If that parse
                    // fails, for example when Body has more than one child element, the new
                    // elements are created with no namespace.
                    try
                    {
                        // il TAG XOP:INCLUDE SIGNIFICA CHE è IL BODY COMPLETO CHE NON PUò FARE RIFERIMENTO ALL'ALTRA BODY (NON HA QUINDI UN NAMESPACE INSEIRBILE ESPLICITAMENTE)
                        //   deve quindi esistere un tag xmlns="urn..."

                        //Leggo il NS appartenente al BODY della soap response (NB. NON VA OTTENUTO IL PARENT DEL FIGLIO INCLUDE!!)
                        XmlNode xnBody = doc.SelectSingleNode("//*[local-name()='Body']", nsmgr);

                        XDocument xBodySoap = XDocument.Parse(xnBody.InnerXml);

                        x_ns_uri = xBodySoap.Root.GetDefaultNamespace().NamespaceName;
                    }
                    catch (Exception)
                    { }
                    // Each header line of the part becomes an element named after the field. For
                    // example, Content-Type: application/pdf adds
                    // <Content-Type>application/pdf</Content-Type> to Document. The Content-Type
                    // and Content-Transfer-Encoding values are also kept for the MIME rebuild. A
                    // field name that is not a valid XML name makes CreateNode throw.
                    List<string> mimeHeaderFieldsNames = GetHeaderFieldNamesFromMimePart(referencedBinaryAttachment);
                    foreach (var headerFieldName in mimeHeaderFieldsNames)
                    {
                        string headerFieldValue = GetHeaderFieldValueFromMimePart(referencedBinaryAttachment, headerFieldName);
                        element = doc.CreateNode(XmlNodeType.Element, headerFieldName, x_ns_uri);
                        element.InnerText = headerFieldValue;
                        xnDocument.AppendChild(element);

                        if (headerFieldName.Equals("content-type", StringComparison.CurrentCultureIgnoreCase))
                            contentType = headerFieldValue;
                        if (headerFieldName.Equals("content-transfer-encoding", StringComparison.CurrentCultureIgnoreCase))
                            contentTransferEncoding = headerFieldValue;
                    }

                    // The body is the part after its blank line. Content already sent as base64 is
                    // reused as text, and anything else is Base64-encoded with a line break every
                    // 76 characters. Either way GetMime receives base64 and is told so.
                    byte[] mimePartBodyBinary = GetMimePartBinaryBody(referencedBinaryAttachment);
                    string stringMimePartBody = string.Empty;
                    if (string.Equals(contentTransferEncoding, "base64", StringComparison.CurrentCultureIgnoreCase))
                    {
                        stringMimePartBody = Encoding.UTF8.GetString(mimePartBodyBinary);
                    }
                    else
                    {
                        stringMimePartBody = Convert.ToBase64String(mimePartBodyBinary, Base64FormattingOptions.InsertLineBreaks);
                    }

                    string stringMimeAttachmentBody = GetMime(contentType, "base64", stringMimePartBody);
                    element = doc.CreateNode(XmlNodeType.Element, "MIME", x_ns_uri);
                    element.InnerText = stringMimeAttachmentBody;
                    xnDocument.AppendChild(element);
                    response = doc.OuterXml;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return response;
        }

        /// <summary>
        /// Ritorna i mime parts body di un http multipart response 
        /// se la risposta non è multipart ritorna semplicemente il body http in una lista di 1 solo elemento
        /// Da il giusto outcome anche alle risposte http che senza multipart non fanno però distinzione tra soap envelop e pdf
        /// </summary>
        /// <param name="responseString"></param>
        /// <param name="binaryResponse"></param>
        /// <returns></returns>
        private static List<byte[]> ExtractMimePartBinaryList(string responseString, byte[] binaryResponse)
        {
            // Returns an empty list for null input. When no boundary= appears, it returns a
            // one-element list holding the whole reply, which covers plain SOAP responses.
            List<byte[]> returnValue = new List<byte[]>();
            if (binaryResponse != null)
            {
                // The boundary is searched for in the bytes, which works because GetResponseString
                // puts the HTTP Content-Type line in front of multipart bodies. The value ends at
                // the first ; or CRLF after it, whichever comes first, or else at the end of the
                // data. It is then trimmed of spaces and quotes. Example: boundary="uuid:X"\r\n
                // yields uuid:X.
                int startIndex = Tools.IndexOfSequence(binaryResponse, Encoding.UTF8.GetBytes("boundary="));
                int endIndex = 0;
                if (startIndex > -1)
                {
                    startIndex += Encoding.UTF8.GetBytes("boundary=").Length;
                    endIndex = Tools.IndexOfSequence(binaryResponse, Encoding.UTF8.GetBytes(";"), startIndex);
                    int lineEndIndex = Tools.IndexOfSequence(binaryResponse, Encoding.UTF8.GetBytes(CRLF), startIndex);
                    if (lineEndIndex > -1 && (endIndex < 0 || lineEndIndex < endIndex))
                        endIndex = lineEndIndex;
                    endIndex = endIndex > 0 ? endIndex : binaryResponse.Length;
                    if (endIndex > 0)
                    {
                        // ESTRAGGO IL BOUNDARY
                        int lenghtIntervalArray = endIndex - startIndex;
                        byte[] temp = new byte[lenghtIntervalArray];
                        Buffer.BlockCopy(binaryResponse, startIndex, temp, 0, lenghtIntervalArray);
                        char[] boundaryTrimChars = new[] { ' ', '"', '\'' };
                        string boundaryFound = Encoding.UTF8.GetString(temp).Trim(boundaryTrimChars);

                        // CREO BYTE DI BOUNDARY PER CERCARE LE BODY PART
                        byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundaryFound); //Boundary
                        lenghtIntervalArray = boundaryBytes.Length;
                        // The delimiter searched for is -- followed by the boundary, which is how
                        // delimiter lines appear inside a multipart body.
                        byte[] boundaryBytesWithChatChainSept = new byte[lenghtIntervalArray + 2];

                        Buffer.BlockCopy(Encoding.UTF8.GetBytes("--"), 0, boundaryBytesWithChatChainSept, 0, 2);
                        Buffer.BlockCopy(boundaryBytes, 0, boundaryBytesWithChatChainSept, 2, lenghtIntervalArray);

                        // CERCO LE BODY PART CON SEPARATORE BOUNDARY
                        int newBoundaryOccurrence = Tools.IndexOfSequence(binaryResponse, boundaryBytesWithChatChainSept, endIndex) + boundaryBytesWithChatChainSept.Length + 2; //Next boundary
                        for (int nextIndexStart = 0; newBoundaryOccurrence > 0; newBoundaryOccurrence = Tools.IndexOfSequence(binaryResponse, boundaryBytesWithChatChainSept, nextIndexStart) + boundaryBytesWithChatChainSept.Length + 2) //Next boundary
                        {
                            // Calcolo della nuova coda
                            // La lunghezza calcolata deve tenere conto dell'intestazione mime header che sarà presente nel body
                            nextIndexStart = Tools.IndexOfSequence(binaryResponse, boundaryBytesWithChatChainSept, newBoundaryOccurrence);

                            if (nextIndexStart == -1)
                            {
                                break;
                            }

                            // The CRLF before the next "--boundary" belongs to that delimiter, not to the part
                            byte[] mimePartBinary = new byte[nextIndexStart - CRLF.Length - newBoundaryOccurrence]; //Boundary
                            Buffer.BlockCopy(binaryResponse, newBoundaryOccurrence, mimePartBinary, 0, mimePartBinary.Length);

                            returnValue.Add(mimePartBinary);
                        }
                    }
                }
                else
                {
                    returnValue.Add(binaryResponse);
                }
            }
            return returnValue;
        }
        
        /// <summary>
        /// Estrae la body part contenente la busta soap che sarà sempre e comunque presente
        /// </summary>
        /// <param name="responseString"></param>
        /// <param name="binaryResponse"></param>
        /// <returns></returns>
        private static string ExtractEnvelopePart(string responseString, byte[] binaryResponse)
        {
            // From the first part that holds an Envelope, returns the text starting at its first
            // <. Returns an empty string when no part does, and callers treat that as a missing
            // envelope.
            List<byte[]> bodyPartMessageList = new List<byte[]>();
            string returnValue = string.Empty;
            try
            {
                //ESTRAGGO LA LISTA DELLE PART BINARIE PREVISTE NELLA MIME HTTP RESPONSE
                bodyPartMessageList = ExtractMimePartBinaryList(responseString, binaryResponse);

                //ESTRAGGO LA STRINGA SOAP DELL'ENVELOPE
                foreach (byte[] body in bodyPartMessageList)
                {
                    // buffer XML, cerco inizio busta soap
                    if (body != null)
                    {
                        // salto eventuale element MIME
                        int indexHeaderEnd = 0;
                        // Each part is decoded as UTF-8. A part that does not start with < is
                        // taken to begin with MIME headers, so the search for < starts at the
                        // blank line that ends them. The word Envelope must then appear after that
                        // <. Example: Content-Type: application/xop+xml\r\n\r\n<soap:Envelope ...>
                        // returns the text from <soap:Envelope to the end of the part.
                        string bodyString = Encoding.UTF8.GetString(body);
                        if (!string.IsNullOrEmpty(bodyString))
                        {
                            if (!bodyString.StartsWith("<")) // deve iniziare con mime
                            {
                                indexHeaderEnd = bodyString.IndexOf("\r\n\r\n");
                            }


                            // ricerca estremi messaggio soap che inizia per "<" 
                            indexHeaderEnd = bodyString.IndexOf("<", indexHeaderEnd);
                            if (indexHeaderEnd < 0)
                            {
                                //nessuna envelope in questo mime part passo alla prossima
                                continue;
                            }

                            int bodyEnveloped = bodyString.IndexOf("Envelope", indexHeaderEnd);
                            if (bodyEnveloped < 0)
                            {
                                //nessuna envelope in questo mime part passo alla prossima
                                continue;
                            }
                            returnValue = bodyString.Substring(indexHeaderEnd);
                            break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return returnValue;
        }

        /// <summary>
        /// La eventuale DIM componente referenziata nel Body part moved dichiarata tramite il campo href=""
        /// </summary>
        /// <param name="responseString"></param>
        /// <param name="binaryResponse"></param>
        /// <returns></returns>
        private static byte[] ExtractReferencedBinaryAttachment(string responseString, byte[] binaryResponse)
        {
            // Returns the whole MIME part, headers included, whose Content-Id header matches the
            // envelope's xop:Include reference, compared without regard to case. Returns null for
            // null input, no reference or no matching part. Example: href cid:abc%40x is matched
            // against Content-Id: <abc@x>.
            byte[] returnValue = null;
            if (binaryResponse != null)
            {
                // leggo dalla busta soap il riferimento all'allegato
                string envelopePart = ExtractEnvelopePart(responseString, binaryResponse);
                string referencedContentId = GetReferencedContentId(envelopePart);
                if (!string.IsNullOrEmpty(referencedContentId))
                {
                    //ESTRAGGO LA LISTA DELLE PART BINARIE PREVISTE NELLA MIME HTTP RESPONSE
                    List<byte[]> bodyPartMessageList = ExtractMimePartBinaryList(responseString, binaryResponse);

                    // cerco la part con il Content-Id referenziato
                    foreach (byte[] body in bodyPartMessageList)
                    {
                        string bodyString = Encoding.UTF8.GetString(body);
                        string contentIdHeader = "Content-Id: <" + referencedContentId + ">";
                        if (bodyString.IndexOf(contentIdHeader, StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            returnValue = body;
                            break;
                        }
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// accede al tag xop:Include nel body e restituisce il riferimento dell'allegato nel multipart referenced
        /// </summary>
        /// <param name="environmentPart"></param>
        /// <returns></returns>
        private static string GetReferencedContentId(string envelopePart)
        {
            // Loads the envelope, which must be well-formed XML, and reads href from the first
            // element named Include in any namespace. When cid: occurs in the value, its first
            // four characters are cut off. The result is URL-decoded, so %40 becomes @ and +
            // becomes a space. No Include gives an empty string.
            string referenceContentReference = string.Empty;
            string returnValue = string.Empty;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(envelopePart);

            // inizializzo namespace xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            nsmgr.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");

            //Leggo il nodo Include per determinare il riferimento della DIM referenziata
            XmlNode nodeInclude = doc.SelectSingleNode("//*[local-name()='Include']", nsmgr);
            if (nodeInclude != null)
            {
                referenceContentReference = nodeInclude.Attributes["href"].Value;

                // Toglie il cid che forse pulsce alla verifca
                if (!string.IsNullOrEmpty(referenceContentReference))
                {
                    int startIndex = referenceContentReference.IndexOf("cid:");
                    if (startIndex > -1)
                        referenceContentReference = referenceContentReference.Substring("cid:".Length);

                    returnValue = referenceContentReference;

                }
            }
            returnValue = HttpUtility.UrlDecode(returnValue);

            return returnValue;
        }

        /// <summary>
        /// Ritorna l'header del mime body 
        /// </summary>
        /// <param name="mimePartBinary"></param>
        /// <returns></returns>
        private static byte[] GetMimePartBinaryHeader(byte[] mimePartBinary)
        {
            // The header is every byte before the first blank line (CRLF CRLF), excluding the
            // blank line itself. Returns null when the part has no blank line, and the callers'
            // UTF-8 decoding then throws.
            byte[] mimePartBinaryHeader = null;

            int indexHeaderEnd = Tools.IndexOfSequence(mimePartBinary, Encoding.UTF8.GetBytes("\r\n\r\n"));
            if (indexHeaderEnd > -1)
            {
                mimePartBinaryHeader = new byte[indexHeaderEnd];
                Buffer.BlockCopy(mimePartBinary, 0, mimePartBinaryHeader, 0, indexHeaderEnd);
                return mimePartBinaryHeader;
            }
            return mimePartBinaryHeader;
        }

        /// <summary>
        /// Estrapola il corpo del mime part eliminando l'intestazione
        /// </summary>
        /// <param name="mimePartBinary"></param>
        /// <returns></returns>
        private static byte[] GetMimePartBinaryBody(byte[] mimePartBinary)
        {
            // The body is every byte after the first blank line, starting four bytes after it
            // begins. Example: a 120-byte part whose blank line starts at byte 40 gives a 76-byte
            // body beginning at byte 44. Returns null when there is no blank line.
            byte[] mimePartBinaryBody = null;

            int indexHeaderEnd = Tools.IndexOfSequence(mimePartBinary, Encoding.UTF8.GetBytes("\r\n\r\n"));
            if (indexHeaderEnd > -1)
            {
                // Toglie header al body del mime part toglie anche i +4 \r\n\r\n
                int indexBodyStart = indexHeaderEnd + Encoding.UTF8.GetBytes("\r\n\r\n").Length;
                int lenghtBody = mimePartBinary.Length - indexBodyStart;
                mimePartBinaryBody = new byte[lenghtBody];
                Buffer.BlockCopy(mimePartBinary, indexBodyStart, mimePartBinaryBody, 0, lenghtBody);
                return mimePartBinaryBody;
            }
            return mimePartBinaryBody;
        }

        /// <summary>
        /// Estrae i campi definiti nell'intestazione del mime part
        /// </summary>
        /// <param name="referencedBinaryAttachment"></param>
        /// <returns></returns>
        private static List<string> GetHeaderFieldNamesFromMimePart(byte[] referencedBinaryAttachment)
        {
            List<string> returnValue = new List<string>();
            string headerFieldName = string.Empty;

            byte[] mimePartBinaryHeader = GetMimePartBinaryHeader(referencedBinaryAttachment);

            string s = Encoding.UTF8.GetString(mimePartBinaryHeader);

            // Splitting on both CR and LF with empty entries removed gives one entry per header
            // line. Each name is the text before the first colon, so every line must contain one.
            // Example: Content-ID: <x>\r\nContent-Type: application/pdf gives Content-ID and
            // Content-Type.
            string[] headerLines = s.Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (string item in headerLines)
            {
                headerFieldName = item.Substring(0, item.IndexOf(":"));
                returnValue.Add(headerFieldName);
            }

            return returnValue;
        }

        /// <summary>
        /// Estrapola il valore contenuto nel campo passato come parametro @headerFieldName
        /// </summary>
        /// <param name="referencedBinaryAttachment"></param>
        /// <param name="headerFieldName"></param>
        /// <returns></returns>
        private static string GetHeaderFieldValueFromMimePart(byte[] referencedBinaryAttachment, string headerFieldName)
        {
            string returnValue = string.Empty;
            byte[] mimePartBinaryHeader = GetMimePartBinaryHeader(referencedBinaryAttachment);
            string stringMimePartBinaryHeader = Encoding.UTF8.GetString(mimePartBinaryHeader);

            // The field is found by its name plus colon, without regard to case, and the first
            // occurrence in the header is used. The value runs to the next CRLF or the end of the
            // header and is trimmed. Example: Content-Type: application/pdf\r\nContent-ID: <x>
            // looked up with Content-Type gives application/pdf.
            int indexFieldDesciptorEnd = stringMimePartBinaryHeader.IndexOf(headerFieldName + ":", StringComparison.CurrentCultureIgnoreCase) + Encoding.UTF8.GetBytes(headerFieldName + ":").Length;
            if (indexFieldDesciptorEnd > -1)
            {
                int indexFieldValueEnd = stringMimePartBinaryHeader.IndexOf(CRLF, indexFieldDesciptorEnd);
                indexFieldValueEnd = indexFieldValueEnd > -1 ? indexFieldValueEnd : stringMimePartBinaryHeader.Length;
                if (indexFieldValueEnd > 0)
                {
                    returnValue = stringMimePartBinaryHeader.Substring(indexFieldDesciptorEnd, indexFieldValueEnd - indexFieldDesciptorEnd).Trim();
                }
            }

            return returnValue;
        }
        
        /// <summary>
        /// Produces a standalone multipart/mixed text holding one part. It uses a fresh
        /// 32-hex-digit boundary, a Content-Type naming a generated file, the given transfer
        /// encoding, and the body, closed by the final delimiter.
        /// </summary>
        private string GetMime(string contentType, string contentTransferEncoding, string mimeBody)
        {
            string boundary = Guid.NewGuid().ToString().Replace("-", "");

            // The file extension depends on the content type: null, blank or application/xml give
            // .xml, and anything containing pkcs7 gives .p7m. application/pdf+text/x-cda-r2+xml,
            // compared without spaces and case, gives .pdf, and everything else gives .xml.
            // Example: application/pkcs7-mime yields a name of 32 hex digits plus .p7m.
            var fileExtension =
                string.IsNullOrWhiteSpace(contentType) ? ".xml" :
                    string.Equals(contentType, "application/xml", StringComparison.CurrentCultureIgnoreCase) ? ".xml" :
                    contentType.Contains("pkcs7") ? ".p7m" :
                    string.Equals(contentType.Replace(" ", ""), "application/pdf+text/x-cda-r2+xml", StringComparison.CurrentCultureIgnoreCase) ? ".pdf" :
                        ".xml";


            string fileName = Guid.NewGuid().ToString().Replace("-", "") + fileExtension;

            // Layout: MIME-Version and a Content-Type line with the boundary, then a blank line
            // and the delimiter. Next come the part's Content-Type and Content-Transfer-Encoding
            // lines, a blank line, the body and CRLF, and finally the closing delimiter with no
            // trailing CRLF.
            return string.Concat(new string[]
            {
                "MIME-Version: 1.0\r\n",
                    "Content-Type: multipart/mixed;\r\n",
                        "boundary=\"",
                        boundary,
                        "\"\r\n",
                    "\r\n",
                "--",
                boundary,
                    "\r\n",
                    "Content-Type: ",
                    contentType,
                        "; name: \"",
                        fileName,
                        "\";\r\n",
                 "Content-Transfer-Encoding: ",
                    contentTransferEncoding,
                    ";\r\n",
                "\r\n",
                mimeBody,
                    "\r\n",
                "--",
                boundary,
                "--"
            });
        }
    }
}
