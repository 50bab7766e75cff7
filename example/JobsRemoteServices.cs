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
    /// Servizi remoti (posta, SOAP con SAML, ora NTP, servizi account e cloud) contro le sostituzioni locali di
    /// stubs/: i job serve-* avviano una sostituzione per SECONDI secondi e puntano su di essa l'impostazione
    /// (registro) che il codice legge.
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

        /// <summary>serve-smtp PORTA SECONDI CARTELLA: ricevitore SMTP (messaggi in CARTELLA/*.eml, certificato STARTTLS in CARTELLA/smtp-cert.cer); imposta smtpMailServerPort.</summary>
        [Job("serve-smtp")]
        static int ServeSmtp(string[] args)
        {
            var smtp = new SmtpReceiver(int.Parse(args[0]), args[2]);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(args[2]).FullName, "smtp-cert.cer"), smtp.Certificate.Export(X509ContentType.Cert));
            Settings.setResourceForNation("", "smtpMailServerPort", smtp.Port.ToString());
            Console.WriteLine("SMTP su 127.0.0.1:" + smtp.Port);
            return Serve(smtp, args[1], () => "messaggi ricevuti: " + smtp.Messages.Count);
        }

        /// <summary>mail-send DA A OGGETTO TESTO [ALLEGATO]: MailManager.sendEmail al server SMTP 127.0.0.1 (porta dal registro).</summary>
        [Job("mail-send")]
        static int MailSend(string[] args)
        {
            MemoryStream allegato = args.Length > 4 ? new MemoryStream(File.ReadAllBytes(args[4])) : null;
            MailManager.sendEmail(args[0], args[1], args[2], allegato, args.Length > 4 ? Path.GetFileName(args[4]) : null, args[3],
                new MailProperties { SmtpServer = "127.0.0.1" }, (WebProxy)null);
            Console.WriteLine("inviata");
            return 0;
        }

        /// <summary>mail-send-ssl CERT.cer DA A OGGETTO TESTO [ALLEGATO]: MailManager.SendEmailSSL (STARTTLS), fidandosi del certificato dato.</summary>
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

        /// <summary>serve-ntp PORTA SECONDI [SCARTO_SECONDI]: risponditore SNTP su UDP 127.0.0.1.</summary>
        [Job("serve-ntp")]
        static int ServeNtp(string[] args)
        {
            var ntp = new NtpResponder(int.Parse(args[0]), TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2]) : 0));
            Console.WriteLine("NTP su 127.0.0.1:" + ntp.Port);
            return Serve(ntp, args[1], () => "risposte date: " + ntp.Answered);
        }

        /// <summary>ntp-time HOST:PORTA: ora del server NTP (NTPClient).</summary>
        [Job("ntp-time")]
        static int NtpTime(string[] args)
        {
            var ntp = new NTPClient(args[0]);
            ntp.Connect(false);
            Console.WriteLine("ora del server = {0:o}\nora locale     = {1:o}", ntp.TransmitTimestamp, DateTime.Now);
            return 0;
        }

        /// <summary>serve-soap PROGETTO PORTA SECONDI CARTELLA: eco SOAP su PORTA, accesso SAML su PORTA+1, NTP su PORTA+2; imposta mw_gate\PROGETTO.</summary>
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
            // l'archivio certificati personale dell'utente esiste, come su Windows (qui vuoto: nessun certificato client)
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) my.Open(OpenFlags.ReadWrite);
            return SoapConfigurationManager.GetSamlAssertion(progetto, "$Mmg$", null, cf, null, cf,
                new Credentials { Username = utente, Password = password }, null, null);
        }

        /// <summary>GetSamlAssertion dà null, come vuole il codice, quando il progetto non usa SAML (use_saml_auth diverso da 1).</summary>
        static string NessunaAsserzione(string progetto) => "nessuna asserzione: SAML non attivo per " + progetto + " (mw_gate\\" + progetto + "\\use_saml_auth non è 1)";

        /// <summary>saml-assertion PROGETTO CF UTENTE PASSWORD: asserzione SAML (SoapConfigurationManager.GetSamlAssertion).</summary>
        [Job("saml-assertion")]
        static int SamlAssertion(string[] args)
        {
            SoapSecurityToken t = Assertion(args[0], args[1], args[2], args[3]);
            if (t == null) { Console.WriteLine(NessunaAsserzione(args[0])); return 1; }
            Console.WriteLine("utente = {0}\nvalida = {1:o} .. {2:o}\ncontesto = {3}\n{4}", t.Username, t.Created, t.Expires, t.RequestContext, t.Assertion);
            return 0;
        }

        /// <summary>saml-update-password PROGETTO UTENTE VECCHIA NUOVA: cambio password sul servizio di accesso (SoapConfigurationManager.UpdatePassword,
        /// url security_url e certificato cert_file del progetto; password_renew_url, se impostato, ha la precedenza).</summary>
        [Job("saml-update-password")]
        static int SamlUpdatePassword(string[] args)
        {
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) my.Open(OpenFlags.ReadWrite);
            var conf = Settings.getResource(@"mw_gate\" + args[0], null, null);
            SoapConfigurationManager.UpdatePassword(args[0], (string)conf["security_url"], (string)conf["cert_file"], args[1], args[2], args[3], null, null, null, null, null);
            Console.WriteLine("password cambiata");
            return 0;
        }

        /// <summary>soap-call PROGETTO 1.1|1.2 AZIONE MESSAGGIO.xml CF UTENTE PASSWORD [ALLEGATO]: chiamata SOAP all'url del progetto con l'asserzione al posto del segnaposto.</summary>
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
        /// <summary>serve-accounts PORTA SECONDI UTENTE_SERVIZIO PASSWORD_SERVIZIO: servizi account e cloud (anagrafica clienti e
        /// licenze rifiutano sempre); imposta mw_gate\MailVerifyServices, ASSO_url_anagrafica, ASSO_url_lista_licenze e MessagesDispatcher_USER/PWD.</summary>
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

        /// <summary>account-verify-mail EMAIL: chiede l'invio del codice di controllo.</summary>
        [Job("account-verify-mail")]
        static int AccountVerifyMail(string[] args) { Accounts().SendVerifyMail(args[0], null); Console.WriteLine("codice inviato"); return 0; }

        /// <summary>account-check-code EMAIL CODICE: verifica il codice di controllo.</summary>
        [Job("account-check-code")]
        static int AccountCheckCode(string[] args) { Accounts().CheckControlCode(args[0], args[1], null); Console.WriteLine("codice valido"); return 0; }

        /// <summary>account-create NOME CF COGNOME PASSWORD UTENTE: crea l'account.</summary>
        [Job("account-create")]
        static int AccountCreate(string[] args) { Accounts().CreateUserAccount(args[0], args[1], args[2], args[3], args[4], null); Console.WriteLine("account creato"); return 0; }

        /// <summary>account-get CF: l'account del codice fiscale (null se non c'è).</summary>
        [Job("account-get")]
        static int AccountGet(string[] args) { Console.WriteLine(JsonConvert.SerializeObject(Accounts().GetUserAccount(args[0], null))); return 0; }

        /// <summary>account-exists CF: se esiste già un account per il codice fiscale.</summary>
        [Job("account-exists")]
        static int AccountExists(string[] args) { Console.WriteLine(Accounts().ExistAccountForCF(args[0], null)); return 0; }

        /// <summary>account-change-pwd UTENTE PASSWORD CODICE: cambia la password col codice di controllo ricevuto.</summary>
        [Job("account-change-pwd")]
        static int AccountChangePwd(string[] args) { Accounts(args[0]).ChangePwd(args[0], args[1], args[2], null); Console.WriteLine("password cambiata"); return 0; }

        /// <summary>cloud-user CF CODICE_MEDICO: anagrafica dal cloud (url da mw_gate\ASSO_url_anagrafica); una risposta senza
        /// ut_cf è un rifiuto (come la legge la procedura guidata), uscita 1.</summary>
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

        /// <summary>cloud-addons CF: licenze dal cloud (url da mw_gate\ASSO_url_lista_licenze).</summary>
        [Job("cloud-addons")]
        static int CloudAddons(string[] args)
        {
            var licenze = global::MilleMessage.MilleMessage.ASSO_GetAddonListFromCloud(args[0], null);
            foreach (var a in licenze) Console.WriteLine(a);
            Console.WriteLine("licenze: " + licenze.Count);
            return 0;
        }

        /// <summary>cloud-token URL CF UTENTE TOKEN_SSO: token JWT dei servizi cloud in cambio del token SSO.</summary>
        [Job("cloud-token")]
        static int CloudToken(string[] args) { Console.WriteLine(SyncTokenJWT.GetTokenJWTBySSOToken(args[1], args[2], args[3], args[0], 10000, null)); return 0; }
    }
}
