/*
 * Drives the managers exposed by ManagerProxy.getInstance() against three stores: the HKLM
 * registry under one prefix, log files in the Temp\Log folder next to the binaries, and the test
 * database. RegValue records a registry value before it is overwritten through the proxy's own
 * setter and puts it back afterwards, so tests that switch logging or encryption leave the machine
 * as found. Database tests tag their rows with one user id and delete them in finally blocks.
 * Scalar reads single values back to check what was written.
 */
using System;
using System.IO;
using Beans;
using DAO.Millewin;
using DAO_BASE;
using Eu.Teltaza.MilleCommons.Utility;
using Microsoft.Win32;
using MilleBridge.Queue;
using Npgsql;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>002_DAOBASE through ManagerProxy, as the example joins it. Registry values are put back as found.</summary>
    public class DaoTests
    {
        /// <summary>
        /// This is the registry root for every setting here. RegValue and the cleanup in the
        /// settings test both build full subkey paths from it.
        /// </summary>
        const string Prefix = @"SOFTWARE\Elvetia-Dedalus\";
        const string UserId = "DAOTEST";
        /// <summary>
        /// Each access goes through getInstance, so every test uses whatever instance it returns.
        /// </summary>
        static ManagerProxy Proxy => ManagerProxy.getInstance();

        /// <summary>Sets a registry value for the test, then restores the value (or the subkey's absence) on Dispose.</summary>
        internal sealed class RegValue : IDisposable
        {
            /// <summary>
            /// hadKey separates a missing subkey from a missing value, and Dispose restores each
            /// case differently.
            /// </summary>
            readonly string sub, key; readonly object old; readonly bool hadKey;
            public RegValue(string subKey, string key, string value)
            {
                sub = Prefix + subKey; this.key = key;
                // The old state is read straight from the registry, but the new value is written
                // through setResourceForNation. This relies on the proxy writing under Prefix +
                // subKey, where the read looks.
                using (var k = Registry.LocalMachine.OpenSubKey(sub)) { hadKey = k != null; old = k?.GetValue(key); }
                Assert.True(Proxy.PropertiesManager.setResourceForNation(subKey, key, value));
            }
            public void Dispose()
            {
                // If the subkey did not exist, the whole tree is removed. Otherwise the old value
                // is restored, or deleted when there was none.
                if (!hadKey) { Registry.LocalMachine.DeleteSubKeyTree(sub, false); return; }
                using (var k = Registry.LocalMachine.OpenSubKey(sub, true))
                    if (old == null) k.DeleteValue(key, false); else k.SetValue(key, old);
            }
        }

        /// <summary>
        /// The text is trimmed before decryption so trailing whitespace in the file does not reach
        /// Crypto.Decrypt.
        /// </summary>
        static string LogText(string file) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log", file)).Trim();

        [Fact]
        public void SettingsAtNationRegionAslLevelAndMissingSubkey()
        {
            var pm = Proxy.PropertiesManager;
            // The finally deletes the whole DAOTEST subkey, so the values written at every level
            // are removed even when an assert fails.
            try
            {
                Assert.True(pm.setResourceForNation("DAOTEST", "livello", "nazione"));
                Assert.Equal("nazione", pm.getResourceForNation("DAOTEST", "livello"));
                Assert.True(pm.setResourceForRegion("DAOTEST", "livello", "080", "regione"));
                Assert.Equal("regione", pm.getResourceForRegion("DAOTEST", "livello", "080"));
                Assert.True(pm.setResourceForASL("DAOTEST", "livello", "080", "101", "asl"));
                Assert.Equal("asl", pm.getResourceForASL("DAOTEST", "livello", "080", "101"));
                // writes ignore the scope: the ASL write is also the national value
                Assert.Equal("asl", pm.getResourceForNation("DAOTEST", "livello"));
                // A subkey that was never written reads back as null, not as an exception.
                Assert.Null(pm.getResourceForNation("DAOTEST_NESSUNA", "livello"));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Prefix + "DAOTEST", false); }
        }

        [Fact]
        public void FileLogIsEncryptedAndWrittenOnlyWhenSwitchedOn()
        {
            // A GUID in the name keeps a file from an earlier run from satisfying the asserts.
            string file = "daotest_" + Guid.NewGuid().ToString("N") + ".txt";
            using (new RegValue("mw_gate", "log", "yes"))
            using (new RegValue("mw_gate", "debug", "yes"))
            {
                // With log and debug both "yes", the file is written encrypted with the root
                // organisation OID as key.
                Proxy.DebugLogManager.LogFile("Rossi Mario", file, true);
                Assert.Equal("Rossi Mario", Crypto.Decrypt(LogText(file), OID_Organization.ROOT.GetOid()));
                string service = "DAOTEST" + Guid.NewGuid().ToString("N");
                DematLogManager.LogRequest("<r/>", "DAO", "ricetta/" + service, true);   // '/' in the service name becomes '_'
                // Index [0] makes the test fail if no request file matches the pattern built from
                // the service name.
                string req = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log"), "DAO_*ricetta_" + service + "_REQUEST.xml")[0];
                Assert.Equal("<r/>", Crypto.Decrypt(LogText(Path.GetFileName(req)), OID_Organization.ROOT.GetOid()));
            }
            using (new RegValue("mw_gate", "log", "no"))
            using (new RegValue("mw_gate", "debug", "no"))
            {
                // With both switches "no", neither the debug log nor the request log produces a
                // file.
                Proxy.DebugLogManager.LogFile("Rossi Mario", "off_" + file, true);
                Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log", "off_" + file)));
                string service = "DAOTEST" + Guid.NewGuid().ToString("N");
                DematLogManager.LogRequest("<r/>", "DAO", service, true);
                Assert.Empty(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log"), "DAO_*" + service + "_REQUEST.xml"));
            }
        }

        [Fact]
        public void XsltReadFromAppFolder()
        {
            // The stylesheet is read from the application folder and applied through the proxy's
            // XmlResolver.
            string xslt = Proxy.XsltManager.getResource("dao-prova.xslt");
            Assert.Equal("Paziente: Rossi", MilleUtils.TransformXml("<p cognome='Rossi'/>", xslt, Proxy.XmlResolver));
            // A missing stylesheet yields an empty string, not null.
            Assert.Equal(string.Empty, Proxy.XsltManager.getResource("nessuno.xslt"));
        }

        [Fact]
        public void CertificateLoadedFromFile()
        {
            var cert = Proxy.CertManager.getResourceForNation(Path.Combine("data", "dao", "dao.cer"));
            Assert.Equal("358D8A2DAB10E386F4213F8DF13DB573125C039F", cert.Thumbprint);
            // A missing certificate file yields null.
            Assert.Null(Proxy.CertManager.getResourceForNation(Path.Combine("data", "dao", "nessuno.cer")));
        }

        [Fact]
        public void TokenCachePutGetRemove()
        {
            // The token is keyed by service and tax code. The expiry lies an hour ahead, so it is
            // still valid when read back.
            Assert.True(Proxy.TokenManager.PutToken("abc", "DAOTEST", "RSSMRA80A01H501U", DateTime.Now.AddHours(1)));
            Assert.Equal("abc", Proxy.TokenManager.GetToken<string>("DAOTEST", "RSSMRA80A01H501U"));
            Assert.True(Proxy.TokenManager.RemoveToken("DAOTEST", "RSSMRA80A01H501U"));
            Assert.Null(Proxy.TokenManager.GetToken<string>("DAOTEST", "RSSMRA80A01H501U"));
        }

        [Fact]
        public void AccessAndOperationLogRowsWritten()
        {
            new QueueConsumerDao(Db.Params()).CheckDb();
            try
            {
                // The machine id is read from this registry value during the inserts and stored in
                // macchina_id, as the first query shows.
                using (new RegValue("OPZIONI", "mcchn_idntfctr", "POSTAZIONE-T"))
                {
                    var user = new User { IdMw = new IdMwUser(UserId), Cognome = "Rossi", Nome = "Mario", CodiceFiscale = "RSSMRA80A01H501U" };
                    // The apostrophe in the description checks that the value survives quoting
                    // into SQL.
                    DaoTools.DB_InsertIntoTableLogAccessi(user, "BackEnd.Tests", "LOGIN", "1", "d'accesso", null, Db.Params());
                    DaoTools.DB_InsertIntoTableLogOperazioni(UserId, null, "RSSMRA80A01H501U", "STAMPA", "ricetta", Db.Params());
                    // a malformed user id is refused before any SQL
                    Assert.Throws<ArgumentException>(() => DaoTools.DB_InsertIntoTableLogOperazioni("DAO", null, null, "STAMPA", "x", Db.Params()));
                }
                // Columns are joined with '|' so one scalar compares them all.
                Assert.Equal("Rossi|d'accesso|POSTAZIONE-T", Scalar("SELECT cognome||'|'||descrizione||'|'||macchina_id FROM log_accessi WHERE userid='" + UserId + "'"));
                // coalesce is needed because in PostgreSQL a null code would make the whole ||
                // concatenation null.
                Assert.Equal("STAMPA|RSSMRA80A01H501U|", Scalar("SELECT operazione||'|'||cf_paziente||'|'||coalesce(codice,'') FROM log_operazioni WHERE userid='" + UserId + "'"));
            }
            finally { Db.Exec("DELETE FROM log_accessi WHERE userid='" + UserId + "'; DELETE FROM log_operazioni WHERE userid='" + UserId + "'"); }
        }

        [Fact]
        public void EncryptedCredentialsSetAndReadBack()
        {
            var user = new User { IdMw = new IdMwUser(UserId), CodiceRegione = "080" };
            try
            {
                // Encryption is switched on only for the write. The later read decrypts without
                // the switch.
                using (new RegValue("mw_gate", "CREDENZIALI_DAOTEST_attiva_criptazione", "yes"))
                    EncryptedCredentialsWrapper.SetCredenziali("DAOTEST", true, null, user, new Credenziali { Username = "mrossi", Password = "Segreta'1", Pincode = "1234" }, Db.Params());
                // The password is stored in user_opzioni under the option name "DAOTEST_pwd_c".
                string stored = (string)Scalar("SELECT valore FROM user_opzioni WHERE userid='" + UserId + "' AND opzione='DAOTEST_pwd_c'");
                // The stored value must be present and must not contain the plaintext password.
                Assert.False(string.IsNullOrEmpty(stored) || stored.Contains("Segreta"));
                var c = EncryptedCredentialsWrapper.ML_GetCredenziali("DAOTEST", null, user, Db.Params());
                Assert.Equal("mrossi|Segreta'1|1234", c.Username + "|" + c.Password + "|" + c.Pincode);
                // credentials never stored read back empty
                var none = EncryptedCredentialsWrapper.ML_GetCredenziali("DAONONE", null, user, Db.Params());
                Assert.Equal("||", none.Username + "|" + none.Password + "|" + none.Pincode);
            }
            finally { Db.Exec("DELETE FROM user_opzioni WHERE userid='" + UserId + "'"); }
        }

        /// <summary>
        /// A new connection is opened and disposed for each query.
        /// </summary>
        static object Scalar(string sql)
        {
            using (var c = Db.Open())
            using (var cmd = new NpgsqlCommand(sql, c))
                return cmd.ExecuteScalar();
        }
    }
}
