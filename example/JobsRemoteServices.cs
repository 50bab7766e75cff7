using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using BackEnd.Stubs;
using DAO.Millewin;
using DAO_BASE;
using Eu.Teltaza.MilleCommons.Beans;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.SMTPEmail;
using Utility.SoapClient;

namespace BackEnd.Example
{
    /// <summary>
    /// Remote services (mail, SOAP with SAML, NTP time, account and cloud services) against the local stand-ins in
    /// stubs/: the serve-* jobs start a stand-in for SECONDI seconds and point the
    /// (registry) setting the code reads at it.
    /// </summary>
    static class JobsRemoteServices
    {
        static Elvetia.Millewin.Contract.IPropertiesManager Settings => ManagerProxy.getInstance().PropertiesManager;

        static int Serve(IDisposable server, string seconds, Func<string> summary)
        {
            using (server) Thread.Sleep(TimeSpan.FromSeconds(double.Parse(seconds)));
            Console.WriteLine(summary());
            return 0;
        }

        /// <summary>serve-smtp PORTA SECONDI CARTELLA: SMTP receiver (messages in CARTELLA/*.eml, STARTTLS certificate in CARTELLA/smtp-cert.cer); sets smtpMailServerPort.</summary>
        [Job("serve-smtp")]
        static int ServeSmtp(string[] args)
        {
            var smtp = new SmtpReceiver(int.Parse(args[0]), args[2]);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(args[2]).FullName, "smtp-cert.cer"), smtp.Certificate.Export(X509ContentType.Cert));
            Settings.setResourceForNation("", "smtpMailServerPort", smtp.Port.ToString());
            Console.WriteLine("SMTP su 127.0.0.1:" + smtp.Port);
            return Serve(smtp, args[1], () => "messaggi ricevuti: " + smtp.Messages.Count);
        }

        /// <summary>mail-send DA A OGGETTO TESTO [ALLEGATO]: MailManager.sendEmail to SMTP server 127.0.0.1 (port from the registry).</summary>
        [Job("mail-send")]
        static int MailSend(string[] args)
        {
            MemoryStream allegato = args.Length > 4 ? new MemoryStream(File.ReadAllBytes(args[4])) : null;
            MailManager.sendEmail(args[0], args[1], args[2], allegato, args.Length > 4 ? Path.GetFileName(args[4]) : null, args[3],
                new MailProperties { SmtpServer = "127.0.0.1" }, (WebProxy)null);
            Console.WriteLine("inviata");
            return 0;
        }

        /// <summary>mail-send-ssl CERT.cer DA A OGGETTO TESTO [ALLEGATO]: MailManager.SendEmailSSL (STARTTLS), trusting the given certificate.</summary>
        [Job("mail-send-ssl")]
        static int MailSendSsl(string[] args)
        {
            var fidato = new X509Certificate2(args[0]);
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert != null && cert.GetCertHashString() == fidato.GetCertHashString();
            MailManager.SendEmailSSL(args[1], args[2], args[3], args.Length > 5 ? args[5] : null, args[4], "BackEnd example",
                new MailProperties { SmtpServer = "127.0.0.1" }, (WebProxy)null);
            Console.WriteLine("inviata su TLS");
            return 0;
        }

        /// <summary>serve-ntp PORTA SECONDI [SCARTO_SECONDI]: SNTP responder on UDP 127.0.0.1.</summary>
        [Job("serve-ntp")]
        static int ServeNtp(string[] args)
        {
            var ntp = new NtpResponder(int.Parse(args[0]), TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2]) : 0));
            Console.WriteLine("NTP su 127.0.0.1:" + ntp.Port);
            return Serve(ntp, args[1], () => "risposte date: " + ntp.Answered);
        }

        /// <summary>ntp-time HOST:PORTA: NTP server time (NTPClient).</summary>
        [Job("ntp-time")]
        static int NtpTime(string[] args)
        {
            var ntp = new NTPClient(args[0]);
            ntp.Connect(false);
            Console.WriteLine("ora del server = {0:o}\nora locale     = {1:o}", ntp.TransmitTimestamp, DateTime.Now);
            return 0;
        }

        /// <summary>serve-soap PROGETTO PORTA SECONDI CARTELLA: SOAP echo on PORTA, SAML sign-in on PORTA+1, NTP on PORTA+2; sets mw_gate\PROGETTO.</summary>
        [Job("serve-soap")]
        static int ServeSoap(string[] args)
        {
            int port = int.Parse(args[1]);
            var echo = new SoapEchoServer(port);
            var saml = new SamlSignInStandIn(port + 1);
            var ntp = new NtpResponder(port + 2);
            string cert = Path.GetFullPath(Path.Combine(args[3], "saml-cert.cer"));
            File.WriteAllBytes(cert, saml.EncryptionCertificate.Export(X509ContentType.Cert));
            string chiave = @"mw_gate\" + args[0];
            Settings.setResourceForNation(chiave, "url", echo.BaseUrl);
            Settings.setResourceForNation(chiave, "security_url", saml.BaseUrl);
            Settings.setResourceForNation(chiave, "ntp_url", "127.0.0.1:" + ntp.Port);
            Settings.setResourceForNation(chiave, "cert_file", cert);
            Settings.setResourceForNation(chiave, "use_saml_auth", "1");
            Settings.setResourceForNation(chiave, "application_id", "BackEnd.Example");
            Console.WriteLine("eco SOAP {0}, accesso SAML {1}, NTP 127.0.0.1:{2}", echo.BaseUrl, saml.BaseUrl, ntp.Port);
            using (echo) using (ntp)
                return Serve(saml, args[2], () => "asserzioni rilasciate: " + saml.Assertions + ", password cambiate: " + string.Join(", ", saml.NewPasswords.Keys));
        }

        static SoapSecurityToken Assertion(string progetto, string cf, string utente, string password)
        {
            // The user's personal certificate store exists, as on Windows (empty here: no client certificate)
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) my.Open(OpenFlags.ReadWrite);
            return SoapConfigurationManager.GetSamlAssertion(progetto, "$Mmg$", null, cf, null, cf,
                new Credentials { Username = utente, Password = password }, null, null);
        }

        /// <summary>GetSamlAssertion returns null, as intended, when the project does not use SAML (use_saml_auth other than 1).</summary>
        static string NessunaAsserzione(string progetto) => "nessuna asserzione: SAML non attivo per " + progetto + " (mw_gate\\" + progetto + "\\use_saml_auth non è 1)";

        /// <summary>saml-assertion PROGETTO CF UTENTE PASSWORD: SAML assertion (SoapConfigurationManager.GetSamlAssertion).</summary>
        [Job("saml-assertion")]
        static int SamlAssertion(string[] args)
        {
            SoapSecurityToken t = Assertion(args[0], args[1], args[2], args[3]);
            if (t == null) { Console.WriteLine(NessunaAsserzione(args[0])); return 1; }
            Console.WriteLine("utente = {0}\nvalida = {1:o} .. {2:o}\ncontesto = {3}\n{4}", t.Username, t.Created, t.Expires, t.RequestContext, t.Assertion);
            return 0;
        }

        /// <summary>saml-update-password PROGETTO UTENTE VECCHIA NUOVA: password change on the sign-in service (SoapConfigurationManager.UpdatePassword,
        /// the project's security_url url and cert_file certificate; password_renew_url, if set, takes precedence).</summary>
        [Job("saml-update-password")]
        static int SamlUpdatePassword(string[] args)
        {
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) my.Open(OpenFlags.ReadWrite);
            var conf = Settings.getResource(@"mw_gate\" + args[0], null, null);
            SoapConfigurationManager.UpdatePassword(args[0], (string)conf["security_url"], (string)conf["cert_file"], args[1], args[2], args[3], null, null, null, null, null);
            Console.WriteLine("password cambiata");
            return 0;
        }

        /// <summary>soap-call PROGETTO 1.1|1.2 AZIONE MESSAGGIO.xml CF UTENTE PASSWORD [ALLEGATO]: SOAP call to the project's url with the assertion in place of the placeholder.</summary>
        [Job("soap-call")]
        static int SoapCall(string[] args)
        {
            SoapSecurityToken t = Assertion(args[0], args[4], args[5], args[6]);
            if (t == null) Console.WriteLine(NessunaAsserzione(args[0]) + ": chiamata senza asserzione");
            string url = SoapConfigurationManager.LoadConfigurationForGetSamlAssertion(args[0], null, null).Url;
            List<byte[]> allegati = args.Length > 7 ? new List<byte[]> { File.ReadAllBytes(args[7]) } : null;
            string risposta = new SoapBaseClient().SendSoapMessageAndEmbedReferencedResponseAttachment(File.ReadAllText(args[3]), args[2], url,
                args[1] == "1.1" ? SoapVersion.SOAP11 : SoapVersion.SOAP12, 30000, true, allegati, "example", t, null);
            SoapBaseClient.ThrowSoapFaultException(risposta, null);
            Console.WriteLine(risposta);
            return 0;
        }
        /// <summary>serve-accounts PORTA SECONDI UTENTE_SERVIZIO PASSWORD_SERVIZIO: account and cloud services (customer registry and
        /// licences always refuse); sets mw_gate\MailVerifyServices, ASSO_url_anagrafica, ASSO_url_lista_licenze and MessagesDispatcher_USER/PWD.</summary>
        [Job("serve-accounts")]
        static int ServeAccounts(string[] args)
        {
            var svc = new AccountService(args[2], args[3], int.Parse(args[0])) { OnMail = (a, c) => Console.WriteLine("codice per {0}: {1}", a, c) };
            Settings.setResourceForNation("mw_gate", "MailVerifyServices", svc.BaseUrl);
            Settings.setResourceForNation("mw_gate", "ASSO_url_anagrafica", svc.BaseUrl + "anagrafica.json");
            Settings.setResourceForNation("mw_gate", "ASSO_url_lista_licenze", svc.BaseUrl + "listalicenze.json");
            Settings.setResourceForNation("", "MessagesDispatcher_USER", args[2]);
            Settings.setResourceForNation("", "MessagesDispatcher_PWD", args[3]);
            Console.WriteLine("servizi account su " + svc.BaseUrl + " (token: " + svc.BaseUrl + "token)");
            return Serve(svc, args[1], () => "fine");
        }

        static SSOAccountManager Accounts(string utente = null) => new SSOAccountManager(utente, "MW");

        /// <summary>account-verify-mail EMAIL: requests the verification code to be sent.</summary>
        [Job("account-verify-mail")]
        static int AccountVerifyMail(string[] args) { Accounts().SendVerifyMail(args[0], null); Console.WriteLine("codice inviato"); return 0; }

        /// <summary>account-check-code EMAIL CODICE: checks the verification code.</summary>
        [Job("account-check-code")]
        static int AccountCheckCode(string[] args) { Accounts().CheckControlCode(args[0], args[1], null); Console.WriteLine("codice valido"); return 0; }

        /// <summary>account-create NOME CF COGNOME PASSWORD UTENTE: creates the account.</summary>
        [Job("account-create")]
        static int AccountCreate(string[] args) { Accounts().CreateUserAccount(args[0], args[1], args[2], args[3], args[4], null); Console.WriteLine("account creato"); return 0; }

        /// <summary>account-get CF: the tax code's account (null if none).</summary>
        [Job("account-get")]
        static int AccountGet(string[] args) { Console.WriteLine(JsonConvert.SerializeObject(Accounts().GetUserAccount(args[0], null))); return 0; }

        /// <summary>account-exists CF: whether the tax code already has an account.</summary>
        [Job("account-exists")]
        static int AccountExists(string[] args) { Console.WriteLine(Accounts().ExistAccountForCF(args[0], null)); return 0; }

        /// <summary>account-change-pwd UTENTE PASSWORD CODICE: changes the password with the received verification code.</summary>
        [Job("account-change-pwd")]
        static int AccountChangePwd(string[] args) { Accounts(args[0]).ChangePwd(args[0], args[1], args[2], null); Console.WriteLine("password cambiata"); return 0; }

        /// <summary>cloud-user CF CODICE_MEDICO: registry data from the cloud (url from mw_gate\ASSO_url_anagrafica); a reply without
        /// ut_cf is a refusal (as the wizard reads it), exit code 1.</summary>
        [Job("cloud-user")]
        static int CloudUser(string[] args)
        {
            var utente = global::MilleMessage.MilleMessage.ASSO_GetUserDataFromCloud(args[0], args[1], null);
            foreach (var kv in utente) Console.WriteLine("{0} = {1}", kv.Key, kv.Value);
            utente.TryGetValue("ut_cf", out string cf);
            utente.TryGetValue("errore", out string errore);
            if (!string.IsNullOrWhiteSpace(cf)) return 0;
            Console.WriteLine(utente.Count == 0 ? "nessuna risposta dall'anagrafica clienti" : "rifiutato dall'anagrafica clienti: " + errore);
            return 1;
        }

        /// <summary>cloud-addons CF: licences from the cloud (url from mw_gate\ASSO_url_lista_licenze).</summary>
        [Job("cloud-addons")]
        static int CloudAddons(string[] args)
        {
            var licenze = global::MilleMessage.MilleMessage.ASSO_GetAddonListFromCloud(args[0], null);
            foreach (var a in licenze) Console.WriteLine(a);
            Console.WriteLine("licenze: " + licenze.Count);
            return 0;
        }

        /// <summary>cloud-token URL CF UTENTE TOKEN_SSO: JWT token of the cloud services for the SSO token.</summary>
        [Job("cloud-token")]
        static int CloudToken(string[] args) { Console.WriteLine(SyncTokenJWT.GetTokenJWTBySSOToken(args[1], args[2], args[3], args[0], 10000, null)); return 0; }
    }
}
