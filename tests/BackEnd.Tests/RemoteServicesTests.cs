/*
 * Checks the mail, NTP, SOAP/SAML, account and cloud clients against local servers that each test
 * starts and disposes with using. Ports and URLs reach most clients through properties written by
 * Set, and those values stay in place after the test, so tests that share a key such as
 * smtpMailServerPort each write it again before calling. StartSoap starts the echo, SAML and NTP
 * servers for one project name and records their addresses and the SAML certificate file under
 * mw_gate\PROJECT; StartAccounts does the same for the account service. The assertions then read
 * what the local servers recorded, such as received mail, new passwords or echoed SOAP parts, or
 * what the client returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using BackEnd.Stubs;
using DAO.Millewin;
using DAO_BASE;
using Eu.Teltaza.MilleCommons.Beans;
using Utility;
using Utility.SMTPEmail;
using Utility.SoapClient;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Remote services against the local replacements in stubs/ (mail, SOAP/SAML, NTP, accounts and cloud).</summary>
    public class RemoteServicesTests
    {
        /// <summary>
        /// Writes one value through the shared PropertiesManager; these tests use "", "mw_gate" or
        /// "mw_gate\PROJECT" as the subKey.
        /// </summary>
        static void Set(string subKey, string key, string value) => ManagerProxy.getInstance().PropertiesManager.setResourceForNation(subKey, key, value);

        [Fact]
        public void MailWithAttachmentIsStoredByReceiver()
        {
            using (var smtp = new SmtpReceiver())
            {
                // The receiver listens on its own port, which reaches MailManager only through
                // this property; the server address comes in MailProperties.
                Set("", "smtpMailServerPort", smtp.Port.ToString());
                MailManager.sendEmail("medico@example.org", "paziente@example.org", "Referto", new MemoryStream(new byte[] { 1, 2, 3 }), "referto.pdf",
                    "<b>in allegato</b>", new MailProperties { SmtpServer = "127.0.0.1" }, (WebProxy)null);
                var m = smtp.Messages.Single();
                Assert.Equal(new[] { "paziente@example.org" }, m.To);
                // Data holds the raw message, so the attachment shows up as its file name and, in
                // the next check, as the base64 text of its bytes.
                Assert.Contains("referto.pdf", m.Data);
                Assert.Contains(Convert.ToBase64String(new byte[] { 1, 2, 3 }), m.Data);
                // sendEmail does not switch to TLS, unlike SendEmailSSL in the next test.
                Assert.False(m.Secure);
            }
        }

        [Fact]
        public void SslMailGoesOverStartTls()
        {
            using (var smtp = new SmtpReceiver())
            {
                Set("", "smtpMailServerPort", smtp.Port.ToString());
                // Accepts only the receiver's own certificate, matched by hash; the callback is
                // process-wide and stays set after the test.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => c.GetCertHashString() == smtp.Certificate.GetCertHashString();
                MailManager.SendEmailSSL("medico@example.org", "a@example.org;b@example.org", "Cifrata", null, "testo", "Dr. Rossi",
                    new MailProperties { SmtpServer = "127.0.0.1" }, (WebProxy)null);
                var m = smtp.Messages.Single();
                Assert.True(m.Secure);
                // Two addresses separated by ';' become two recipients.
                Assert.Equal(2, m.To.Count);
                Assert.Contains("Dr. Rossi", m.Data);
            }
        }

        [Fact]
        public void NtpClientReadsTheResponderClock()
        {
            // The responder answers with a clock one hour ahead, as the range check below expects.
            using (var ntp = new NtpResponder(0, TimeSpan.FromHours(1)))
            {
                var client = new NTPClient("127.0.0.1:" + ntp.Port);
                client.Connect(false);
                // Transmit time minus local time should be sixty minutes; the range allows a
                // minute either way for reading and delay.
                Assert.InRange((client.TransmitTimestamp - DateTime.Now).TotalMinutes, 59, 61);
            }
        }

        /// <summary>Starts the SOAP echo, SAML sign-in and NTP and sets them under mw_gate\PROGETTO as SoapConfigurationManager reads them.</summary>
        static (SoapEchoServer, SamlSignInStandIn, NtpResponder) StartSoap(string project)
        {
            // the user's personal certificate store exists (as on Windows), empty: no client certificate
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) my.Open(OpenFlags.ReadWrite);
            // The three servers are returned undisposed, and each caller puts them in using
            // blocks.
            var echo = new SoapEchoServer();
            var saml = new SamlSignInStandIn();
            var ntp = new NtpResponder();
            // The certificate file is per project in the temp folder;
            // SamlPasswordUpdateGoesToTheRenewUrl rebuilds the same path to pass it again.
            string cert = Path.Combine(Path.GetTempPath(), project + "-saml.cer");
            File.WriteAllBytes(cert, saml.EncryptionCertificate.Export(X509ContentType.Cert));
            // use_saml_auth 1 turns SAML on for the project, and
            // SamlAssertionIsForTheRequestedUser later writes 0 to check the off case.
            foreach (var kv in new Dictionary<string, string> { ["url"] = echo.BaseUrl, ["security_url"] = saml.BaseUrl, ["ntp_url"] = "127.0.0.1:" + ntp.Port,
                ["cert_file"] = cert, ["use_saml_auth"] = "1", ["application_id"] = "BackEnd.Tests" })
                Set(@"mw_gate\" + project, kv.Key, kv.Value);
            return (echo, saml, ntp);
        }

        [Fact]
        public void SamlAssertionIsForTheRequestedUser()
        {
            // Each test uses its own project name, so the mw_gate settings that one test leaves
            // behind do not change another's.
            var (echo, saml, ntp) = StartSoap("RSTEST1");
            using (echo) using (saml) using (ntp)
            {
                // The assertion must be issued for the user code passed in and carry the given
                // request context, as the checks below confirm.
                SoapSecurityToken t = SoapConfigurationManager.GetSamlAssertion("RSTEST1", "$Mmg$", null, "RSSMRA80A01H501U", null, "RSSMRA80A01H501U",
                    new Credentials { Username = "mrossi", Password = "segreta" }, null, null);
                Assert.Equal("RSSMRA80A01H501U", t.Username);
                Assert.Equal("$Mmg$", t.RequestContext);
                Assert.StartsWith("<saml:Assertion", t.Assertion);
                Assert.True(t.Expires > t.Created);
                Set(@"mw_gate\RSTEST1", "use_saml_auth", "0");   // SAML off for the project: no assertion, by design
                Assert.Null(SoapConfigurationManager.GetSamlAssertion("RSTEST1", "$Mmg$", null, "RSSMRA80A01H501U", null, "RSSMRA80A01H501U",
                    new Credentials { Username = "mrossi", Password = "segreta" }, null, null));
            }
        }

        [Fact]
        public void SamlAssertionWithoutPasswordIsRefusedBeforeSending()
        {
            using (var saml = new SamlSignInStandIn())
            {
                // Built directly with only the sign-in URL, so no properties are involved.
                var client = new SamlClient(new WebServiceConfig { SecurityUrl = saml.BaseUrl }, null, null);
                // The empty password must be refused with this message before any request is made.
                var ex = Assert.Throws<Exception>(() => client.GetSamlAssertion("mrossi", "", new AuthenticationData(), saml.EncryptionCertificate, null, "127.0.0.1:1", "test"));
                Assert.Contains("credenziali insufficienti", ex.Message);
                Assert.Equal(0, saml.Assertions);
            }
        }

        [Fact]
        public void SamlPasswordUpdateGoesToTheRenewUrl()
        {
            var (echo, saml, ntp) = StartSoap("RSTEST3");
            using (echo) using (saml) using (ntp)
            {
                // password_renew_url takes the place of the url the caller gives (here the echo, which has no expiry date)
                Set(@"mw_gate\RSTEST3", "password_renew_url", saml.BaseUrl);
                string cert = Path.Combine(Path.GetTempPath(), "RSTEST3-saml.cer");
                SoapConfigurationManager.UpdatePassword("RSTEST3", echo.BaseUrl, cert, "mrossi", "segreta", "Nuova2!", null, null, null, null, null);
                Assert.Equal("Nuova2!", saml.NewPasswords["mrossi"]);
                // An empty new password throws even though URL, certificate and old password are
                // the same as in the call that succeeded.
                var ex = Assert.Throws<Exception>(() => SoapConfigurationManager.UpdatePassword("RSTEST3", saml.BaseUrl, cert, "mrossi", "segreta", "", null, null, null, null, null));
                Assert.Contains("Nuova Password Vuota", ex.Message);
            }
        }

        [Theory]
        [InlineData(SoapVersion.SOAP11, "http://schemas.xmlsoap.org/soap/envelope/")]
        [InlineData(SoapVersion.SOAP12, "http://www.w3.org/2003/05/soap-envelope")]
        public void SoapCallCarriesTheAssertion(SoapVersion version, string ns)
        {
            // Both InlineData rows use the same project, and each run starts fresh servers and
            // writes the settings again.
            var (echo, saml, ntp) = StartSoap("RSTEST2");
            using (echo) using (saml) using (ntp)
            {
                var token = SoapConfigurationManager.GetSamlAssertion("RSTEST2", "$Mmg$", null, "RSSMRA80A01H501U", null, "RSSMRA80A01H501U",
                    new Credentials { Username = "mrossi", Password = "segreta" }, null, null);
                // The URL is read back from the project configuration, so the call uses the one
                // StartSoap stored.
                string url = SoapConfigurationManager.LoadConfigurationForGetSamlAssertion("RSTEST2", null, null).Url;
                // PLACEHOLDER_SAMLASSERTION marks where the client puts the token's assertion
                // inside wsse:Security; the echo's Security element must then hold a
                // saml:Assertion.
                string message = "<s:Envelope xmlns:s=\"" + ns + "\"><s:Header><wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">PLACEHOLDER_SAMLASSERTION</wsse:Security></s:Header>"
                    + "<s:Body><r:Cerca xmlns:r=\"urn:r\">RSSMRA80A01H501U</r:Cerca></s:Body></s:Envelope>";
                // Only the SOAP 1.2 case sends an attachment.
                var attachments = version == SoapVersion.SOAP12 ? new List<byte[]> { new byte[] { 9, 8, 7, 6 } } : null;
                // The echo replies with an EchoResponse listing the action, the Security content,
                // the body text and any attachment, which the checks below read by XPath.
                string response = new SoapBaseClient().SendSoapMessageAndEmbedReferencedResponseAttachment(message, "urn:r:Cerca", url, version, 30000, true, attachments, "test", token, null);

                var doc = new XmlDocument();
                doc.LoadXml(response);
                var nsm = new XmlNamespaceManager(doc.NameTable);
                // Prefix s is bound to the version's envelope namespace, so the same XPath works
                // for both rows of the theory.
                nsm.AddNamespace("s", ns);
                nsm.AddNamespace("e", SoapEchoServer.EchoNs);
                nsm.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
                var r = doc.SelectSingleNode("/s:Envelope/s:Body/e:EchoResponse", nsm);
                Assert.Equal("urn:r:Cerca", r.SelectSingleNode("e:Action", nsm).InnerText);
                Assert.Equal("RSSMRA80A01H501U", r.SelectSingleNode("e:Security/saml:Assertion/saml:Subject/saml:NameID", nsm).InnerText);
                Assert.Equal("RSSMRA80A01H501U", r.SelectSingleNode("e:Received", nsm).InnerText);
                // Without an attachment the Attachment element is not checked; with one, it must
                // hold the expected encoded text.
                if (attachments != null)
                    Assert.Equal("CQgHBg==", r.SelectSingleNode("e:Attachment", nsm).InnerText);
            }
        }

        [Fact]
        public void SoapCallWithoutEnvelopeGetsAFault()
        {
            using (var echo = new SoapEchoServer())
            {
                // A message with no Envelope element makes the call throw, with Envelope named in
                // the exception message.
                var ex = Assert.ThrowsAny<Exception>(() => new SoapBaseClient().SendSoapMessageAndEmbedReferencedResponseAttachment("<nonbusta/>", "urn:x", echo.BaseUrl,
                    SoapVersion.SOAP11, 30000, true, null, "test", null, null));
                Assert.Contains("Envelope", ex.Message);
            }
        }

        [Theory]
        [InlineData("<s:Detail><e:Errore xmlns:e=\"urn:e\" xmlns:w=\"http://docs.oasis-open.org/wsrf/bf-2\"><w:ErrorCode>ERR_00052</w:ErrorCode><w:Description>non abilitata</w:Description></e:Errore></s:Detail>", "SoapClientException")]
        [InlineData("", "SoapException")]
        public void SoapFaultInA12AnswerIsRaised(string detail, string raised)
        {
            // ThrowSoapFaultException looked for SOAP 1.1 faults only and let a SOAP 1.2 one through as an answer
            using (var echo = new SoapEchoServer())
            {
                // Both the request envelope and the Fault inside it use the SOAP 1.2 namespace.
                const string ns = SoapEchoServer.Soap12;
                string fault = $"<s:Envelope xmlns:s=\"{ns}\"><s:Body><s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text>rifiutata</s:Text></s:Reason>{detail}</s:Fault></s:Body></s:Envelope>";
                // The Fault envelope is sent inside the Body of a request, and whatever comes back
                // is handed to ThrowSoapFaultException.
                string response = new SoapBaseClient().SendSoapMessageAndEmbedReferencedResponseAttachment($"<s:Envelope xmlns:s=\"{ns}\"><s:Body>{fault}</s:Body></s:Envelope>",
                    "urn:x", echo.BaseUrl, SoapVersion.SOAP12, 30000, true, null, "test", null, null);
                var ex = Assert.ThrowsAny<Exception>(() => SoapBaseClient.ThrowSoapFaultException(response, null));
                // With a Detail holding ErrorCode and Description the exception is
                // SoapClientException; with no Detail it is SoapException.
                Assert.Equal(raised, ex.GetType().Name);
                // Code and message must come from w:ErrorCode and w:Description in the Detail.
                if (ex is SoapClientException sce) Assert.Equal(("ERR_00052", "non abilitata"), (sce.Code, sce.Message));
            }
        }

        /// <summary>Answers a SOAP 1.2 envelope and, as a second MIME part, the attachment it references by xop:Include.</summary>
        class MultipartServer : LocalHttpServer
        {
            /// <summary>
            /// 1613 bytes with values from 32 to 126 (i % 95 + 32, so i = 95 gives 32 again), all
            /// printable ASCII, so the ASCII string written below keeps every byte.
            /// </summary>
            public readonly byte[] Allegato = Enumerable.Range(0, 1613).Select(i => (byte)(i % 95 + 32)).ToArray();
            public MultipartServer() : base(0) { }
            /// <summary>
            /// Reads and discards the request, then answers one multipart/related body with
            /// boundary b1: the xop+xml envelope with Content-ID env, then the binary part with
            /// Content-ID doc1 that its xop:Include references.
            /// </summary>
            protected override void Handle(HttpListenerContext context)
            {
                ReadBody(context.Request);
                Answer(context, 200, "multipart/related; boundary=\"b1\"; type=\"application/xop+xml\"", "--b1\r\nContent-Type: application/xop+xml\r\nContent-ID: <env>\r\n\r\n" +
                    $"<s:Envelope xmlns:s=\"{SoapEchoServer.Soap12}\"><s:Body><r:Documento xmlns:r=\"urn:r\"><r:Document><xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:doc1\"/></r:Document></r:Documento></s:Body></s:Envelope>" +
                    "\r\n--b1\r\nContent-Type: application/pkcs7-mime\r\nContent-ID: <doc1>\r\n\r\n" + Encoding.ASCII.GetString(Allegato) + "\r\n--b1--\r\n");
            }
        }

        [Fact]
        public void ReferencedAttachmentComesBackAsSent()
        {
            // the multipart split kept in each part the CRLF that opens the next delimiter: 2 bytes more
            using (var server = new MultipartServer())
            {
                // The envelope comes back as text with the cid reference still in place, and the
                // referenced part comes back as raw bytes, headers included.
                string envelope = new SoapBaseClient().SendSoapMessageAndGetReferencedBinaryAttachment($"<s:Envelope xmlns:s=\"{SoapEchoServer.Soap12}\"><s:Body/></s:Envelope>",
                    "urn:x", server.BaseUrl, SoapVersion.SOAP12, 30000, true, null, "test", null, null, out byte[] part);
                Assert.Contains("cid:doc1", envelope);
                // The part still starts with its own headers; the first blank line ends them, so
                // the body begins four bytes after it.
                int bodyStart = Encoding.ASCII.GetString(part).IndexOf("\r\n\r\n") + 4;
                // Exact comparison: any extra byte at the end of the part, such as a CRLF, makes
                // this fail.
                Assert.Equal(server.Allegato, part.Skip(bodyStart).ToArray());
            }
        }
        /// <summary>
        /// Starts the account service with its own service user and password, then points the
        /// verify, registry and licence URLs and the dispatcher credentials at it.
        /// </summary>
        static AccountService StartAccounts()
        {
            var svc = new AccountService("svc-test", "svc-pwd");
            Set("mw_gate", "MailVerifyServices", svc.BaseUrl);
            Set("mw_gate", "ASSO_url_anagrafica", svc.BaseUrl + "anagrafica.json");
            Set("mw_gate", "ASSO_url_lista_licenze", svc.BaseUrl + "listalicenze.json");
            Set("", "MessagesDispatcher_USER", "svc-test");
            Set("", "MessagesDispatcher_PWD", "svc-pwd");
            return svc;
        }

        [Fact]
        public void AccountIsVerifiedCreatedReadAndItsPasswordChanged()
        {
            using (var svc = StartAccounts())
            {
                var m = new SSOAccountManager("mario@example.org", "MW");
                m.SendVerifyMail("mario@example.org", null);
                // The service keeps the control code it sent for each address in Outbox, and the
                // test takes it from there.
                string code = svc.Outbox["mario@example.org"];
                m.CheckControlCode("mario@example.org", code, null);
                Assert.False(m.ExistAccountForCF("RSSMRA80A01H501U", null));
                m.CreateUserAccount("Mario", "RSSMRA80A01H501U", "Rossi", "Prima1!", "mario@example.org", null);
                Assert.True(m.ExistAccountForCF("RSSMRA80A01H501U", null));
                // UserAccount is compared by value, with the fourth field expected back as null.
                Assert.Equal(new UserAccount("Mario", "RSSMRA80A01H501U", "Rossi", null, "mario@example.org"), m.GetUserAccount("RSSMRA80A01H501U", null));
                // An unknown code gives null rather than throwing.
                Assert.Null(m.GetUserAccount("VRDLGU70B02F205X", null));
                // The password change reuses the control code from the verify mail.
                m.ChangePwd("mario@example.org", "Seconda2!", code, null);
            }
        }

        [Fact]
        public void WrongControlCodeIsRefused()
        {
            using (var svc = StartAccounts())
            {
                var m = new SSOAccountManager("anna@example.org", "MW");
                m.SendVerifyMail("anna@example.org", null);
                // A wrong control code throws with this message.
                var ex = Assert.Throws<Exception>(() => m.CheckControlCode("anna@example.org", "000", null));
                Assert.Contains("codice di controllo non valido", ex.Message);
            }
        }

        [Fact]
        public void CloudRegistryAndLicencesRefuse_TokenIsExchanged()
        {
            using (var svc = StartAccounts())
            {
                new SSOAccountManager("luigi@example.org", "MW").CreateUserAccount("Luigi", "VRDLGU70B02F205X", "Verdi", "pwd", "luigi@example.org", null);
                // The reply is read as a keyed map; for this user, ut_cf is null and errore
                // explains why.
                var user = MilleMessage.MilleMessage.ASSO_GetUserDataFromCloud("VRDLGU70B02F205X", "123456", null);
                Assert.Null(user["ut_cf"]); // no tax code: the wizard reads it as a refusal
                Assert.Equal("codice fiscale non presente nell'anagrafica clienti", user["errore"]);
                // The licence list for the same user is empty.
                Assert.Empty(MilleMessage.MilleMessage.ASSO_GetAddonListFromCloud("VRDLGU70B02F205X", null));
                // Exchanges the SSO token for a JWT at the service's token URL, waiting at most
                // 10000.
                string jwt = SyncTokenJWT.GetTokenJWTBySSOToken("VRDLGU70B02F205X", "luigi", "sso-abc", svc.BaseUrl + "token", 10000, null);
                // The payload is the second dot-separated part in base64url: it is padded with '='
                // to a multiple of four, since (Length + 3) & ~3 rounds up (a length of 10 becomes
                // 12), and '-' and '_' become '+' and '/' before decoding.
                Assert.Contains("\"sub\":\"VRDLGU70B02F205X\"", Encoding.UTF8.GetString(Convert.FromBase64String(jwt.Split('.')[1].PadRight(jwt.Split('.')[1].Length + 3 & ~3, '=').Replace('-', '+').Replace('_', '/'))));
                // A user with no account makes the exchange throw.
                var ex = Assert.Throws<Exception>(() => SyncTokenJWT.GetTokenJWTBySSOToken("XXXXXX00X00X000X", "nessuno", "sso-abc", svc.BaseUrl + "token", 10000, null));
                Assert.StartsWith("Idati dell'utente non sono validi", ex.Message);
            }
        }

        [Fact]
        public void SoapCallWithoutAttachmentGetsTheEnvelope()
        {
            using (var echo = new SoapEchoServer())
            {
                string message = "<s:Envelope xmlns:s=\"" + SoapEchoServer.Soap12 + "\"><s:Body><r:Cerca xmlns:r=\"urn:r\">RSSMRA80A01H501U</r:Cerca></s:Body></s:Envelope>";
                string response = new SoapBaseClient().SendSoapMessageAndGetReferencedBinaryAttachment(message, "urn:r:Cerca", echo.BaseUrl,
                    SoapVersion.SOAP12, 30000, true, null, "test", null, null, out byte[] attachment);
                Assert.Contains("RSSMRA80A01H501U", response);
                // A plain SOAP reply with no multipart gives a null attachment, and the envelope
                // is the return value.
                Assert.Null(attachment);
            }
        }
    }
}
