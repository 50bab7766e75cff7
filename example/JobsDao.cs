using System;
using System.IO;
using System.Linq;
using Beans;
using DAO.Millewin;
using DAO_BASE;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge.Queue;

namespace BackEnd.Example
{
    /// <summary>
    /// The 002_DAOBASE jobs: managers as ManagerProxy creates them (registry settings, file logs,
    /// XSLT and certificates from the example folder, in-memory tokens), the DaoTools database logs and
    /// the encrypted credentials in user_opzioni.
    /// </summary>
    static class JobsDao
    {
        static ManagerProxy Proxy => ManagerProxy.getInstance();

        /// <summary>dao-setting-put SOTTOCHIAVE CHIAVE VALORE [REGIONE [ASL]]: writes the setting (nation, region or ASL).</summary>
        [Job("dao-setting-put")]
        static int SettingPut(string[] a)
        {
            bool ok = a.Length > 4 ? Proxy.PropertiesManager.setResourceForASL(a[0], a[1], a[3], a[4], a[2])
                : a.Length > 3 ? Proxy.PropertiesManager.setResourceForRegion(a[0], a[1], a[3], a[2])
                : Proxy.PropertiesManager.setResourceForNation(a[0], a[1], a[2]);
            Console.WriteLine(ok);
            return ok ? 0 : 1;
        }

        /// <summary>dao-setting-get SOTTOCHIAVE CHIAVE [REGIONE [ASL]]: reads the setting ("(null)" if the subkey is missing).</summary>
        [Job("dao-setting-get")]
        static int SettingGet(string[] a)
        {
            object v = a.Length > 3 ? Proxy.PropertiesManager.getResourceForASL(a[0], a[1], a[2], a[3])
                : a.Length > 2 ? Proxy.PropertiesManager.getResourceForRegion(a[0], a[1], a[2])
                : Proxy.PropertiesManager.getResourceForNation(a[0], a[1]);
            Console.WriteLine(v ?? "(null)");
            return 0;
        }

        /// <summary>dao-log FILE TESTO: writes TESTO (encrypted) to Temp/Log/FILE if mw_gate\log is "yes"; prints the file.</summary>
        [Job("dao-log")]
        static int Log(string[] a)
        {
            Proxy.DebugLogManager.LogFile(a[1], a[0], true);
            return Show(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log", a[0]));
        }

        /// <summary>
        /// dao-log-request PROGETTO SERVIZIO TESTO: request file through DematLogManager (if mw_gate\debug is "yes"),
        /// prints the file written; nothing written (debug off): exit code 1.
        /// </summary>
        [Job("dao-log-request")]
        static int LogRequest(string[] a)
        {
            // The service name as DebugLogManager.LogRequest cleans it (inline there, not callable):
            // characters invalid in file names, '/' included, become '_'
            string servizio = string.Join("_", a[1].Split(Path.GetInvalidFileNameChars()));
            string cartella = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log");
            Func<string[]> richieste = () => Directory.Exists(cartella) ? Directory.GetFiles(cartella, a[0] + "_*" + servizio + "_REQUEST.xml") : new string[0];
            var prima = richieste();
            DematLogManager.LogRequest(a[2], a[0], a[1], true);
            var scritti = richieste().Except(prima).ToList();
            if (scritti.Count == 0)
            {
                Console.WriteLine("nulla scritto" + (Proxy.DebugMessageManager.IsGateDebugging() ? "" : ": mw_gate\\debug non è \"yes\""));
                return 1;
            }
            foreach (var f in scritti) Console.WriteLine(f);
            return 0;
        }

        static int Show(string path)
        {
            Console.WriteLine(File.Exists(path) ? path + ":\n" + File.ReadAllText(path) : path + " non scritto");
            return File.Exists(path) ? 0 : 1;
        }

        /// <summary>dao-xslt FOGLIO FILE.xml: reads xslt/FOGLIO via XsltManager and applies it to the file.</summary>
        [Job("dao-xslt")]
        static int Xslt(string[] a)
        {
            Console.WriteLine(MilleUtils.TransformXml(File.ReadAllText(a[1]), Proxy.XsltManager.getResource(a[0]), Proxy.XmlResolver));
            return 0;
        }

        /// <summary>dao-cert FILE: loads the certificate (.cer, or base64 text) via CertManager; "(null)" if the file is missing.</summary>
        [Job("dao-cert")]
        static int Cert(string[] a)
        {
            var c = Proxy.CertManager.getResourceForNation(Path.GetFullPath(a[0]));
            Console.WriteLine(c == null ? "(null)" : c.Subject + " " + c.Thumbprint + " " + c.NotAfter.ToString("yyyy-MM-dd"));
            return c == null ? 1 : 0;
        }

        /// <summary>dao-token NOME CF VALORE: caches the token, reads it, removes it and reads it again.</summary>
        [Job("dao-token")]
        static int Token(string[] a)
        {
            Proxy.TokenManager.PutToken(a[2], a[0], a[1], DateTime.Now.AddHours(1));
            Console.WriteLine(Proxy.TokenManager.GetToken<string>(a[0], a[1]));
            Proxy.TokenManager.RemoveToken(a[0], a[1]);
            Console.WriteLine(Proxy.TokenManager.GetToken<string>(a[0], a[1]) ?? "(null)");
            return 0;
        }

        /// <summary>dao-log-accessi USERID COGNOME NOME CF OPERAZIONE ESITO DESCRIZIONE: one row in log_accessi.</summary>
        [Job("dao-log-accessi")]
        static int LogAccessi(string[] a)
        {
            new QueueConsumerDao(Program.Connection()).CheckDb();
            var user = new User { IdMw = new IdMwUser(a[0]), Cognome = a[1], Nome = a[2], CodiceFiscale = a[3] };
            DaoTools.DB_InsertIntoTableLogAccessi(user, "BackEnd.Example", a[4], a[5], a[6], null, Program.Connection());
            Console.WriteLine("log_accessi: riga scritta per " + a[0]);
            return 0;
        }

        /// <summary>dao-log-operazioni USERID OPERAZIONE DESCRIZIONE [CODICE [CF_PAZIENTE]]: one row in log_operazioni.</summary>
        [Job("dao-log-operazioni")]
        static int LogOperazioni(string[] a)
        {
            new QueueConsumerDao(Program.Connection()).CheckDb();
            DaoTools.DB_InsertIntoTableLogOperazioni(a[0], a.Length > 3 ? a[3] : null, a.Length > 4 ? a[4] : null, a[1], a[2], Program.Connection());
            Console.WriteLine("log_operazioni: riga scritta per " + a[0]);
            return 0;
        }

        /// <summary>dao-credenziali-put ID USERID REGIONE UTENTE PASSWORD PIN: saves the credentials (encrypted if mw_gate\CREDENZIALI_ID_attiva_criptazione is "yes").</summary>
        [Job("dao-credenziali-put")]
        static int CredenzialiPut(string[] a)
        {
            var user = new User { IdMw = new IdMwUser(a[1]), CodiceRegione = a[2] };
            EncryptedCredentialsWrapper.SetCredenziali(a[0], true, null, user, new Credenziali { Username = a[3], Password = a[4], Pincode = a[5] }, Program.Connection());
            return CredenzialiGet(new[] { a[0], a[1] });
        }

        /// <summary>dao-credenziali-get ID USERID: rereads the credentials (empty if never saved).</summary>
        [Job("dao-credenziali-get")]
        static int CredenzialiGet(string[] a)
        {
            var c = EncryptedCredentialsWrapper.ML_GetCredenziali(a[0], null, new User { IdMw = new IdMwUser(a[1]) }, Program.Connection());
            Console.WriteLine("utente={0} password={1} pin={2}", c.Username, c.Password, c.Pincode);
            return 0;
        }
    }
}
