// STAND-IN for the SAML sign-in service (identity and assertion provider) that SamlClient and
// SoapConfigurationManager call, which these machines cannot reach; sign-in is not rebuilt. A plain
// stand-in on 127.0.0.1 with its own encryption certificate (the one the client encrypts passwords
// with): it reads the AuthnRequest, decrypts the password block and checks that it starts with the
// Nonce and Created sent in clear, and answers a Success response with an unsigned assertion for the
// requested user (NameID, Conditions and attributes taken from the request). It takes the
// UpdatePassword request the same way, records the new password of the user (NewPasswords) and
// answers a new expiry date. It keeps no accounts: passwords are not checked against any.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace BackEnd.Stubs
{
    /// <summary>
    /// Handle reads the WS-Security UsernameToken and sets passwordOk. For that to be true, the
    /// password decrypted with _key must start with the Nonce text followed by the Created text and
    /// have at least one more character. An AuthnRequest body then goes to AuthnResponse, which
    /// copies the request's ID, NameID, Conditions, Issuer and extension attributes into the
    /// assertion and increments Assertions only on success. A failed check gives a Requester status
    /// and no assertion. An UpdatePasswordRequest needs passwordOk and a decryptable
    /// rveh:NewPassword inside the token, or it gets a SOAP Fault with HTTP 500. Any other body
    /// gets 400. Decrypt turns every failure, null input included, into null.
    /// </summary>
    public class SamlSignInStandIn : LocalHttpServer
    {
        private const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private const string Samlp = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string Utp = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        /// <summary>The certificate the client encrypts passwords with (the private key stays here).</summary>
        public X509Certificate2 EncryptionCertificate { get; }
        private readonly RSA _key;
        public int Assertions { get; private set; }
        /// <summary>The new passwords received with UpdatePassword, by user (the last one counts).</summary>
        public ConcurrentDictionary<string, string> NewPasswords { get; } = new ConcurrentDictionary<string, string>();

        public SamlSignInStandIn(int port = 0) : base(port)
        {
            EncryptionCertificate = SelfSignedCertificate.Create("SAML stand-in", out _key);
        }

        protected override void Handle(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(Encoding.UTF8.GetString(ReadBody(context.Request)));
            XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
            ns.AddNamespace("soap", Soap12);
            ns.AddNamespace("samlp", Samlp);
            ns.AddNamespace("saml", Saml);
            ns.AddNamespace("wsse", Wsse);
            ns.AddNamespace("utp", Utp);
            ns.AddNamespace("rveh", "urn:rve:2013:rve-header");

            XmlNode token = request.SelectSingleNode("/soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken", ns);
            string nonce = token?.SelectSingleNode("wsse:Nonce", ns)?.InnerText ?? string.Empty;
            string created = token?.SelectSingleNode("utp:Created", ns)?.InnerText ?? string.Empty;
            string password = Decrypt(token?.SelectSingleNode("wsse:Password", ns)?.InnerText);
            bool passwordOk = password != null && password.StartsWith(nonce + created, StringComparison.Ordinal) && password.Length > (nonce + created).Length;

            XmlElement authn = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/samlp:AuthnRequest", ns);
            if (authn != null)
            {
                Answer(context, 200, "application/soap+xml; charset=utf-8", Envelope(AuthnResponse(authn, ns, passwordOk)));
                return;
            }
            if (request.SelectSingleNode("/soap:Envelope/soap:Body/*[local-name()='UpdatePasswordRequest']", ns) != null)
            {
                string newPassword = Decrypt(token?.SelectSingleNode("rveh:NewPassword", ns)?.InnerText);
                if (!passwordOk || string.IsNullOrEmpty(newPassword))
                    Answer(context, 500, "application/soap+xml; charset=utf-8", Envelope(
                        "<soap:Fault><soap:Code><soap:Value>soap:Sender</soap:Value></soap:Code><soap:Reason><soap:Text xml:lang=\"it\">Autenticazione fallita</soap:Text></soap:Reason>" +
                        "<soap:Detail><wsse:FailedAuthentication xmlns:wsse=\"" + Wsse + "\" xmlns:wsrf-bf=\"http://docs.oasis-open.org/wsrf/bf-2\"><wsrf-bf:Timestamp>" + DateTime.UtcNow.ToString("s") + "Z</wsrf-bf:Timestamp>" +
                        "<wsrf-bf:ErrorCode>ERR_00052</wsrf-bf:ErrorCode><wsrf-bf:Description>password cifrata non valida</wsrf-bf:Description></wsse:FailedAuthentication></soap:Detail></soap:Fault>"));
                else
                {
                    NewPasswords[token.SelectSingleNode("wsse:Username", ns)?.InnerText ?? string.Empty] = newPassword;
                    Answer(context, 200, "application/soap+xml; charset=utf-8", Envelope(
                        "<rve-b:UpdatePasswordResponse xmlns:rve-b=\"urn:rve:2013:rve-body\"><rve-b:expirationDate>" +
                        DateTime.UtcNow.AddDays(90).ToString("yyyy-MM-dd") + "</rve-b:expirationDate></rve-b:UpdatePasswordResponse>"));
                }
                return;
            }
            Answer(context, 400, "text/plain; charset=utf-8", "richiesta sconosciuta");
        }

        private string AuthnResponse(XmlElement authn, XmlNamespaceManager ns, bool passwordOk)
        {
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH':'mm':'ssZ");
            string status = passwordOk ? "urn:oasis:names:tc:SAML:2.0:status:Success" : "urn:oasis:names:tc:SAML:2.0:status:Requester";
            StringBuilder r = new StringBuilder();
            r.Append("<samlp:Response xmlns:samlp=\"" + Samlp + "\" ID=\"_" + Guid.NewGuid().ToString("N") + "\" Version=\"2.0\" IssueInstant=\"" + now + "\" InResponseTo=\"" + Esc(authn.GetAttribute("ID")) + "\">");
            r.Append("<samlp:Status><samlp:StatusCode Value=\"" + status + "\"/>");
            if (!passwordOk)
            {
                r.Append("<samlp:StatusMessage>password cifrata non valida</samlp:StatusMessage></samlp:Status></samlp:Response>");
                return r.ToString();
            }
            r.Append("</samlp:Status>");
            XmlElement nameId = (XmlElement)authn.SelectSingleNode("saml:Subject/saml:NameID", ns);
            XmlElement conditions = (XmlElement)authn.SelectSingleNode("saml:Conditions", ns);
            r.Append("<saml:Assertion xmlns:saml=\"" + Saml + "\" ID=\"_" + Guid.NewGuid().ToString("N") + "\" Version=\"2.0\" IssueInstant=\"" + now + "\">");
            r.Append("<saml:Issuer>" + Esc(BaseUrl) + "</saml:Issuer>");
            r.Append("<saml:Subject><saml:NameID SPNameQualifier=\"" + Esc(nameId?.GetAttribute("SPNameQualifier")) + "\" SPProvidedID=\"" + Esc(nameId?.GetAttribute("SPProvidedID")) + "\">" + Esc(nameId?.InnerText) + "</saml:NameID></saml:Subject>");
            r.Append("<saml:Conditions NotBefore=\"" + Esc(conditions?.GetAttribute("NotBefore")) + "\" NotOnOrAfter=\"" + Esc(conditions?.GetAttribute("NotOnOrAfter")) + "\">");
            r.Append("<saml:AudienceRestriction><saml:Audience>" + Esc(conditions?.SelectSingleNode("saml:AudienceRestriction/saml:Audience", ns)?.InnerText) + "</saml:Audience></saml:AudienceRestriction></saml:Conditions>");
            r.Append("<saml:AuthnStatement AuthnInstant=\"" + now + "\"><saml:AuthnContext><saml:AuthnContextClassRef>urn:oasis:names:tc:SAML:2.0:ac:classes:Password</saml:AuthnContextClassRef></saml:AuthnContext></saml:AuthnStatement>");
            r.Append("<saml:AttributeStatement>");
            r.Append(Attribute("Issuer", authn.SelectSingleNode("saml:Issuer", ns)?.InnerText));
            foreach (XmlElement a in authn.SelectNodes("samlp:Extensions/saml:AttributeStatement/saml:Attribute", ns).OfType<XmlElement>())
                r.Append(Attribute(a.GetAttribute("Name"), a.SelectSingleNode("saml:AttributeValue", ns)?.InnerText));
            r.Append("</saml:AttributeStatement></saml:Assertion></samlp:Response>");
            Assertions++;
            return r.ToString();
        }

        private static string Attribute(string name, string value) =>
            "<saml:Attribute Name=\"" + Esc(name) + "\"><saml:AttributeValue>" + Esc(value) + "</saml:AttributeValue></saml:Attribute>";

        private static string Envelope(string body) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + Soap12 + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";

        private static string Esc(string s) => System.Security.SecurityElement.Escape(s ?? string.Empty);

        /// <summary>Decrypts (RSA PKCS#1 v1.5) a Base64 block; null if it is not encrypted with this certificate.</summary>
        private string Decrypt(string base64)
        {
            try
            {
                return Encoding.UTF8.GetString(_key.Decrypt(Convert.FromBase64String(base64), RSAEncryptionPadding.Pkcs1));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
