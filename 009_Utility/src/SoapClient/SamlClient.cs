/*
 * Builds SOAP 1.2 requests from fixed XML templates, sends them to a security endpoint and parses
 * the replies, either to change a user's password or to obtain a SAML 2.0 assertion wrapped in a
 * SoapSecurityToken. Each public operation follows the same sequence: load a template string,
 * encrypt the credential fields with the RSA public key of one certificate, fill the empty
 * template nodes through XPath, send with SendSoapMessage using a second certificate, then parse
 * the reply. The only state is the configuration held by the client. It supplies the endpoint URL,
 * version and timeout for every call.
 */
using System;
using System.Security.Cryptography;
using Eu.Teltaza.MilleCommons.Beans;
using Milletu = Eu.Teltaza.MilleCommons.Utility;
using System.Web.Services.Protocols;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;

namespace Utility.SoapClient
{
    /// <summary>
    /// Stateless between calls apart from the configuration, so one instance can run several
    /// requests one after another; logging goes through the delegates handed to the base class.
    /// </summary>
    public class SamlClient : SoapBaseClient
    {
        /// <summary>
        /// Shared by request building and token parsing. The hyphens and quoted colons are literal,
        /// and 'T' and 'Z' are copied as written, so text such as 10:00:00 keeps its separators
        /// under any culture. The DateTime is formatted as given with no UTC conversion, so the
        /// caller's value decides which clock the text shows.
        /// </summary>
        private const string UTCDATETIMEFORMATTEMPLATE = "yyyy-MM-ddTHH':'mm':'ssZ";

        /// <summary>
        /// Endpoint settings (SecurityUrl, SecurityVersion, SecurityTimeout and, for password
        /// updates, securityToken) read on every send.
        /// </summary>
        private WebServiceConfig _config;

        /// <summary>
        /// Logging delegates go to the base client; the configuration is kept for the later sends.
        /// </summary>
        public SamlClient(WebServiceConfig conf, LogExFunction delegateLog, LogFileFunction delegateLogFile)
            : base(delegateLog, delegateLogFile)
        {
            _config = conf;
        }


      
        /// <summary>
        /// Changes a password in one round trip. Success is shown only by the absence of an
        /// exception, since nothing is returned. Errors from encryption, XML handling, sending or
        /// reply parsing propagate to the caller unwrapped.
        /// </summary>
        public void UpdatePassword(X509Certificate2 certificateToEncryptPwd, X509Certificate2 certificateToSendSoap, String Username, String Nonce, String OldPassword, String NewPassword, DateTime Created,string idServiceForLog)
        {
            String soapResponse = String.Empty;
            String soapMessage = InternalLoadUpdatePasswordMessage();

            // A missing nonce is replaced by a new GUID string, so the request always carries one,
            // and the same value goes both into the encrypted block and into the plain Nonce
            // element.
            if (String.IsNullOrEmpty(Nonce))
                Nonce = Guid.NewGuid().ToString();

            String msgID;

            DateTime dt = Created;

            msgID = Guid.NewGuid().ToString();
            // The caller's Created value becomes both the utp:Created text and part of the
            // encrypted block, so the two always agree.
            String Message_Created = dt.ToString(UTCDATETIMEFORMATTEMPLATE);

            // The cast requires an RSA key exposed as RSACryptoServiceProvider; a certificate with
            // any other key type fails here with an InvalidCastException before anything is sent.
            RSACryptoServiceProvider RSA = (RSACryptoServiceProvider)certificateToEncryptPwd.PublicKey.Key;

            // The Password field carries nonce, timestamp and old password joined with no
            // separator, e.g. nonce "abc", time "10:00:00"-style stamp and password "pw" give
            // "abc" + stamp + "pw". The result is UTF-8 encoded, then RSA-encrypted with PKCS#1
            // v1.5 padding, so the whole string must fit the key: at most 245 bytes for a 2048-bit
            // key, otherwise Encrypt throws.
            String data = Nonce + Message_Created + OldPassword;
            byte[] dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(data);
            data = this.EncryptBase64(RSA, dataToEncrypt);

            // The new password is encrypted on its own, with no nonce or timestamp, and goes into
            // the rve-h:NewPassword header element.
            byte[] newPwdData = System.Text.Encoding.UTF8.GetBytes(NewPassword);
            String encryptedNewPwd = this.EncryptBase64(RSA, newPwdData);

            // imposto il dati all'interno del messaggio soap da inviare.
            XmlDocument soapDocument = new XmlDocument();
            soapDocument.LoadXml(soapMessage);
            // These prefixes serve only the XPath queries below. They bind to the same namespace
            // URIs the template declares, which is what lets each path find its node regardless of
            // the prefixes written in the template.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapDocument.NameTable);
            nsmgr.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            nsmgr.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
            nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsmgr.AddNamespace("utp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            nsmgr.AddNamespace("rve-h", "urn:rve:2013:rve-header");
            nsmgr.AddNamespace("rve-b", "urn:rve:2013:rve-body");

            // Every SelectSingleNode path here must exist in the template from
            // InternalLoadUpdatePasswordMessage; a missing node returns null and the assignment
            // throws NullReferenceException.
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsa:MessageID", nsmgr).InnerText = "urn:uuid:" + msgID;
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Username", nsmgr).InnerText = Username;
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", nsmgr).InnerText = data;
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", nsmgr).Attributes["Type"].Value = "rve:PasswordEncrypted";
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Nonce", nsmgr).InnerText = Nonce;
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/utp:Created", nsmgr).InnerText = Message_Created;
            soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/rve-h:NewPassword", nsmgr).InnerText = encryptedNewPwd;

            // invio il messaggio
            String xmlMessage = soapDocument.InnerXml;
            // Sent with the security token from the configuration and the second certificate. The
            // trailing arguments are passed through to the base client unchanged.
            soapResponse = this.SendSoapMessage(xmlMessage, "urn:rve:UpdatePassword", _config.SecurityUrl, _config.SecurityVersion, _config.SecurityTimeout, _config.securityToken, null, certificateToSendSoap, null, idServiceForLog, true, false);

            XmlDocument soapDocumentResponse = new XmlDocument();
            soapDocumentResponse.LoadXml(soapResponse);
            // The reply is loaded as XML before parsing, so a non-XML reply fails here with an
            // XmlException.
            this.ParseUpdatePasswordResponse(soapDocumentResponse);
        }

        /// <summary>
        /// Public entry point for obtaining an assertion. It stamps the request with the DateTime
        /// returned by SoapBaseClient.time_sync2 for syncServer and always asks for SAML 2.0.
        /// Failures are rethrown with a tag prefixed to their message.
        /// </summary>
        public SoapSecurityToken GetSamlAssertion(string username, string password, AuthenticationData authData, X509Certificate2 certificateToEncryptPwd, X509Certificate2 certificateToSendSoap, string syncServer,string idServiceForLog)
        {
            SoapSecurityToken retSoapSecutiryToken = null;

            try
            {
                // prima imposto l'orario dal server di riferimento.
                DateTime dtServerSecond = SoapBaseClient.time_sync2(syncServer);
                retSoapSecutiryToken = this.AuthenticateAndGetAssertion(certificateToEncryptPwd, certificateToSendSoap, username, password, authData, SAMLVersion.SAML20, dtServerSecond, idServiceForLog);
            }
            catch (SoapClientException e)
            {
                // The code is copied into the message text, so code "42" with message "denied"
                // becomes "[42] denied" while keeping code "42" on the new exception.
                throw new SoapClientException(e.Code, "[" + e.Code + "] " + e.Message);
            }
            catch (SoapException e)
            {
                // SOAP-level failures lose their type and become a plain Exception with the
                // "[SOAP_1] " prefix.
                throw new Exception("[SOAP_1] " + e.Message);
            }
            catch (Exception e)
            {
                // Any other failure, including the credential check and XML errors, becomes a
                // plain Exception prefixed "[MW_1] ".
                throw new Exception("[MW_1] " + e.Message);
            }

            return retSoapSecutiryToken;
        }

        /// <summary>
        /// Builds the AuthnRequest from the template, encrypts the password block, sends it and
        /// turns the reply into a SoapSecurityToken through ParseReturnToken. Created is used both
        /// as the header timestamp and as the start of the requested validity window.
        /// </summary>
        private SoapSecurityToken AuthenticateAndGetAssertion(X509Certificate2 certificateToEncryptPwd, X509Certificate2 certificateToSendSoap, String Username, String Password, AuthenticationData authData, SAMLVersion Version, DateTime Created, string idServiceForLog)
        {
            SoapSecurityToken tmpSoapSecurityToken = null;
            String soapResponse = String.Empty;

            // Checked before any certificate or template work, so empty credentials never reach
            // the network.
            if (String.IsNullOrEmpty(Username) || String.IsNullOrEmpty(Password))
                throw new Exception("SAMLIssue: credenziali insufficienti, impossibile effettuare la richiesta del token SAML!");

            try
            {
                RSACryptoServiceProvider RSA = (RSACryptoServiceProvider)certificateToEncryptPwd.PublicKey.Key;

                // prima imposto il messaggio soap
                String soapMessage = InternalLoadAuthenticateAndGetAssertionMessage();

                String msgID = Guid.NewGuid().ToString();

                // A missing nonce falls back to the current tick count as a decimal string, so
                // consecutive calls get different values.
                string randomnumber = authData.Nonce;
                if (String.IsNullOrEmpty(randomnumber))
                    randomnumber = DateTime.Now.Ticks.ToString();

                DateTime dt = Created;
                String Message_NotBefore = dt.ToString(UTCDATETIMEFORMATTEMPLATE);
                // The validity window is ValidMinutes long from Created: a start of 10:00:00 with
                // ValidMinutes 30 gives NotOnOrAfter 10:30:00. A negative value yields an end
                // before the start.
                String Message_NotAfter = dt.AddMinutes((double)(authData.ValidMinutes)).ToString(UTCDATETIMEFORMATTEMPLATE);

                // Same layout as the password update: nonce, then NotBefore, then the password,
                // concatenated, UTF-8 encoded and RSA-encrypted, so the server must rebuild the
                // same string from the plain Nonce and Created values.
                string data = randomnumber + Message_NotBefore + Password;
                byte[] dataToEncrypt = System.Text.Encoding.UTF8.GetBytes(data);
                data = this.EncryptBase64(RSA, dataToEncrypt);

                // imposto il dati all'interno del messaggio soap da inviare.
                XmlDocument soapDocument = new XmlDocument();
                soapDocument.LoadXml(soapMessage);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapDocument.NameTable);
                nsmgr.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                nsmgr.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
                nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                nsmgr.AddNamespace("utp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                nsmgr.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
                nsmgr.AddNamespace("samas", "urn:oasis:names:tc:SAML:2.0:assertion");

                // imposto l'header
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsa:MessageID", nsmgr).InnerText = "urn:uuid:" + msgID;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Username", nsmgr).InnerText = Username;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", nsmgr).InnerText = data;
                // The template leaves Type empty, so this assignment is what marks the field as
                // encrypted.
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", nsmgr).Attributes["Type"].Value = "rve:PasswordEncrypted";
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Nonce", nsmgr).InnerText = randomnumber;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/utp:Created", nsmgr).InnerText = Message_NotBefore;

                // The request ID reuses the header GUID with a "msgId_" prefix, and IssueInstant
                // equals NotBefore, tying body and header to one message.
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest", nsmgr).Attributes["ID"].Value = "msgId_" + msgID;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest", nsmgr).Attributes["IssueInstant"].Value = Message_NotBefore;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Issuer", nsmgr).InnerText = authData.Issuer;
                // The template writes these SAML elements unprefixed under a default namespace.
                // The samas prefix maps to that same URI, which is why the paths match. Each
                // [@Name='...'] predicate must match a Name attribute spelled exactly as in the
                // template.
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='UserClientAuthentication']/samas:AttributeValue", nsmgr).InnerText = authData.UserClientAuthentication;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='ApplicationID']/samas:AttributeValue", nsmgr).InnerText = authData.ApplicationId;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='RequestContext']/samas:AttributeValue", nsmgr).InnerText = authData.RequestContext;

                // PatientID and codOTP are optional: when empty, their Attribute elements are
                // still sent, with empty AttributeValue text.
                if (!String.IsNullOrEmpty(authData.PatientId))
                {
                    soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='PatientID']/samas:AttributeValue", nsmgr).InnerText = authData.PatientId;
                }

                if (!String.IsNullOrEmpty(authData.codOTP))
                {
                    soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='codOTP']/samas:AttributeValue", nsmgr).InnerText = authData.codOTP;
                }

                // Subject and both NameID attributes are copied as given; a null value produces an
                // empty attribute or element, not a missing one.
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Subject/samas:NameID", nsmgr).InnerText = authData.Subject;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Subject/samas:NameID", nsmgr).Attributes["SPNameQualifier"].Value = authData.SPNameQualifier;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Subject/samas:NameID", nsmgr).Attributes["SPProvidedID"].Value = authData.SPProvidedID;
                // The Conditions window sent to the server matches the start and end computed from
                // Created and ValidMinutes.
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Conditions", nsmgr).Attributes["NotBefore"].Value = Message_NotBefore;
                soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Conditions", nsmgr).Attributes["NotOnOrAfter"].Value = Message_NotAfter;

                // Without an AudienceRestriction value, the Audience text already written in the
                // template is sent unchanged.
                if (!String.IsNullOrEmpty(authData.AudienceRestriction))
                    soapDocument.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Conditions/samas:AudienceRestriction/samas:Audience", nsmgr).InnerText = authData.AudienceRestriction;

                // invio il messaggio
                String xmlMessage = soapDocument.InnerXml;
                // Unlike the password update, no security token is passed; the caller
                // authenticates only with the encrypted username token and the client certificate.
                soapResponse = this.SendSoapMessage(xmlMessage, "urn:rve:AuthenticateAndGetAssertion", _config.SecurityUrl, _config.SecurityVersion, _config.SecurityTimeout, null, null, certificateToSendSoap, null, idServiceForLog, true, false);

                try
                {
                    // ParseReturnToken throws for SOAP faults and for non-success SAML status
                    // codes, so reaching the return means a token was built.
                    tmpSoapSecurityToken = ParseReturnToken(soapResponse);
                }
                catch (SoapException soapEx)
                {
                    throw soapEx;
                }
                catch (Exception e1)
                {
                    throw e1;
                }
            }
            catch (SoapException soapEx)
            {
                throw soapEx;
            }
            catch (Exception e2)
            {
                throw e2;
            }

            return tmpSoapSecurityToken;
        }

        /// <summary>
        /// Turns a raw reply into a SoapSecurityToken or an exception. It checks, in order, the
        /// base-class fault check, a SOAP Fault carrying wsrf-bf details, and the SAML status code.
        /// Only a Success status yields a token. Its times and user come from the assertion's
        /// Conditions and Subject, and the assertion XML is kept verbatim as text.
        /// </summary>
        private SoapSecurityToken ParseReturnToken(string xmlmessage)
        {
            try
            {
                XmlDocument soapDocumentResponse = new XmlDocument();
                soapDocumentResponse.LoadXml(xmlmessage);
                // Runs before this method's own fault lookup, with the logger's delegate when a
                // LogHelper is present and null otherwise.
                SoapBaseClient.ThrowSoapFaultException(soapDocumentResponse, LogHelper?.DelegateLogFunction);
                XmlNamespaceManager mngSamlRoot = new XmlNamespaceManager(soapDocumentResponse.NameTable);
                mngSamlRoot.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                mngSamlRoot.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
                mngSamlRoot.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                mngSamlRoot.AddNamespace("utp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                mngSamlRoot.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
                mngSamlRoot.AddNamespace("samas", "urn:oasis:names:tc:SAML:2.0:assertion");
                mngSamlRoot.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                mngSamlRoot.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");

                // A Fault found here is read from the first child of soap:Detail. Its wsrf-bf
                // Description and ErrorCode become a SoapClientException, which GetSamlAssertion
                // later prefixes with the code.
                XmlNode nSoapFault = soapDocumentResponse.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault", mngSamlRoot);
                if (nSoapFault != null)
                {
                    String errorMessage = String.Empty;
                    String errorCode = String.Empty;

                    // Assumes a Detail element with at least one child element. Without them the
                    // lookup throws, which the outer catch does not turn into the raw-message
                    // exception because it is not an XmlException.
                    XmlNode detailNode = nSoapFault.SelectSingleNode("soap:Detail", mngSamlRoot).ChildNodes[0];

                    errorMessage = detailNode.SelectSingleNode("wsrf-bf:Description", mngSamlRoot).InnerText;
                    errorCode = detailNode.SelectSingleNode("wsrf-bf:ErrorCode", mngSamlRoot).InnerText;
                    throw new SoapClientException(errorCode, errorMessage);
                }

                // A reply with neither a Fault nor a samlp:Response/samlp:Status yields null here,
                // and the next line throws NullReferenceException.
                XmlNode nStatus = soapDocumentResponse.SelectSingleNode("//soap:Envelope/soap:Body/samlp:Response/samlp:Status", mngSamlRoot);
                string statuscode = nStatus.SelectSingleNode("samlp:StatusCode", mngSamlRoot).Attributes["Value"].Value;
                // The comparison is exact and case-sensitive against the SAML 2.0 Success status
                // URI; any other value, including nested or differently cased codes, takes the
                // failure branch.
                if ("urn:oasis:names:tc:SAML:2.0:status:Success".Equals(statuscode))
                {
                    XmlNode nAssertLoaded = soapDocumentResponse.SelectSingleNode("//soap:Envelope/soap:Body/samlp:Response/samas:Assertion", mngSamlRoot);

                    SoapSecurityToken tmpSoapSecurityToken = new SoapSecurityToken();
                    String NotBefore = nAssertLoaded.SelectSingleNode("samas:Conditions", mngSamlRoot).Attributes["NotBefore"].Value;
                    String NotOnOrAfter = nAssertLoaded.SelectSingleNode("samas:Conditions", mngSamlRoot).Attributes["NotOnOrAfter"].Value;
                    // Parsing uses the same template as the request. If either timestamp does not
                    // match it exactly, the exception is swallowed and this method leaves Created
                    // and Expires unset.
                    IFormatProvider culture = new CultureInfo("it-IT", true);
                    try
                    {
                        tmpSoapSecurityToken.Created = DateTime.ParseExact(NotBefore, UTCDATETIMEFORMATTEMPLATE, culture);
                        tmpSoapSecurityToken.Expires = DateTime.ParseExact(NotOnOrAfter, UTCDATETIMEFORMATTEMPLATE, culture);
                    }
                    catch (Exception) { }
                    // The NameID inside the assertion's Subject is used as the token's Username,
                    // and the RequestContext attribute must be present in the assertion or this
                    // line throws.
                    tmpSoapSecurityToken.Username = nAssertLoaded.SelectSingleNode("samas:Subject/samas:NameID", mngSamlRoot).InnerText;
                    tmpSoapSecurityToken.ValueType = "urn:rve:AuthenticateAndGetAssertionResponse";
                    tmpSoapSecurityToken.RequestContext = nAssertLoaded.SelectSingleNode("samas:AttributeStatement/samas:Attribute[@Name='RequestContext']/samas:AttributeValue", mngSamlRoot).InnerText;

                    // The assertion is cut from the raw text, not re-serialized, so its bytes stay
                    // exactly as received. The cut runs from the first "<saml:Assertion" to the
                    // first "</saml:Assertion>", and the closing tag is appended back. This
                    // depends on the reply using the literal prefix saml: if either marker is
                    // absent, IndexOf returns -1 and Substring throws.
                    String xmlAssertionMessage = xmlmessage.Substring(xmlmessage.IndexOf("<saml:Assertion"));
                    xmlAssertionMessage = xmlAssertionMessage.Substring(0, xmlAssertionMessage.IndexOf("</saml:Assertion>"));
                    xmlAssertionMessage += "</saml:Assertion>";

                    tmpSoapSecurityToken.Assertion = xmlAssertionMessage;
                    return tmpSoapSecurityToken;
                }
                else
                {
                    // The server's StatusMessage becomes the exception text; a reply without
                    // StatusMessage throws NullReferenceException instead.
                    string sMessage = nStatus.SelectSingleNode("samlp:StatusMessage", mngSamlRoot).InnerText;
                    throw new Exception(sMessage);
                }
            }
            catch (System.Xml.XmlException)
            {
                // Unparseable replies surface with the whole raw reply as the exception message,
                // so the caller sees what the server actually returned.
                throw new Exception(xmlmessage);
            }
        }

        /// <summary>
        /// Base64-encodes the bytes on one line with no line breaks; no encryption is applied.
        /// </summary>
        private string EncryptBase64(byte[] data)
        {
            string b64string = Convert.ToBase64String(data, Base64FormattingOptions.None);
            return b64string;
        }

        /// <summary>
        /// Encrypts with PKCS#1 v1.5 padding (the false argument disables OAEP) and returns
        /// one-line Base64. The input length limit of the RSA key applies, and each call produces
        /// different ciphertext for the same input because the padding is random.
        /// </summary>
        private string EncryptBase64(RSACryptoServiceProvider RSA2, byte[] data)
        {
            byte[] encryptedData = RSA2.Encrypt(data, false);
            string b64string = Convert.ToBase64String(encryptedData, Base64FormattingOptions.None);
            return b64string;
        }

        /// <summary>
        /// Loads a certificate from a file path and returns its public key as
        /// RSACryptoServiceProvider; the cast throws if the key is of another type.
        /// </summary>
        private RSACryptoServiceProvider GetCryptoProvider(string certificateToEncryptPwd_filename)
        {
            X509Certificate2 certificate = new X509Certificate2(certificateToEncryptPwd_filename); // constructs new X509Certificate from file
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            return rsa;
        }

        private void ParseUpdatePasswordResponse(XmlDocument xmlDocument)
        {
            // The base-class fault check runs first; only if it returns does the method look for
            // the FailedAuthentication detail below.
            SoapBaseClient.ThrowSoapFaultException(xmlDocument, LogHelper?.DelegateLogFunction);

            XmlNamespaceManager mng = new XmlNamespaceManager(xmlDocument.NameTable);
            mng.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            mng.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
            mng.AddNamespace("rve-b", "urn:rve:2013:rve-body");
            mng.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            mng.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");

            // Only a FailedAuthentication element directly under Fault/Detail is recognised here,
            // and its Description and ErrorCode must both be present.
            XmlNode nFailedAuthe = xmlDocument.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/soap:Detail/wsse:FailedAuthentication", mng);
            if (nFailedAuthe != null)
            {
                String errorMessage = nFailedAuthe.SelectSingleNode("wsrf-bf:Description", mng).InnerText;
                String errorCode = nFailedAuthe.SelectSingleNode("wsrf-bf:ErrorCode", mng).InnerText;

                throw new SoapClientException(errorCode, errorMessage);
            }

            // in questo caso risposta dovrebbe essere corretta.
            XmlNode nExparationDate = xmlDocument.SelectSingleNode("//soap:Envelope/soap:Body/rve-b:UpdatePasswordResponse/rve-b:expirationDate", mng);
            // Success is judged only by the presence of expirationDate; its value is not read or
            // checked, so an empty element still passes.
            if (nExparationDate == null)
                throw new Exception("Data Scadenza Non valida");
        }

        /// <summary>
        /// Template for the password update. The UsernameToken children are left empty for
        /// UpdatePassword to fill, and the Body holds only an empty UpdatePasswordRequest element.
        /// Each element, and the namespace declared on it, must stay where UpdatePassword's XPath
        /// paths expect them.
        /// </summary>
        private String InternalLoadUpdatePasswordMessage()
        {
            System.Text.StringBuilder result = new StringBuilder();

            result.AppendLine("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.w3.org/2003/05/soap-envelope soap-envelope.xsd\">");
            result.AppendLine("<soap:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.w3.org/2005/08/addressing ws-addr.xsd\">");
            result.AppendLine("<wsa:Action>urn:rve:UpdatePasswordRequest</wsa:Action>");
            result.AppendLine("<wsa:MessageID></wsa:MessageID>");
            result.AppendLine("<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd oasis-200401-wss-wssecurity-secext-1.0.xsd\">");
            result.AppendLine("<wsse:UsernameToken xmlns:utp=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">");
            result.AppendLine("<wsse:Username></wsse:Username>");
            result.AppendLine("<wsse:Password Type=\"rve:PasswordEncrypted\"></wsse:Password>");
            result.AppendLine("<wsse:Nonce></wsse:Nonce>");
            result.AppendLine("<utp:Created></utp:Created>");
            // The rve-h namespace is declared on this element itself, which is enough for the
            // namespace-bound XPath in UpdatePassword to find it.
            result.AppendLine("<rve-h:NewPassword xmlns:rve-h=\"urn:rve:2013:rve-header\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:rve:2013:rve-header rve-header.xsd\"></rve-h:NewPassword>");
            result.AppendLine("</wsse:UsernameToken>");
            result.AppendLine("</wsse:Security>");
            result.AppendLine("</soap:Header>");
            result.AppendLine("<soap:Body xmlns:rve-b=\"urn:rve:2013:rve-body\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:rve:2013:rve-body rve-body.xsd\">");
            result.AppendLine("<rve-b:UpdatePasswordRequest/>");
            result.AppendLine("</soap:Body>");
            result.AppendLine("</soap:Envelope>");

            return result.ToString();
        }

        /// <summary>
        /// Template for the SAML authentication request. Empty attributes and elements are
        /// placeholders filled by AuthenticateAndGetAssertion. The SAML assertion elements use a
        /// default namespace instead of a prefix, so renaming or reprefixing them breaks nothing as
        /// long as the namespace URI is kept.
        /// </summary>
        private String InternalLoadAuthenticateAndGetAssertionMessage()
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine("<soap:Envelope xsi:schemaLocation=\"http://www.w3.org/2003/05/soap-envelope soap-envelope.xsd\" xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            result.AppendLine("<soap:Header xsi:schemaLocation=\"http://www.w3.org/2005/08/addressing ws-addr.xsd\" xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">");
            result.AppendLine("<wsa:Action>urn:rve:AuthenticateAndGetAssertionRequest</wsa:Action>");
            result.AppendLine("<wsa:MessageID></wsa:MessageID>");
            result.AppendLine("<wsa:To>http://identityAndAssertionsProvider</wsa:To>");
            result.AppendLine("<wsse:Security xsi:schemaLocation=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" >");
            result.AppendLine("<wsse:UsernameToken xmlns:utp=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">");
            result.AppendLine("<wsse:Username></wsse:Username>");
            result.AppendLine("<wsse:Password Type=\"\"></wsse:Password>");   // valorizzato da codice prima dell'invio
            result.AppendLine("<wsse:Nonce></wsse:Nonce>");
            result.AppendLine("<utp:Created></utp:Created>");
            result.AppendLine("</wsse:UsernameToken>");
            result.AppendLine("</wsse:Security>");
            result.AppendLine("</soap:Header>");
            result.AppendLine("<soap:Body xsi:schemaLocation=\"urn:oasis:names:tc:SAML:2.0:protocol saml-schema-protocol-2.0.xsd\" xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\">");
            // ID, IssueInstant and the Conditions times are empty here and must be filled before
            // sending; AuthenticateAndGetAssertion always sets them.
            result.AppendLine("<samlp:AuthnRequest ID=\"\" Version=\"2.0\" IssueInstant=\"\">");
            result.AppendLine("<Issuer xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"></Issuer>");
            result.AppendLine("<samlp:Extensions>");
            result.AppendLine("<AttributeStatement xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
            // These Name values are the keys matched by the [@Name='...'] predicates; every
            // attribute is sent even when its value is left empty.
            result.AppendLine("<Attribute Name=\"UserClientAuthentication\"><AttributeValue></AttributeValue></Attribute>");
            result.AppendLine("<Attribute Name=\"ApplicationID\"><AttributeValue></AttributeValue></Attribute>");
            result.AppendLine("<Attribute Name=\"PatientID\"><AttributeValue></AttributeValue></Attribute>");
            result.AppendLine("<Attribute Name=\"RequestContext\"><AttributeValue></AttributeValue></Attribute>");
            result.AppendLine("<Attribute Name=\"codOTP\"><AttributeValue></AttributeValue></Attribute>");
            result.AppendLine("</AttributeStatement>");
            result.AppendLine("</samlp:Extensions>");
            result.AppendLine("<Subject xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
            result.AppendLine("<NameID SPNameQualifier=\"\" SPProvidedID=\"\"></NameID>");
            result.AppendLine("</Subject>");
            result.AppendLine("<Conditions NotBefore=\"\" NotOnOrAfter=\"\" xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
            // This Audience text is sent as is unless authData.AudienceRestriction is non-empty.
            result.AppendLine("<AudienceRestriction><Audience>http://X-ServiceProvider</Audience></AudienceRestriction>");
            result.AppendLine("</Conditions>");
            result.AppendLine("</samlp:AuthnRequest>");
            result.AppendLine("</soap:Body>");
            result.AppendLine("</soap:Envelope>");

            return result.ToString();
        }
    }
}
