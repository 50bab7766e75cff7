/*
 * Runs the web update managers returned by InstallWebMultiton against a local UpdateServer and
 * checks the rows and version keys each install leaves in the database, then drives
 * HttpClientHelper against a local DrariDorService. The constructor starts the server once per
 * process and writes its address to the registry before any manager is requested. It then resets
 * the test rows and seeds a region option, and Dispose resets them again. Each update test goes
 * verify, unlock where needed, execute, then verify again, so the second check shows the stored
 * version now matches the server's.
 */
using System;
using System.IO;
using Beans.Enums;
using DrariDor;
using MilleBridge;
using Microsoft.Win32;
using BackEnd.Stubs;
using SyncMLLibCommon.updater;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Web updater against the update server stand-in (stubs/UpdateServer) and the DrariDor client
    /// against the local service stand-in (stubs/DrariDorService). The updater reads its server from
    /// the registry (url_pharma_book) and its database from freenetsrv.ini, as the code does.
    /// </summary>
    public class RemoteUpdateTests : IDisposable
    {
        /// <summary>
        /// Registry key under HKLM holding the update address the managers read and the HTTP
        /// timeout read back in the last test; creating it under LocalMachine needs write rights
        /// there.
        /// </summary>
        const string RegKey = "SOFTWARE\\Elvetia-Dedalus\\DrariDor";
        /// <summary>
        /// Fixtures are resolved from the test binaries' folder, so the data/remoteupdate tree must
        /// sit beside the build output. Its "updates" folder feeds the server and "draridor" the
        /// local service.
        /// </summary>
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "remoteupdate");
        /// <summary>
        /// Static because xUnit builds a new class instance for each test, so one server and one
        /// address serve every test in the run.
        /// </summary>
        static UpdateServer server;

        public RemoteUpdateTests()
        {
            // InstallWebMultiton keeps the first URL it reads: one server for the whole run.
            if (server == null)
            {
                string url = "http://127.0.0.1:" + UpdateServer.FreePort() + "/";
                using (var k = Registry.LocalMachine.CreateSubKey(RegKey)) k.SetValue("url_pharma_book", url);
                server = new UpdateServer(Path.Combine(Data, "updates"), url, TimeSpan.FromMinutes(10));
            }
            // Cleanup runs before the insert so a row left by an earlier run cannot duplicate the
            // seeded region option.
            Db.WriteDsn();
            Cleanup();
            Db.Exec("INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni_regione', '120')");
        }

        /// <summary>
        /// xUnit calls Dispose after each test, so the next constructor starts with no version keys
        /// or lock rows left over.
        /// </summary>
        public void Dispose() => Cleanup();

        static void Cleanup()
        {
            // Removing the version keys makes every VerifyUpdate see the server's version as new.
            // Removing the three lock rows keeps an earlier lock from refusing Execute.
            Db.Exec("DELETE FROM elenco_tabelle WHERE tabella IN ('opzioni_regione', 'mot_ese_versione', 'prontuario_versione', 'catalogo_versione_setup');" +
                    "DELETE FROM tables WHERE tabella IN ('sys_table_lock_sync', 'catalogue_lock_sync', 'pharma_book_lock_sync');" +
                    "DELETE FROM mot_ese WHERE rowid = 'RU0001'; DELETE FROM tab_acc WHERE rowid = 'RU0001';" +
                    "DELETE FROM mn_v_prodotti WHERE codice_prodotto = 'RU0001'");
        }

        [Fact]
        public void SystemTablesInstallTheServersSqlAndKeepItsVersion()
        {
            AbstractWebManager web = InstallWebMultiton.GetInstace(DataType.Mille, null);
            Assert.IsType<InstallWebSystems>(web);
            // ExistUpdate is true because Cleanup removed mot_ese_versione. After Execute the key
            // holds 1.0 and the lock row stays in tables, yet IsUpdateInProgress is false, and a
            // second VerifyUpdate finds nothing new.
            Assert.True(web.VerifyUpdate().ExistUpdate);
            web.Execute();
            Assert.Equal("RU1", Db.Scalar("SELECT cod_ese FROM mot_ese WHERE rowid = 'RU0001'"));
            Assert.Equal("1.0", Db.Scalar("SELECT chiave1 FROM elenco_tabelle WHERE tabella = 'mot_ese_versione'"));
            Assert.False(web.IsUpdateInProgress());
            Assert.NotNull(Db.Scalar("SELECT chiave1 FROM tables WHERE tabella = 'sys_table_lock_sync'"));
            Assert.False(web.VerifyUpdate().ExistUpdate);
            // An unknown DataType value makes the factory return null rather than throw.
            Assert.Null(InstallWebFactory.CreateWebInstaller((DataType)99, "http://127.0.0.1/", null));
        }

        [Fact]
        public void CatalogueInstallsOnlyAfterUnlock()
        {
            AbstractWebManager web = InstallWebMultiton.GetInstace(DataType.Catalogo, null);
            Assert.IsType<InstallWebCatalogue>(web);
            // The message carries the server's version in parentheses, here (2.0).
            Assert.Contains("(2.0)", web.VerifyUpdate().Message);
            // not silent: the user has to look at the update first
            Assert.Contains("prendere visione", Assert.ThrowsAny<Exception>(() => web.Execute()).Message);
            // Nothing was written before the refusal: the catalogue row appears only after
            // UnlockUpdate and a second Execute.
            Assert.Null(Db.Scalar("SELECT co_tab_acc FROM tab_acc WHERE rowid = 'RU0001'"));
            web.UnlockUpdate();
            web.Execute();
            Assert.Equal("Prestazione di prova", Db.Scalar("SELECT acc_descr FROM tab_acc WHERE rowid = 'RU0001'"));
            Assert.False(web.VerifyUpdate().ExistUpdate);
        }

        [Fact]
        public void PharmaBookDownloadsFromTheGivenAddressAndRefusesWhileLocked()
        {
            AbstractWebManager web = InstallWebMultiton.GetInstace(DataType.PharmaBook, null);
            Assert.IsType<InstallWebPharmaBook>(web);
            using (var s = new MilleDbStorage(Db.Params())) s.LockKeyProgress("pharma_book_lock_sync", 5);
            Assert.True(web.IsUpdateInProgress());
            // The refusal message is exactly "Update in progress".
            Assert.Equal("Update in progress", Assert.ThrowsAny<Exception>(() => web.Execute()).Message);
            Assert.True(web.IsUpdateInProgress());   // a refused run leaves the holder's lock alone
            using (var s = new MilleDbStorage(Db.Params())) s.LockKeyProgress("pharma_book_lock_sync", 0);   // the holder's run ends
            Assert.True(web.VerifyUpdate().ExistUpdate);
            web.UnlockUpdate();
            web.Execute();
            Assert.Equal("FARMACO DI PROVA 10 CPR", Db.Scalar("SELECT descrizione FROM mn_v_prodotti WHERE codice_prodotto = 'RU0001'"));
            // For this data type the version goes to prontuario_versione, with the server's 3.0.
            Assert.Equal("3.0", Db.Scalar("SELECT chiave1 FROM elenco_tabelle WHERE tabella = 'prontuario_versione'"));
        }

        [Fact]
        public void DrariDorClientReadsAndStoresThroughTheLocalService()
        {
            // Fixtures are copied into a fresh GUID-named temp folder (format "N", no hyphens), so
            // the service can store transcoding content without altering the originals.
            string folder = Path.Combine(Path.GetTempPath(), "draridor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var f in Directory.GetFiles(Path.Combine(Data, "draridor"))) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
            int port = UpdateServer.FreePort();
            using (var k = Registry.LocalMachine.CreateSubKey(RegKey)) k.SetValue("http_timeout_pharma_book", "90000");
            using (new DrariDorService(folder, port, TimeSpan.FromMinutes(2)))
            {
                Assert.Contains("pharmabook", HttpClientHelper.UpdatesComponents_get("127.0.0.1", port));
                Assert.Contains("\"regione\":\"12\"", HttpClientHelper.CatalogoInstallato_get("127.0.0.1", port));
                Assert.Equal("2.0.0.0", HttpClientHelper.CatalogoVersionSetup_get("127.0.0.1", port));
                // Before any put, the transcoding version is an empty string.
                Assert.Equal("", HttpClientHelper.TranscodVersione_get("127.0.0.1", port));
                // The put returns the MD5 hash of the exact body sent. That hash becomes the
                // version later reads return, and the body comes back unchanged.
                string version = HttpClientHelper.TranscodContent_put("127.0.0.1", port, "{\"tipo_cod\":\"A\"}");
                Assert.Equal(Utility.GenericUtils.GetMD5HashFromString("{\"tipo_cod\":\"A\"}"), version);
                Assert.Equal(version, HttpClientHelper.TranscodVersione_get("127.0.0.1", port));
                Assert.Equal("{\"tipo_cod\":\"A\"}", HttpClientHelper.TranscodContent_get("127.0.0.1", port));
                Configuration conf = HttpClientHelper.RemoteHostConfiguration_get("127.0.0.1", port);
                // UrlPharmaBook echoes the registry value written by the constructor, which is the
                // UpdateServer address.
                Assert.Equal(Registry.LocalMachine.OpenSubKey(RegKey).GetValue("url_pharma_book"), conf.UrlPharmaBook);
                Assert.Equal(90000, conf.HttpTimeoutPharmaBook);
            }
            // nothing listens there any more: the client gives no configuration
            Assert.Null(HttpClientHelper.RemoteHostConfiguration_get("127.0.0.1", port));
            Directory.Delete(folder, true);
        }
    }
}
