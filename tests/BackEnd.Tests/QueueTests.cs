/*
 * Integration tests for the user, figure, option, credential, queue, sync-tuning, INAIL and
 * back-end lookup code, run against live databases through `MilleDbStorage` and several DAOs and
 * adapters. Every test works only on rows keyed by a `QT` prefix, so it never touches other data.
 * The constructor first clears any `QT` rows left behind, then seeds two users from
 * `data/queue/users.json`, and `Dispose` clears them again. Tests that need queue tables call
 * `QueueConsumerDao.CheckDb` before building their own DAO, and tests that add rows of their own
 * remove them in `finally` blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.DBModel;
using MilleBridge.Queue;
using MilleBridge.QueueAdapter;
using Newtonsoft.Json;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Users, figures, options, credentials, the queues, INAIL data and MilleNet.</summary>
    public class QueueTests : IDisposable
    {
        /// <summary>
        /// `Med` and `Inf` are the two seeded user ids, and `Row` is a fixed queue id. Because each
        /// prescription row is pushed with `Med` as the receiver, the `receiver_id LIKE 'QT%'`
        /// cleanup in `Dispose` also removes `Row`.
        /// </summary>
        const string Med = "QTMED01", Inf = "QTINF01", Row = "0c9e1b2a-3d4f-4a5b-8c6d-7e8f9a0b1c2d";
        /// <summary>
        /// Each call builds a new storage object, so a test that opens two storages in sequence
        /// gets no state shared between them.
        /// </summary>
        static MilleDbStorage Storage() => new MilleDbStorage(Db.Params());

        /// <summary>
        /// xUnit builds a new instance of this class for each test and calls `Dispose` after it, so
        /// each test starts from the same two seeded users.
        /// </summary>
        public QueueTests()
        {
            // Runs the cleanup before seeding, so leftovers from an aborted earlier run cannot
            // make the count of 2 saved users fail.
            Dispose();
            // The deserialized list is wrapped as one element of a `List<object>`. The assertion
            // expects exactly two rows saved from the JSON file.
            using (var db = Storage())
                Assert.Equal(2, db.SaveMillewinBeans(new List<object> { JsonConvert.DeserializeObject<List<users>>(File.ReadAllText("data/queue/users.json")) }, DateTime.Now, DateTime.Now, false, false, true));
        }

        public void Dispose()
        {
            // Each `DELETE` matches a marker used by the tests: `QT`-prefixed ids, the `QT` sigla
            // inserted in the INAIL test, and the `QT` istat code. Only the `QT` namespace is ever
            // removed.
            Db.Exec("DELETE FROM users WHERE userid LIKE 'QT%'; DELETE FROM figure WHERE fi_medi LIKE 'QT%'; DELETE FROM user_opzioni WHERE userid LIKE 'QT%';" +
                    "DELETE FROM users_accessi_pubblici WHERE userid LIKE 'QT%'; DELETE FROM app_queue WHERE receiver_id LIKE 'QT%';" +
                    "DELETE FROM inail_nazionicittadinanze WHERE sigla = 'QT'; DELETE FROM inail_istatasl WHERE istat = 'QT'; DELETE FROM millenet_utenti WHERE userid LIKE 'QT%'");
            // The credentials test also writes options into the second database, so that database
            // needs its own cleanup.
            Db.Exec("DELETE FROM user_opzioni WHERE userid LIKE 'QT%'", Db.Name2);
        }

        [Fact]
        public void UserIsLoadedByIdAndCfAndUpdated()
        {
            using (var db = Storage())
            {
                // The lookup by fiscal code resolves to `Inf`, so that code must belong to the
                // `Inf` user in the seed file.
                Assert.Equal(Inf, db.LoadUserInfoByCF("QTBNNA70A41H501X").userid);
                // The trailing column name limits the update to `email`. The result of 1 is the
                // number of rows changed.
                Assert.Equal(1, db.UpdateUser(new users { userid = Med, email = "m@r.it" }, false, "email"));
                Assert.Equal("m@r.it", db.LoadUserInfo(Med).email);
                Assert.Equal(1, db.UpdateUser(new users { userid = Med, durata_pwd = 90 }, false, "durata_pwd"));   // a number column takes a number
                Assert.Equal(90, db.LoadUserInfo(Med).durata_pwd);
                // An unknown id yields null rather than an exception.
                Assert.Null(db.LoadUserInfo("QTNONE1"));
            }
        }

        [Fact]
        public void NetworkIsTheOtherUsersOfMyAccessGroups()
        {
            // Both users are placed in the same access group `QTAFT`.
            Db.Exec("INSERT INTO users_accessi_pubblici VALUES ('QTMED01', 'QTAFT'), ('QTINF01', 'QTAFT')");
            // The network of `Med` holds only `Inf`, so the caller is left out of its own network.
            using (var db = Storage())
                Assert.Equal(new[] { Inf }, db.GetMyNetwork(Med).Select(u => u.userid));
        }

        [Fact]
        public void FiguraLinksAssociateToTitolare()
        {
            using (var db = Storage())
            {
                // Links `Inf` to `Med` as titolare with function code `S`.
                Assert.Equal(1, db.SetFigura(new figure { fi_medi = Med, ut_code = Inf, fi_funz = "S", data_upd = DateTime.Now, time_last = DateTime.Now }));
                // The storage and the DAO read the same link back through different APIs.
                Assert.Equal(Inf, db.GetFigureFromMedico(new IdMwUser(Med)).Single().CodiceUtente.IdStr);
            }
            using (var dao = new AdoFiguraDao(Db.Params()))
            {
                Assert.Single(dao.getFigureFromMedico(new IdMwUser(Med)));
                // The argument order is associate first, then titolare. Code `S` comes back as
                // `TipoUtente.Specialista`.
                Assert.Equal(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Specialista, dao.FindById(new IdMwUser(Inf), new IdMwUser(Med)).TipoUtente);
                // Swapping the arguments finds nothing, so the lookup works in one direction only.
                Assert.Null(dao.FindById(new IdMwUser(Med), new IdMwUser(Inf)));
            }
            var adapter = new UserAdapter(Db.Params());
            Assert.Equal(Inf, adapter.GetAssociati(new IdMwUser(Med)).Single().IdMw.IdStr);
            // The titolari listed for `Inf` include `Inf` itself, ahead of `Med`, in exactly this
            // order.
            Assert.Equal(new[] { Inf, Med }, adapter.GetTitolariACuiSonoAssociato(new IdMwUser(Inf)).Select(u => u.IdMw.IdStr));
        }

        [Fact]
        public void UtenzaMillewinReadsExtraInfoAndRejectsUnknownUser()
        {
            var adapter = new UtenzaMwAdapter(Db.Params());
            // `defaultprinter` is read from the seeded user's extra info.
            Assert.Equal("PDF", adapter.GetUtenzeMillewin(Med).ExtraInfo.defaultprinter);
            // Unlike `LoadUserInfo`, which returns null, this adapter throws for an unknown user.
            Assert.ThrowsAny<Exception>(() => adapter.GetUtenzeMillewin("QTNONE1"));
        }

        [Fact]
        public void UserDaoSavesPrinterInUtIniOnlyForExistingUsers()
        {
            using (var dao = new AdoUserDao(Db.Params()))
            {
                var u = dao.FindById(new IdMwUser(Med));
                // `Nome` comes from the seed data.
                Assert.Equal("Rossi Mario", u.Nome);
                u.DefaultPrinter = "LASER";
                // Saves the changed printer, and the next `FindById` reads the new value back.
                dao.SaveOrUpdateFromMW(u);
                Assert.Equal("LASER", dao.FindById(new IdMwUser(Med)).DefaultPrinter);
                // Saving a user with no stored row throws instead of inserting a new one.
                Assert.ThrowsAny<Exception>(() => dao.SaveOrUpdateFromMW(new User { IdMw = new IdMwUser("QTNONE1") }));
            }
        }

        [Fact]
        public void OptionsSyncEnabledAndRrsCredentials()
        {
            using (var db = Storage())
            {
                // Stores `LASER` under the `stampante` option. The return value of 1 counts the
                // rows written.
                Assert.Equal(1, db.SetUserOpzioni_WithRes(Med, "LASER", "stampante"));
                // No `syncenabled` option is set to true here, and the stored value reads back as
                // the text `False`.
                Assert.False(db.IsSyncEnabled(Med));
                // The filter is passed as a raw SQL condition fragment, leading space included.
                Assert.Equal("False", db.GetGenericUserOpzioni(Med, " opzione = 'syncenabled'").Single().valore);
                // name|encrypted password| is longer than 60 characters: the tail goes to PSSP_RRS_9_2
                Assert.True(db.SetCredenzialiRRSNet(Med, "rossi", "segreto123"));
                Assert.Single(db.GetGenericUserOpzioni(Med, " opzione = 'PSSP_RRS_9_2'"));
                // Name and password come back through `out` parameters, rebuilt from the split
                // option rows.
                db.GetCredenzialiRRSNet(Med, out string nome, out string password);
                Assert.Equal(("rossi", "segreto123"), (nome, password));
            }
        }

        [Fact]
        public void CredentialsAreStoredEncryptedAndReadBack()
        {
            var user = new User { IdMw = new IdMwUser(Med) };
            // The `true` before the credentials asks for encrypted storage. The password is then
            // kept under the key `SAR_pwd_c`.
            EncryptedCredentialsManager.SetCredenziali("SAR", true, null, user, true, new Credenziali { Username = "rossi", Password = "pw123", Pincode = "9876" }, Db.Params());
            using (var db = Storage())
                Assert.NotEqual("pw123", db.GetGenericUserOpzioni(Med, " opzione = 'SAR_pwd_c'").Single().valore);
            var c = EncryptedCredentialsManager.GetCredenziali("SAR", true, null, user, true, Db.Params());
            // Reading with the same flags gives back username, password and pincode unchanged.
            Assert.Equal(("rossi", "pw123", "9876"), (c.Username, c.Password, c.Pincode));
            // an id whose keys are over 30 characters (shortened) reads back its renewal date
            const string Lungo = "REGIONE_LOMBARDIA_SISS_PORTALE_X";
            EncryptedCredentialsManager.SetCredenziali(Lungo, true, null, user, true, new Credenziali { Username = "rossi", Password = "pw123", Pincode = "9876" }, Db.Params());
            // Saving sets the renewal date to today, and reading it back proves the shortened keys
            // resolve to the same rows.
            Assert.Equal(DateTime.Today, EncryptedCredentialsManager.GetCredenziali(Lungo, true, null, user, true, Db.Params()).DataUltimoRinnovoPassword);
            // values stored in clear are encrypted on reading when asked, in the database given (here the second one)
            var altro = Db.Params(Db.Name2);
            // The `false` flag stores the `SISS` credentials in clear, in the second database.
            EncryptedCredentialsManager.SetCredenziali("SISS", true, null, user, false, new Credenziali { Username = "rossi", Password = "pw456", Pincode = "1111" }, altro);
            // The extra final `true` asks the read to encrypt values it finds in clear. The
            // decrypted values still come back.
            c = EncryptedCredentialsManager.GetCredenziali("SISS", true, null, user, true, altro, true);
            Assert.Equal(("pw456", "1111"), (c.Password, c.Pincode));
            using (var db = new MilleDbStorage(altro))
                Assert.Equal(2, db.GetGenericUserOpzioni(Med, " opzione IN ('SISS_pwd_c', 'SISS_pin_c')").Count(o => !string.IsNullOrEmpty(o.valore)));
        }

        [Fact]
        public void PrescriptionQueueStatusAndPrintedFlag()
        {
            using (var dao = new AdoQueueDao(Db.Params()))
            {
                // A new row starts in the waiting state, not printed.
                dao.Push(new QueueRow { Id = Row, SenderId = Inf, ReceiverId = Med, PatientId = "QTPAZ00000000000000001", PrescriptionId = "RX", DataExt = "{}", DataInt = "{}", ProjectName = "RICETTA" });
                // The waiting list is filtered by receiver (`Med`).
                Assert.Equal(Row, dao.GetList(PrescriptionStatus.Waiting, new IdMwUser(Med)).Single().Id);
                // The not-printed list is filtered by sender (`Inf`).
                Assert.Equal(Row, dao.GetNotPrintedList(new IdMwUser(Inf), false).Single().Id);
                // Each `Update` writes only the named property. The other fields of these sparse
                // rows are left alone in the table.
                dao.Update(new QueueRow { Id = Row, Status = PrescriptionStatus.Accepted }, "Status");
                dao.Update(new QueueRow { Id = Row, Printed = true }, "Printed");
                Assert.Equal(PrescriptionStatus.Accepted, dao.GetPrescriptionStatus(Row));
                Assert.True(dao.GetPrescriptionPrintedStatus(Row));
                // Once accepted, the row no longer shows up in the waiting list.
                Assert.Empty(dao.GetList(PrescriptionStatus.Waiting, new IdMwUser(Med)));
                // An unknown id reports `Error` status rather than throwing.
                Assert.Equal(PrescriptionStatus.Error, dao.GetPrescriptionStatus(Guid.NewGuid().ToString()));
                // the contract's update of the given columns only, with the row's values
                ((IQueueDao)dao).Update(new QueueRow { Id = Row, SenderId = Inf, ReceiverId = Med, Status = PrescriptionStatus.Processed, Note = "evasa" },
                    new Dictionary<string, System.Data.DbType> { { "status", System.Data.DbType.Int32 }, { "note", System.Data.DbType.String } });
                Assert.Equal(PrescriptionStatus.Processed, dao.GetPrescriptionStatus(Row));
                Assert.Equal("evasa", Db.Scalar($"SELECT note FROM app_queue WHERE id = '{Row}'"));
                // `prescription_id` was not in the map, so it keeps its original `RX`.
                Assert.Equal("RX", Db.Scalar($"SELECT prescription_id FROM app_queue WHERE id = '{Row}'"));
            }
        }

        [Fact]
        public void OutgoingQueueTakesNextAndRecordsResponse()
        {
            using (var dao = new QueueConsumerDao(Db.Params()))
            {
                // Creates the outgoing queue tables before any read or write.
                dao.CheckDb();
                var user = new IdMwUser(Med);
                string id = dao.Create(new QueueEntry { Data = "x", Status = "N", RecordType = "M", UserIdMw = user, ProjectName = "QT" }).Id;
                // Selects `N` rows for `Med`, ordered by `date_ins`. The remaining filters are
                // null.
                var next = dao.Get(null, new List<string> { "N" }, null, new List<IdMwUser> { user }, null, new List<string> { "date_ins" }, null, null).Single();
                // Sets the state of a sent message: status `S`, a server response and an update
                // time.
                next.Status = "S"; next.Response = "250 OK"; next.DateUpd = DateTime.Now;
                dao.Update(next);
                // Writes the response into the history table, which `GetRHEntry` reads by parent
                // id.
                dao.UpdateHistory(next);
                Assert.Equal("250 OK", dao.GetRHEntry(id).Single().Response);
                Assert.Equal("S", dao.Get(id).Status);
                // An unknown id returns null.
                Assert.Null(dao.Get(Guid.NewGuid().ToString()));
                // The entry is removed by project name and its history row by parent id, since the
                // test leaves both behind.
                dao.DeleteAllPrescriptionByProjectName("QT");
                Db.Exec("DELETE FROM response_history WHERE parent = '" + id + "'");
            }
        }

        [Fact]
        public void SyncQueuePopLocksTheRow()
        {
            // `CheckDb` on the consumer DAO prepares the database before `SyncQueueDao` uses
            // `sync_queue`.
            using (var c = new QueueConsumerDao(Db.Params())) c.CheckDb();
            using (var dao = new SyncQueueDao(Db.Params()))
            {
                var user = new IdMwUser(Med);
                // Queue rows are keyed by `IdEsa`, not by the plain id, so cleanup uses the same
                // form.
                Db.Exec("DELETE FROM sync_queue WHERE user_id = '" + user.IdEsa + "'");
                dao.Put(new SyncQueue { Id = Guid.NewGuid().ToString(), UserId = user.IdEsa, PatientId = "QTPAZ00000000000000001", Direction = "S", Type = "P", Status = "N", DateUpd = DateTime.Now, TimeLast = DateTime.Now });
                // `Pop` returns the only free row.
                Assert.Equal("QTPAZ00000000000000001", dao.Pop(user).PatientId);
                // The popped row is now locked, so a second `Pop` finds nothing.
                Assert.Null(dao.Pop(user));
                // The lock shows in the row's status, which has changed from `N` to `P`.
                Assert.Equal("P", dao.GetList(user).Single().Status);
                Db.Exec("DELETE FROM sync_queue WHERE user_id = '" + user.IdEsa + "'");
            }
        }

        [Fact]
        public void MilleBookStoresOnceAndMessagesHaveDefaults()
        {
            // Registers the `MilleHealthBook` logger with the test host's configuration file
            // before the MilleBook DAO is built.
            Elvetia.Log.LoggerManager.AddToLogger("MilleHealthBook", new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            using (var c = new QueueConsumerDao(Db.Params())) c.CheckDb();
            using (var dao = new MilleBookDao(Db.Params()))
            {
                Db.Exec("DELETE FROM app_millebook_patients WHERE userid = 'QTMED01'");
                // A second store for the same user, patient and type replaces the data, so `b` is
                // read back.
                dao.StoreData(Med, "QTPAZ00000000000000001", "a", "A");
                dao.StoreData(Med, "QTPAZ00000000000000001", "b", "A");
                Assert.Equal("b", dao.GetPatientData(Med, "QTPAZ00000000000000001", "A"));
                // An unknown patient yields an empty string, not null.
                Assert.Equal("", dao.GetPatientMD5Data(Med, "QTPAZ00000000000000002", "A"));
                dao.Delete(Med, "QTPAZ00000000000000001");
            }
            using (var m = new MwMessagesManager(Db.Params()))
            {
                // Called twice to show the creation can repeat without error.
                m.CreateIfNotExists();
                m.CreateIfNotExists();
                // Exactly two active messages of this type are expected for `120`.
                Assert.Equal(2, m.GetActiveMessage(MwMessagesManager.MsgType.MilleBookPwdScad, "120").Count);
            }
        }

        /// <summary>The load-test tables live in their own database (Db.NameTuning), not in the clinical one.</summary>
        [Fact]
        public void SyncTuningStoresTimingsAndReportsPerUser()
        {
            using (var dao = new SyncTuningDao(Db.Params(Db.NameTuning)))
            {
                // `Insert` returns the new test session id, which links user and patient rows and
                // drives the cleanup in `finally`.
                int test = dao.Insert(new SyncTuningTest { DateStart = DateTime.Now, TotalUsers = 1, ConcurrentThreads = 1, IpPostazioneTest = "127.0.0.1" });
                try
                {
                    // The start time of 10:00:00 pairs with the end time of 10:02:30 set below,
                    // which gives the duration `00:02:30`.
                    dao.Insert(new SyncTuningUser { Test_id = test, Userid = Med, TotPazienti = 3, DateStart = new DateTime(2026, 1, 1, 10, 0, 0) });
                    // Each row derives its times from `tk`: db time `tk/4`, patient time `tk/2`.
                    // With `tk` of 120, the values are 120, 30 and 60.
                    foreach (var (tk, msg) in new[] { (120, ""), (80, ""), (0, "timeout") })
                        dao.Insert(new SyncTuningPatient { Test_id = test, Userid = Med, Get_token_service_time = tk, Get_token_db_time = tk / 4, Get_patient_service_time = tk / 2, Message = msg });
                    dao.UpdateUser_Date_end(test, Med, new DateTime(2026, 1, 1, 10, 2, 30));
                    // failed calls and calls without a token are left out of the statistics
                    dao.GetTimeTestSession(test, Med, out int min, out int max, out _, out _, out _, out _, out _, out _);
                    dao.GetAvgTimeTestSession(test, Med, out int avg, out _, out _, out _);
                    dao.GetDiffTimeTestSession(test, Med, out int minDiff, out int maxDiff, out _, out _);
                    dao.GetTotalTimeForUserInTestSession(test, Med, out string durata);
                    dao.GetSumOfTimeForUserInTestSession(test, Med, out long somma);
                    // Min 80, max 120 and average 100 come from the two successful rows. The diffs
                    // 60 and 90 match 80-20 and 120-30, and the sum of 300 matches 120+60 plus
                    // 80+40.
                    Assert.Equal((80, 120, 100, 60, 90, "00:02:30", 300L), (min, max, avg, minDiff, maxDiff, durata, somma));
                    // Errors are grouped by message with a count: one `timeout`.
                    Assert.Equal(Tuple.Create("timeout", 1), dao.GetErrorsTestSession(test, Med).Single());
                    // The patient list keeps all three rows, the failed one included.
                    Assert.Equal(3, dao.GetPatientList(test, Med).Count);
                    // nobody to close: exactly one row must change
                    Assert.Throws<Exception>(() => dao.UpdateUser_Date_end(test, "QTNONE1", DateTime.Now));
                }
                finally
                {
                    // Deletes children before the session, in the tuning database.
                    Db.Exec($"DELETE FROM patients WHERE test_id = {test}; DELETE FROM users WHERE test_id = {test}; DELETE FROM test_session WHERE test_id = {test}", Db.NameTuning);
                }
            }
        }

        [Fact]
        public void InailDataComesFromThePostgresTables()
        {
            // Inserts the marker nation `QT` with Belfiore code `Z999` and the ASL `999` for istat
            // `QT`, both removed again by `Dispose`.
            Db.Exec("INSERT INTO inail_nazionicittadinanze VALUES ('QT', 'QTLANDIA', 'QTESE', 'Z999'); INSERT INTO inail_istatasl VALUES ('QT', '999')");
            var m = new InailDataManager(Db.Params());
            Assert.Equal("QTESE", m.GetNazioneFromBelfiore("Z999").Single().Cittadinanza);
            Assert.Equal(new[] { "999" }, m.GetAslFromIstat("QT"));
            // An unknown Belfiore code gives an empty result rather than an error.
            Assert.Empty(m.GetNazioneFromBelfiore("Z000"));
        }

        [Fact]
        public void InailDataFallsBackToTheSqliteFileWithoutPostgres()
        {
            // Needs the `System.Data.SQLite` provider registered, or `GetFactory` throws.
            var sqlite = System.Data.Common.DbProviderFactories.GetFactory("System.Data.SQLite");
            // A fresh temporary folder per run keeps `INAIL.db3` from clashing with earlier runs.
            string cwd = Environment.CurrentDirectory, dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inail-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.CurrentDirectory = dir;   // INAIL.db3 is looked up in the working folder
            try
            {
                using (var c = sqlite.CreateConnection())
                {
                    c.ConnectionString = "Data Source=INAIL.db3";
                    c.Open();
                    var cmd = c.CreateCommand();
                    // Only the nations table is created, so the ASL lookup below hits a missing
                    // table.
                    cmd.CommandText = "CREATE TABLE nazionicittadinanze (sigla, denominazione, cittadinanza, codicebelfiore); INSERT INTO nazionicittadinanze VALUES ('QL', 'QTLITE', 'QTLITESE', 'Z998')";
                    cmd.ExecuteNonQuery();
                }
                // The named database is not reachable, so the manager falls back to the local
                // file.
                var m = new InailDataManager(Db.Params("nessun_database"));
                Assert.Equal("QTLITESE", m.GetNazioneFromBelfiore("Z998").Single().Cittadinanza);
                Assert.Empty(m.GetAslFromIstat("QT"));   // istatasl table missing: error logged, empty list
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                // SQLite pooling can keep the file open, so the pools are cleared before the
                // folder is deleted.
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void BackEndIsLookedUpInMilleNet()
        {
            // The stored fiscal code is lower case while the lookups below use upper case, so the
            // match must ignore case.
            Db.Exec("INSERT INTO millenet_utenti VALUES ('QTMED01', 'qtrmra60a01h501u', '127.0.0.1', 'qt_db', 5433, 'u', 'p', '120')");
            var p = Db.Params();
            string cnn = $"Server={p.HostName};Port={p.PortNumber};Database={p.DataBaseName};User Id={p.UserName};Password={p.UserPassword}";
            // The JSON asks for a lookup on MilleNet by user name and fiscal code, through the
            // connection string built from the same parameters.
            var b = MilleBridgeUtility.GetBackEndParameters("{\"FindOnMillenet\":true,\"UserName\":\"QTRMRA60A01H501U\",\"CodiceFiscale\":\"QTRMRA60A01H501U\"}", cnn);
            // Database, port and region come from the inserted row.
            Assert.Equal(("qt_db", 5433, "120"), (b.DataBaseName, b.PortNumber, b.Region));
            // Lookup by user id returns the same database.
            Assert.Equal("qt_db", MilleBridgeUtility.GetBackEndParametersFromCf(Med, false, cnn).DataBaseName);
            // An unknown id still returns an object, with a null `HostName`.
            Assert.Null(MilleBridgeUtility.GetBackEndParametersFromCf("QTNONE1", false, cnn).HostName);
        }

        // MilleDbStorage.ClearCache: a second FRecuperaPrescrizioni on the same storage must not keep the
        // rows of the first. Old: _app_queue_light was never cleared, so the row came back twice.
        [Fact]
        public void PrescriptionFetchTwiceDoesNotRepeatRows()
        {
            // In the interpolated string, `{{}}` writes a literal `{}` into `data_ext`. Status 0
            // and `printed` set to false make the row eligible for fetching.
            Db.Exec($"INSERT INTO app_queue (id, receiver_id, patient_id, prescription_id, status, info, data_ext, dataset_version, printed, date_upd, time_last) VALUES ('{Row}', '{Med}', 'QTPAZ', 'QTPRE', 0, '', '{{}}', '2.1', false, now(), now())");
            using (var db = Storage())
            {
                // The same storage fetches twice, and `app_queue_light` must still hold the one
                // row.
                db.FRecuperaPrescrizioni(Med, "0", 0, false);
                db.FRecuperaPrescrizioni(Med, "0", 0, false);
                Assert.Single(db.app_queue_light);
            }
        }

        /// <summary>MilleBookDao.Delete: deleting a patient stored under two types removed both rows and then threw.</summary>
        [Fact]
        public void MilleBookDeleteRemovesEveryType()
        {
            Elvetia.Log.LoggerManager.AddToLogger("MilleHealthBook", new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            using (var c = new QueueConsumerDao(Db.Params())) c.CheckDb();
            using (var dao = new MilleBookDao(Db.Params()))
            {
                Db.Exec("DELETE FROM app_millebook_patients WHERE userid = 'QTMED01'");
                // The same patient is stored under types `A` and `B`, which gives two rows.
                dao.StoreData(Med, "QTPAZ00000000000000003", "a", "A");
                dao.StoreData(Med, "QTPAZ00000000000000003", "b", "B");
                // A single `Delete` must remove both rows without throwing, and the count must
                // drop to zero.
                dao.Delete(Med, "QTPAZ00000000000000003");
                Assert.Equal("0", Db.Scalar("SELECT count(*) FROM app_millebook_patients WHERE userid = 'QTMED01'"));
            }
        }

        // AdoFiguraDao.getFigureFromMedico: the Utente row is stored as the letter "A";
        // the old query excluded the enum name, so the "A" row came back too.
        [Fact]
        public void FigureFromMedicoLeavesOutTheUtenteRows()
        {
            using (var db = Storage())
            {
                // Adds one `S` link and one `A` link to `Med`.
                Assert.Equal(1, db.SetFigura(new figure { fi_medi = Med, ut_code = Inf, fi_funz = "S", data_upd = DateTime.Now, time_last = DateTime.Now }));
                Assert.Equal(1, db.SetFigura(new figure { fi_medi = Med, ut_code = "QTALT01", fi_funz = "A", data_upd = DateTime.Now, time_last = DateTime.Now }));
            }
            using (var dao = new AdoFiguraDao(Db.Params()))
                Assert.Equal(new[] { Inf }, dao.getFigureFromMedico(new IdMwUser(Med)).Select(f => f.CodiceUtente.IdStr));
        }

        // QueueConsumerDao: GetCount ignored SubTypes (counted 2);
        // Get with an interval of two empty dates threw ArgumentOutOfRangeException.
        [Fact]
        public void OutgoingQueueCountsBySubtypeAndTakesAnEmptyInterval()
        {
            using (var dao = new QueueConsumerDao(Db.Params()))
            {
                dao.CheckDb();
                var user = new IdMwUser(Med);
                // Two entries differ only by `Subtype`, which lets the count filter be checked.
                dao.Create(new QueueEntry { Data = "x", Status = "N", RecordType = "M", Subtype = "A", UserIdMw = user, ProjectName = "QT" });
                dao.Create(new QueueEntry { Data = "y", Status = "N", RecordType = "M", Subtype = "B", UserIdMw = user, ProjectName = "QT" });
                try
                {
                    // With subtype `A` in the filter, the count is 1, not 2.
                    Assert.Equal(1, dao.GetCount(null, new List<IdMwUser> { user }, null, new List<string> { "QT" }, new List<string> { "A" }));
                    // An interval of two `DateTime.MinValue` dates must be accepted and return
                    // both entries.
                    Assert.Equal(2, dao.Get(new List<string> { "QT" }, null, null, new List<IdMwUser> { user }, null, null, new List<DateTime> { DateTime.MinValue, DateTime.MinValue }, null).Count);
                }
                finally
                {
                    dao.DeleteAllPrescriptionByProjectName("QT");
                }
            }
        }

        // SyncQueueDao.DeleteOwnPatientsFromQueue: the row of a patient of another
        // doctor was left locked in status P.
        [Fact]
        public void DeleteOwnPatientsFromQueueLeavesTheOtherRowsFree()
        {
            // `Mine` is linked to `Med` through `nos_002` below. `Other` has no patient rows at
            // all.
            const string Mine = "QTPAZ00000000000000001", Other = "QTPAZ00000000000000002";
            using (var c = new QueueConsumerDao(Db.Params())) c.CheckDb();
            var user = new IdMwUser(Med);
            // The same cleanup runs before and after, removing queue, `nos_002` and `pazienti`
            // rows.
            string clean = $"DELETE FROM sync_queue WHERE user_id = '{user.IdEsa}'; DELETE FROM nos_002 WHERE codice LIKE 'QTPAZ%'; DELETE FROM pazienti WHERE codice LIKE 'QTPAZ%'";
            Db.Exec(clean);
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, data_upd, time_last) VALUES ('{Mine}', 'ROSSI', 'MARIO', now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Mine}', '{Med}', now(), now());");
            try
            {
                using (var dao = new SyncQueueDao(Db.Params()))
                {
                    foreach (var paz in new[] { Mine, Other })
                        dao.Put(new SyncQueue { Id = Guid.NewGuid().ToString(), UserId = user.IdEsa, PatientId = paz, Direction = "S", Type = "P", Status = "N", DateUpd = DateTime.Now, TimeLast = DateTime.Now });
                    // Removes `Med`'s own patients from the queue.
                    dao.DeleteOwnPatientsFromQueue(user);
                    var left = dao.GetList(user).Single();
                    // `Other`'s row must survive, still free with status `N`.
                    Assert.Equal((Other, "N"), (left.PatientId, left.Status));
                }
            }
            finally
            {
                Db.Exec(clean);
            }
        }

        // SyncTuningDao: Update(user)
        // wrote to sync_queue and threw; the statistics threw InvalidCastException for a user with no
        // patient rows / no successful patient rows instead of leaving zeros.
        [Fact]
        public void SyncTuningUpdatesAUserAndReportsZerosWithoutSuccessfulCalls()
        {
            using (var dao = new SyncTuningDao(Db.Params(Db.NameTuning)))
            {
                int test = dao.Insert(new SyncTuningTest { DateStart = DateTime.Now, TotalUsers = 1, ConcurrentThreads = 1, IpPostazioneTest = "127.0.0.1" });
                try
                {
                    // `TotPazienti` starts at 1 so the update to 5 can be seen.
                    dao.Insert(new SyncTuningUser { Test_id = test, Userid = Med, TotPazienti = 1 });
                    var u = dao.GetUser(test, Med);
                    u.TotPazienti = 5;
                    // `Update` must write the users table and persist `TotPazienti`.
                    dao.Update(u);
                    Assert.Equal(5, dao.GetUser(test, Med).TotPazienti);
                    // Reading the sum with no patient rows must give 0, not throw.
                    dao.GetSumOfTimeForUserInTestSession(test, Med, out long somma);   // no patient rows yet
                    // A patient row with only a `timeout` message is a failed call, so the
                    // statistics have no successful rows.
                    dao.Insert(new SyncTuningPatient { Test_id = test, Userid = Med, Message = "timeout" });
                    dao.GetTimeTestSession(test, Med, out int min, out _, out _, out _, out _, out _, out _, out _);
                    dao.GetAvgTimeTestSession(test, Med, out int avg, out _, out _, out _);
                    dao.GetDiffTimeTestSession(test, Med, out int minDiff, out _, out _, out _);
                    // Sum, minimum, average and diff must all be zero.
                    Assert.Equal((0L, 0, 0, 0), (somma, min, avg, minDiff));
                }
                finally
                {
                    Db.Exec($"DELETE FROM patients WHERE test_id = {test}; DELETE FROM users WHERE test_id = {test}; DELETE FROM test_session WHERE test_id = {test}", Db.NameTuning);
                }
            }
        }
    }
}
