/*
 * Runs SyncEngine and MilleDbStorage operations between two databases. A GET on Db.Name returns a
 * compressed Base64 stream that a PUT writes into Db.Name2. The returned strings are counts of
 * written rows, "-1" for an unreadable stream, or "" when nothing applies. Other tests cover
 * schema updates from zip files, lock rows in tables, tokens, patient merges and deletion history.
 * Each test removes its own rows by code prefix, both before seeding and in finally, so runs don't
 * see each other's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MilleBridge;
using MilleBridge.DBModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncMLContract;
using SyncMLLibCommon;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>SyncEngine as the sync service calls it, on two databases (Db.Name and Db.Name2).</summary>
    public class SyncTests
    {
        /// <summary>
        /// 22 characters, like the patient codes elsewhere. Starting with SYNCTEST, it is removed
        /// by Clean's LIKE pattern.
        /// </summary>
        const string Paz = "SYNCTESTPAZ00000000001";   // 22 characters
        const string Med = "SYNCMED";                  // 7 characters
        /// <summary>
        /// Passed for time arguments; 1 January 1900 is earlier than every seeded row.
        /// </summary>
        static readonly DateTime Zero = new DateTime(1900, 1, 1);

        /// <summary>
        /// famiglie is keyed by cod_fam and every other table by codice; db chooses which database
        /// to clear.
        /// </summary>
        static void Clean(string db, params string[] tables)
        {
            foreach (var t in tables) Db.Exec(t == "famiglie" ? "DELETE FROM famiglie WHERE cod_fam LIKE 'SYNCTEST%'" : $"DELETE FROM {t} WHERE codice LIKE 'SYNCTEST%'", db);
        }

        static void InsertPatient(string db, string codice)
        {
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, data_upd, time_last) VALUES ('{codice}', 'ROSSI', 'MARIO', now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{codice}', '{Med}', now(), now());
INSERT INTO cart_accert (codice, rowid, ac_des, data_upd, time_last) VALUES ('{codice}', 'A1', 'GLICEMIA', now(), now()), ('{codice}', 'A2', 'EMOCROMO', now(), now());
INSERT INTO cart_press (codice, rowid, p_min, p_max, data_upd, time_last) VALUES ('{codice}', 'P1', '80', '130', now(), now());", db);
        }

        [Fact]
        public void PatientGetThenPutIntoSecondDatabase()
        {
            string[] tables = { "cart_accert", "cart_press", "nos_002", "pazienti", "famiglie" };
            // Both databases are cleared so the PUT into Db.Name2 starts empty.
            Clean(Db.Name, tables); Clean(Db.Name2, tables);
            InsertPatient(Db.Name, Paz);
            // A family headed by Paz and linked from nos_002, so the GET stream also carries a
            // famiglie row.
            Db.Exec($"INSERT INTO famiglie (cod_fam, code_capo, data_upd, time_last) VALUES ('SYNCTESTCAPO', '{Paz}', now(), now()); UPDATE nos_002 SET cod_fam = 'SYNCTESTCAPO' WHERE codice = '{Paz}'");
            try
            {
                // GET returns a compressed Base64 string; UncompressedString opens it to show the
                // clinical text inside.
                string stream = new SyncEngine(Db.Params()).PatientDo(SyncMethod.GET, Paz, Zero, Zero, null, false);
                Assert.Contains("GLICEMIA", stream.UncompressedString());
                var to = new SyncEngine(Db.Params(Db.Name2));
                // 6 = pazienti 1 + nos_002 1 + cart_accert 2 + cart_press 1 + famiglie 1.
                Assert.Equal("6", to.PatientDo(SyncMethod.PUT, Paz, Zero, DateTime.Now, stream, true));
                Assert.Equal(Paz, to.DbStorege.ScalarExecute("SELECT code_capo FROM famiglie WHERE cod_fam = 'SYNCTESTCAPO'"));
                // PatientLoad gives an object whose table values are JSON arrays held as strings,
                // hence the second parse.
                var back = JObject.Parse(to.DbStorege.PatientLoad(Paz, Zero));
                Assert.Equal(2, JArray.Parse((string)back["cart_accert"]).Count);
                Assert.Equal("130", JArray.Parse((string)back["cart_press"])[0]["p_max"]);
                Assert.Equal("ROSSI", to.PatientInfoGetFromCodice(Paz).cognome);
                // A stream that isn't Base64 gives "-1".
                Assert.Equal("-1", to.PatientDo(SyncMethod.PUT, Paz, Zero, DateTime.Now, "non base64", true));
            }
            finally { Clean(Db.Name, tables); Clean(Db.Name2, tables); }
        }
    
        [Fact]
        public void UserGetThenPutIntoSecondDatabase()
        {
            Action clean = () => { foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec($"DELETE FROM users WHERE userid = '{Med}'; DELETE FROM user_opzioni WHERE userid = '{Med}'", db); };
            clean();
            Db.Exec($@"INSERT INTO users (userid, nomeuser, cognomeuser, ut_cf, data_upd, time_last) VALUES ('{Med}', 'ANNA', 'BIANCHI', 'BNCNNA70A41H501X', now(), now());
INSERT INTO user_opzioni (userid, opzione, valore, data_upd, time_last) VALUES ('{Med}', 'SYNC_OPT', 'S', now(), now()), ('{Med}', 'PRF_X', 'N', now(), now());");
            try
            {
                string stream = new SyncEngine(Db.Params()).UserDo(SyncMethod.GET, Med, Zero, Zero, null, false);
                Assert.DoesNotContain("PRF_X", stream.UncompressedString());   // PRF_ options are not transferred
                var to = new SyncEngine(Db.Params(Db.Name2));
                // 2 = the users row plus SYNC_OPT, since PRF_X never reached the stream. The two
                // time arguments here come in the opposite order from PatientDo's PUT.
                Assert.Equal("2", to.UserDo(SyncMethod.PUT, Med, DateTime.Now, Zero, stream, true));
                Assert.Equal("BIANCHI", to.UserInfoGetFromId(Med).cognomeuser);
                Assert.Equal("-1", to.UserDo(SyncMethod.PUT, Med, DateTime.Now, Zero, "non base64", true));
            }
            finally { clean(); }
        }
    
        /// <summary>
        /// Drops the table the test zip creates, removes the stored schema version and deletes
        /// every queued update in database_schema_upd. ApplicaAggiornamenti then sees only what the
        /// test registers.
        /// </summary>
        static void CleanSchema() => Db.Exec("DROP TABLE IF EXISTS sync_schema_prova; DELETE FROM versione WHERE chiave = 'schema'; DELETE FROM database_schema_upd");

        [Fact]
        public void SchemaUpdateFromZipInVersionOrder()
        {
            CleanSchema();
            var db = new MilleDbStorage(Db.Params());
            try
            {
                // Registers the zip as version 13.2. ApplicaAggiornamenti applies it and returns
                // that version, which both version readers then report.
                Assert.True(db.InsertSchemaUpdate("data/sync/schema-13.2.zip", 13, 2));
                Assert.Equal(new Version(13, 2), BackEnd.Example.JobsSync.ApplicaAggiornamenti(db));
                Assert.Equal("13.2", db.GetSchemaVersionLight());
                Assert.Equal("13.2", new SyncEngine(Db.Params()).GetSchemaVersion());
                // This insert succeeds only if the zip created sync_schema_prova with id and nota
                // columns.
                Db.Exec("INSERT INTO sync_schema_prova (id, nota) VALUES (1, 'x')");
                // A missing file is refused at registration: false, with LastError saying it does
                // not exist.
                Assert.False(db.InsertSchemaUpdate("data/sync/manca.zip", 13, 3));
                Assert.Contains("not exist", db.LastError);
            }
            finally { CleanSchema(); }
        }

        [Fact]
        public void SchemaUpdateWithBrokenStatementIsRolledBack()
        {
            CleanSchema();
            var db = new MilleDbStorage(Db.Params());
            try
            {
                // The broken zip still registers because the file exists; the failure comes only
                // when it is applied.
                Assert.True(db.InsertSchemaUpdate("data/sync/schema-errato.zip", 13, 1));
                Assert.ThrowsAny<Npgsql.PostgresException>(() => BackEnd.Example.JobsSync.ApplicaAggiornamenti(db));
                // The version stays 13.00 and the table is absent, so the statements before the
                // failing one were undone with it.
                Assert.Equal("13.00", db.GetSchemaVersionLight());
                Assert.False(db.tableExists("sync_schema_prova"));
            }
            finally { CleanSchema(); }
        }
    
        [Fact]
        public void SecondLockWhileOneIsHeldIsRefused()
        {
            // Patient locks live in tables as P_ plus the code, and user locks as U_ plus the id.
            Action clean = () => Db.Exec($"DELETE FROM tables WHERE tabella IN ('P_{Paz}', 'U_{Med}'); DELETE FROM gettoni WHERE info_id = '{Paz}'");
            clean();
            var db = new MilleDbStorage(Db.Params());
            try
            {
                db.SyncMLInProgressSet(SyncLockType.Patient, Paz, 10);
                Assert.True(db.SyncMLInProgressCheck(SyncLockType.Paziente, Paz));   // whoever comes later finds the lock and gives up
                Assert.False(db.SyncMLInProgressCheck(SyncLockType.User, Paz));      // U_ keys are separate
                // An incoming token for the locked patient. With the lock held, ChenkOnSlave
                // returns false, and afterwards GettoniGet finds no E token for Paz.
                Db.Exec($"INSERT INTO gettoni (gettone_id, origine, tipo, info_id) VALUES ('G1', 'E', '2', '{Paz}')");
                var pz = new delstory { codice = Paz, accorpato_su = Paz, userid = Med };
                Assert.False(new SyncEngine(Db.Params()).ChenkOnSlave(new List<delstory> { pz }));
                Assert.Empty(db.GettoniGet(Paz, "E", Beans.TipoGettone.Entrante));
                // After the reset the same key reads as free.
                db.SyncMLInProgressReset(SyncLockType.Patient, Paz);
                Assert.False(db.SyncMLInProgressCheck(SyncLockType.Patient, Paz));
                db.SyncMLInProgressSet(SyncLockType.User, Med, -1);                 // expiry passed: free
                Assert.False(db.SyncMLInProgressCheck(SyncLockType.User, Med));
            }
            finally { clean(); }
        }

        [Fact]
        public void DuplicatePatientsFoundAndMerged()
        {
            const string Paz2 = "SYNCTESTPAZ00000000002";
            string[] tables = { "cart_accert", "cart_press", "nos_002", "pazienti", "delstory" };
            Clean(Db.Name, tables);
            InsertPatient(Db.Name, Paz);
            // Paz2 has the same surname and name as Paz, plus a tax code and its own accert B1.
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, codice_fiscale, data_upd, time_last) VALUES ('{Paz2}', 'ROSSI', 'MARIO', 'RSSMRA80A01H501U', now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Paz2}', '{Med}', now(), now());
INSERT INTO cart_accert (codice, rowid, ac_des, data_upd, time_last) VALUES ('{Paz2}', 'B1', 'COLESTEROLO', now(), now());");
            var db = new MilleDbStorage(Db.Params());
            // The IdEsa forms of both codes, as the duplicate search and the merge take them.
            string hex1 = new Beans.IdMwPatient(Paz).IdEsa, hex2 = new Beans.IdMwPatient(Paz2).IdEsa;
            try
            {
                // Searching from Paz2 finds Paz as the existing duplicate and returns its plain
                // code through the out parameter.
                Assert.True(db.cerca_paziente_duplicati(hex2, null, new Beans.IdMwUser(Med), out string esistente));
                Assert.Equal(Paz, esistente);
                // Paz is the master and Paz2 the slave; afterwards the master's accert list holds
                // all three descriptions.
                Assert.True(db.AccorpaPazienti(hex1, hex2, DateTime.Now, null));
                var accert = JArray.Parse((string)db.load_cart_patient(Paz)["cart_accert"]);
                Assert.Equal(new[] { "COLESTEROLO", "EMOCROMO", "GLICEMIA" }, accert.Select(a => (string)a["ac_des"]).OrderBy(x => x));
                Assert.Null(new SyncEngine(Db.Params()).PatientInfoGetFromCodice(Paz2));
                Assert.Equal("0", db.ScalarExecute($"SELECT count(*) FROM nos_002 WHERE codice = '{Paz2}'").ToString());   // the slave's rows go with it
                // After the merge Paz has no duplicate left.
                Assert.False(db.cerca_paziente_duplicati(hex1, null, new Beans.IdMwUser(Med), out esistente));
            }
            finally { Clean(Db.Name, tables); }
        }
    
        [Fact]
        public void DeletionOnOneSideRemovesRowOnTheOther()
        {
            string[] tables = { "cart_accert", "cart_press", "nos_002", "pazienti", "delstory" };
            Clean(Db.Name, tables); Clean(Db.Name2, tables);
            InsertPatient(Db.Name, Paz); InsertPatient(Db.Name2, Paz);
            try
            {
                var from = new SyncEngine(Db.Params());
                // A deletion record for Paz's accert A1. Applying it on the first database returns
                // 1, then GET packs the patient's deletion history.
                var del = new delstory { ds_id = "SYNCTESTDS1", codice = Paz, tabella = "cart_accert", riga_id = "A1", userid = Med, data_upd = DateTime.Now, time_last = DateTime.Now };
                Assert.Equal(1, from.DbStorege.ProcessDelStoryBeans(new List<delstory> { del }));
                string stream = from.DelStoryDo(SyncMethod.GET, Paz, Zero, null);
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("", to.DelStoryDo(SyncMethod.PUT, "", Zero, stream));     // with no patient nothing is applied
                // One row deleted on the second database, which leaves only A2.
                Assert.Equal("1", to.DelStoryDo(SyncMethod.PUT, Paz, Zero, stream));
                var accert = JArray.Parse((string)to.DbStorege.load_cart_patient(Paz)["cart_accert"]);
                Assert.Equal("A2", (string)accert.Single()["rowid"]);
            }
            finally { Clean(Db.Name, tables); Clean(Db.Name2, tables); }
        }
    
        [Fact]
        public void SystemTableGetThenPutAsLinesAndAsSql()
        {
            // The same filter bounds the delete, the GET and the PUT, so only SYNCT rows move.
            const string where = "co_tab_sed LIKE 'SYNCT%'";
            foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec("DELETE FROM tab_sede WHERE " + where, db);
            Db.Exec("INSERT INTO tab_sede (co_tab_sed, sede_descr, data_upd, time_last) VALUES ('SYNCT1', 'BRACCIO', now(), now()), ('SYNCT2', 'GAMBA', now(), now())");
            try
            {
                var tables = new List<OptionSync> { new OptionSync { TableName = "tab_sede", WhereCondition = where } };
                // The return value is ignored. GET leaves the rows in the OptionSync objects, and
                // the same list then goes to PUT, which writes the two rows.
                new SyncEngine(Db.Params()).SystemTableDo(SyncMethod.GET, tables);
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("2", to.SystemTableDo(SyncMethod.PUT, tables));
                string sql = "UPDATE tab_sede SET sede_descr = 'PIEDE' WHERE co_tab_sed = 'SYNCT2'";
                // Base64Data of "sql: " followed by the Base64 of a UTF-8 statement makes PUT run
                // that statement. The call returns "0" and the row still changes.
                tables[0].Base64Data = "sql: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sql));
                Assert.Equal("0", to.SystemTableDo(SyncMethod.PUT, tables));
                Assert.Equal("PIEDE", to.DbStorege.ScalarExecute("SELECT sede_descr FROM tab_sede WHERE co_tab_sed = 'SYNCT2'"));
                // An update on a column that does not exist throws SystemTableException with a
                // single failed section.
                tables[0].Base64Data = "sql: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("UPDATE tab_sede SET nessuna = 1"));
                Assert.Single(Assert.Throws<SystemTableException>(() => to.SystemTableDo(SyncMethod.PUT, tables)).FailedSection);
            }
            finally { foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec("DELETE FROM tab_sede WHERE " + where, db); }
        }
    
        [Fact]
        public void TokensSetGetAndLastSync()
        {
            Db.Exec($"DELETE FROM gettoni WHERE info_id = '{Paz}'");
            var engine = new SyncEngine(Db.Params());
            try
            {
                // GetNewToken builds a token in memory. tokens_set stores it and returns true, and
                // returns false for null.
                var mio = MilleBridge.MilleDbStorage.GetNewToken(Paz, "R", Beans.TipoGettone.Entrante);
                Assert.True(engine.tokens_set(mio));
                Assert.False(engine.tokens_set(null));
                var letti = engine.tokens_get(Paz, "R", Beans.TipoGettone.Entrante);
                Assert.Equal(mio.gettone_id, letti.Single().gettone_id);
                var altro = MilleBridge.MilleDbStorage.GetNewToken(Paz, "R", Beans.TipoGettone.Entrante);
                // altro was never stored. Here DetectLastSync returns the stored mio, and null
                // when only the unstored altro is offered.
                Assert.Equal(mio.gettone_id, engine.DetectLastSync(new List<gettoni> { altro, mio }, Paz, "R", Beans.TipoGettone.Entrante).gettone_id);
                Assert.Null(engine.DetectLastSync(new List<gettoni> { altro }, Paz, "R", Beans.TipoGettone.Entrante));
            }
            finally { Db.Exec($"DELETE FROM gettoni WHERE info_id = '{Paz}'"); }
        }

        [Fact]
        public void InfoLookupsAndFigures()
        {
            Action clean = () => { Clean(Db.Name, "nos_002", "pazienti", "cart_accert", "cart_press"); Db.Exec($"DELETE FROM users WHERE userid = '{Med}'; DELETE FROM figure WHERE fi_medi = '{Med}'"); };
            clean();
            InsertPatient(Db.Name, Paz);
            Db.Exec($"INSERT INTO users (userid, cognomeuser, ut_cf) VALUES ('{Med}', 'BIANCHI', 'BNCNNA70A41H501X')");
            var engine = new SyncEngine(Db.Params());
            try
            {
                // Lookup by id returns the doctor from nos_002, and an unknown id returns null.
                Assert.Equal(Med, engine.PatientInfoGetFromId(Paz).pa_medi);
                Assert.Null(engine.PatientInfoGetFromId("SYNCTESTPAZ99999999999"));
                Assert.Equal(Med, engine.UserInfoGetFromCF("BNCNNA70A41H501X").userid);
                // The figure row links SYNCCOL to Med as its collaborator; fi_funz C comes back as
                // TipoUtente.Collaboratore.
                Assert.Equal(1, engine.AddFigure(new figure { ut_code = "SYNCCOL", fi_medi = Med, fi_funz = "C", data_upd = DateTime.Now, time_last = DateTime.Now }));
                var f = engine.GetFigureFromMedico(Med).Single();
                Assert.Equal("SYNCCOL", f.CodiceUtente.IdStr);
                Assert.Equal(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Collaboratore, f.TipoUtente);
            }
            finally { clean(); }
        }

        [Fact]
        public void PatientCopiedUnderNewCodeForAdmin()
        {
            const string Paz2 = "SYNCTESTPAZ00000000002";
            string[] tables = { "cart_accert", "cart_press", "nos_002", "pazienti" };
            Clean(Db.Name, tables); Clean(Db.Name2, tables);
            InsertPatient(Db.Name, Paz);
            try
            {
                var engine = new SyncEngine(Db.Params());
                // nuovo starts null and is filled only by a successful call through ref.
                string stream = engine.PatientDo(SyncMethod.GET, Paz, Zero, Zero, null, false), nuovo = null;
                // A bad stream returns "-1" and leaves nuovo null.
                Assert.Equal("-1", engine.PatientDoNewPatient(Paz2, "SYNCADM", Zero, Zero, "non base64", true, ref nuovo));
                Assert.Null(nuovo);
                // "0", with nuovo now holding the stream rewritten under Paz2 and doctor SYNCADM.
                Assert.Equal("0", engine.PatientDoNewPatient(Paz2, "SYNCADM", Zero, Zero, stream, true, ref nuovo));
                var to = new SyncEngine(Db.Params(Db.Name2));
                // 5 = pazienti, nos_002, two accert rows and one press row; no famiglie travels
                // here. The copy belongs to SYNCADM, and the old code is absent on the second
                // database.
                Assert.Equal("5", to.PatientDo(SyncMethod.PUT, Paz2, Zero, DateTime.Now, nuovo, true));
                Assert.Equal("SYNCADM", to.PatientInfoGetFromId(Paz2).pa_medi);
                Assert.Null(to.PatientInfoGetFromCodice(Paz));
            }
            finally { Clean(Db.Name, tables); Clean(Db.Name2, tables); }
        }

        /// <summary>nos_002 with a family that does not exist: 23503 on nos_cod_fam_3, PatientDo retries without cod_fam.</summary>
        [Fact]
        public void MissingFamilyRetriedWithoutCodFam()
        {
            string[] tables = { "nos_002", "pazienti" };
            Clean(Db.Name2, tables);
            // The same time goes into the rows and into the PUT call.
            var adesso = DateTime.Now;
            // The stream is built by hand: each table is a JSON array serialized to a string, then
            // compressed to Base64 as a GET would return it.
            var obj = new JObject
            {
                ["pazienti"] = JsonConvert.SerializeObject(new[] { new pazienti { codice = Paz, cognome = "ROSSI", data_upd = adesso, time_last = adesso } }),
                ["nos_002"] = JsonConvert.SerializeObject(new[] { new nos_002 { codice = Paz, pa_medi = Med, cod_fam = "SYNCTESTFAM", data_upd = adesso, time_last = adesso } }),
            };
            try
            {
                var to = new SyncEngine(Db.Params(Db.Name2));
                // Both rows are written although nos_002 names a family that doesn't exist. The
                // PostgreSQL foreign-key violation code 23503 stays in LastErrorCode, and the row
                // is stored with cod_fam NULL.
                Assert.Equal("2", to.PatientDo(SyncMethod.PUT, Paz, Zero, adesso, obj.ToString().CompressedBase64String(), true));
                Assert.Equal(23503, to.DbStorege.LastErrorCode);
                Assert.Equal(Med, to.DbStorege.ScalarExecute($"SELECT pa_medi FROM nos_002 WHERE codice = '{Paz}' AND cod_fam IS NULL"));
            }
            finally { Clean(Db.Name2, tables); }
        }

        [Fact]
        public void FullUserGetThenPutAsGuest()
        {
            const string Cf = "BNCNNA70A41H501X";
            Action clean = () => { foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec($"DELETE FROM users WHERE userid = '{Med}'; DELETE FROM user_opzioni WHERE userid = '{Med}'", db); };
            clean();
            Db.Exec($@"INSERT INTO users (userid, cognomeuser, ut_cf, nomepass, data_upd, time_last) VALUES ('{Med}', 'BIANCHI', '{Cf}', 'x', now(), now());
INSERT INTO user_opzioni (userid, opzione, valore, data_upd, time_last) VALUES ('{Med}', 'SYNC_OPT', 'S', now(), now()), ('{Med}', 'PRF_X', 'N', now(), now());");
            try
            {
                var from = new SyncEngine(Db.Params());
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("0", to.FullUserDo(SyncMethod.PUT, "XXX", from.FullUserDo(SyncMethod.GET, "XXX", null)));   // unknown tax code: empty lists
                // The last argument true stores the user as a guest, with nomepass set to the tax
                // code plus "_ospite"; two rows are written.
                Assert.Equal("2", to.FullUserDo(SyncMethod.PUT, Cf, from.FullUserDo(SyncMethod.GET, Cf, null), true));
                Assert.Equal(Cf + "_ospite", to.UserInfoGetFromCF(Cf).nomepass);
            }
            finally { clean(); }
        }

        [Fact]
        public void AgendaGetThenPut()
        {
            Action clean = () => { foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec("DELETE FROM agenda WHERE agenda_id = 'SYNCTESTAGE'; DELETE FROM crossage WHERE agenda_id = 'SYNCTESTAGE'; DELETE FROM agendae WHERE rowid = 'SYNCTESTAGE'", db); };
            clean();
            Db.Exec($@"INSERT INTO agendae (rowid, nome, data_upd, time_last) VALUES ('SYNCTESTAGE', 'AMBULATORIO', now(), now());
INSERT INTO crossage (agenda_id, userid, rowid, data_upd, time_last) VALUES ('SYNCTESTAGE', '{Med}', 'SYNCTESTCR1', now(), now());
INSERT INTO agenda (agenda_id, rowid, giorno, ora, nota, data_upd, time_last) VALUES ('SYNCTESTAGE', 'SYNCTESTAG1', now(), '09:00', 'VISITA', now(), now());");
            try
            {
                string stream = new SyncEngine(Db.Params()).AgendaeDo(SyncMethod.GET, Med, Zero, Zero, null, false);
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("0", to.AgendaeDo(SyncMethod.PUT, "", DateTime.Now, Zero, stream, true));   // with no user nothing is saved
                Assert.Equal("3", to.AgendaeDo(SyncMethod.PUT, Med, DateTime.Now, Zero, stream, true));
                // The appointment's note arrives on the second database.
                Assert.Equal("VISITA", to.DbStorege.ScalarExecute("SELECT nota FROM agenda WHERE rowid = 'SYNCTESTAG1'"));
            }
            finally { clean(); }
        }

        /// <summary>DelStoryTable GETs the user's deletions (agenda), DelStoryDo PUT applies them on the other side.</summary>
        [Fact]
        public void DeletedAppointmentRemovedOnTheOther()
        {
            Action clean = () => { foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec("DELETE FROM agenda WHERE rowid = 'SYNCTESTAG1'; DELETE FROM delstory WHERE codice = 'SYNCTESTAG1'", db); };
            clean();
            // For agenda deletions the delstory row keeps the appointment's rowid in codice and
            // the user in riga_id. The appointment itself exists only in the second database.
            Db.Exec($"INSERT INTO delstory (ds_id, riga_id, tabella, codice, userid, data_upd, time_last) VALUES ('SYNCTESTDS2', '{Med}', 'agenda', 'SYNCTESTAG1', '{Med}', now(), now())");
            Db.Exec("INSERT INTO agenda (agenda_id, rowid, data_upd, time_last) VALUES ('SYNCTESTAGE', 'SYNCTESTAG1', now(), now())", Db.Name2);
            try
            {
                var from = new SyncEngine(Db.Params());
                var to = new SyncEngine(Db.Params(Db.Name2));
                // With only "phone" requested, the agenda deletion is left out, so PUT applies
                // nothing and returns "".
                Assert.Equal("", to.DelStoryDo(SyncMethod.PUT, Med, Zero, from.DelStoryTable(SyncMethod.GET, Med, new List<string> { "phone" }, Zero)));
                // Adding "agenda" brings the deletion in: one row is applied and the appointment
                // is gone.
                Assert.Equal("1", to.DelStoryDo(SyncMethod.PUT, Med, Zero, from.DelStoryTable(SyncMethod.GET, Med, new List<string> { "agenda", "phone" }, Zero)));
                Assert.Null(to.DbStorege.ScalarExecute("SELECT nota FROM agenda WHERE rowid = 'SYNCTESTAG1'"));
            }
            finally { clean(); }
        }

        [Fact]
        public void PrescriptionsGetThenPut()
        {
            Action clean = () => { foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec($"DELETE FROM app_queue WHERE receiver_id = '{Med}'", db); };
            clean();
            // One queue row for Med with status 1 and printed false.
            Db.Exec($"INSERT INTO app_queue (id, receiver_id, patient_id, status, printed, date_upd, time_last) VALUES ('5ac0e7a0-0000-4000-8000-000000000001', '{Med}', '{Paz}', 1, false, now(), now())");
            try
            {
                // Besides the stream, GET returns through rilascio a time later than Zero.
                string stream = new SyncEngine(Db.Params()).PrescriptionDo(SyncMethod.GET, Med, Zero, Zero, null, 10, null, false, out DateTime rilascio);
                Assert.True(rilascio > Zero);
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("-1", to.PrescriptionDo(SyncMethod.PUT, Med, Zero, Zero, null, 0, "non base64", true, out _));
                // The stream carries that time: PUT's out value equals the one from GET.
                Assert.Equal("1", to.PrescriptionDo(SyncMethod.PUT, Med, Zero, Zero, null, 0, stream, false, out DateTime ricevuto));
                Assert.Equal(rilascio, ricevuto);
                Assert.Equal(Paz, to.DbStorege.ScalarExecute($"SELECT patient_id FROM app_queue WHERE receiver_id = '{Med}'"));
            }
            finally { clean(); }
        }

        [Fact]
        public void RegionNameFromStoredCode()
        {
            Action clean = () => Db.Exec("DELETE FROM elenco_tabelle WHERE tabella = 'opzioni_regione'");
            clean();
            var engine = new SyncEngine(Db.Params());
            try
            {
                Assert.Equal("", engine.GetRecuperaNomeRegione());   // no region saved
                Db.Exec("INSERT INTO elenco_tabelle (tabella, chiave1) VALUES ('opzioni_regione', '090')");
                // The stored code '090' is returned as "Toscana".
                Assert.Equal("Toscana", engine.GetRecuperaNomeRegione());
            }
            finally { clean(); }
        }

        /// <summary>
        /// The master is gone: the merged slave takes a new code. The master is there and the slave has data newer than its
        /// token: ChenkOnSlave merges it again and queues the master again for the slave's pa_medi (the row's userid, as
        /// sync-check-master builds it), and returns false.
        /// </summary>
        [Fact]
        public void SlaveGetsNewCodeWhenMasterIsGone()
        {
            const string Paz2 = "SYNCTESTPAZ00000000002";
            // CheckDb prepares sync_queue before clean deletes from it.
            using (var c = new MilleBridge.Queue.QueueConsumerDao(Db.Params())) c.CheckDb();   // sync_queue
            Action clean = () => { Clean(Db.Name, "nos_002", "pazienti", "cart_accert", "cart_press", "delstory"); Db.Exec("DELETE FROM pazienti WHERE cognome = 'SYNCSLAVE'; " +
                $"DELETE FROM gettoni WHERE info_id LIKE 'SYNCTEST%'; DELETE FROM sync_queue WHERE user_id = '{new Beans.IdMwUser(Med).IdEsa}'"); };
            clean();
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, data_upd, time_last) VALUES ('{Paz2}', 'SYNCSLAVE', now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Paz2}', '{Med}', now(), now());
INSERT INTO cart_accert (codice, rowid, ac_des, data_upd, time_last) VALUES ('{Paz2}', 'A1', 'GLICEMIA', now(), now());");
            var engine = new SyncEngine(Db.Params());
            var slave = new List<delstory> { new delstory { codice = Paz2, accorpato_su = Paz, userid = Med } };
            try
            {
                // Paz2 is passed as master; it exists, so the call returns true and the slave
                // stays.
                Assert.True(engine.ChenkOnMaster(slave, Paz2, false));   // the master is there: nothing changes
                Assert.NotNull(engine.PatientInfoGetFromCodice(Paz2));
                // Paz is not in the database, so the slave is re-coded: Paz2 disappears, and one
                // pazienti row joined to nos_002 and cart_accert remains under SYNCSLAVE.
                Assert.True(engine.ChenkOnMaster(slave, Paz, false));
                Assert.Null(engine.PatientInfoGetFromCodice(Paz2));
                // the whole slave under its new code: nos_002 and the clinical rows go with it
                Assert.Equal("1", engine.DbStorege.ScalarExecute("SELECT count(*) FROM pazienti JOIN nos_002 USING (codice) JOIN cart_accert USING (codice) WHERE cognome = 'SYNCSLAVE'").ToString());

                // Second case: Paz exists with its own rows, and the slave's token G2 dates from
                // 2000, older than the slave's rows.
                clean();
                InsertPatient(Db.Name, Paz);
                Db.Exec($@"INSERT INTO pazienti (codice, cognome, data_upd, time_last) VALUES ('{Paz2}', 'SYNCSLAVE', now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Paz2}', '{Med}', now(), now());
INSERT INTO gettoni (gettone_id, origine, tipo, info_id, time_rilascio) VALUES ('G2', 'E', '2', '{Paz2}', '2000-01-01');");
                slave = new List<delstory> { new delstory { codice = Paz2, accorpato_su = Paz, userid = engine.PatientInfoGetFromId(Paz2).pa_medi } };
                Assert.False(engine.ChenkOnSlave(slave));
                Assert.Null(engine.PatientInfoGetFromCodice(Paz2));
                Assert.Equal(new Beans.IdMwPatient(Paz).IdEsa, engine.DbStorege.ScalarExecute($"SELECT patient_id FROM sync_queue WHERE user_id = '{new Beans.IdMwUser(Med).IdEsa}'"));
            }
            finally { clean(); }
        }

        [Fact]
        public void DeletionStreamThatCannotBeReadIsReportedAsFailure()
        {
            var to = new SyncEngine(Db.Params(Db.Name2));
            Assert.Equal("", to.DelStoryDo(SyncMethod.PUT, Paz, Zero, ""));              // GET found no deletions: nothing to apply
            Assert.Equal("-1", to.DelStoryDo(SyncMethod.PUT, Paz, Zero, "non base64"));  // failure, told apart from "nothing"
        }

        /// <summary>BaseDao.SyncMLInProgressResetAll: LIKE 'P_%' also matched tabella values such as "PX..." and overwrote their chiave1.</summary>
        [Fact]
        public void ResetAllReleasesOnlyPatientLocks()
        {
            Action clean = () => Db.Exec($"DELETE FROM tables WHERE tabella IN ('P_{Paz}', 'PX{Paz}')");
            clean();
            try
            {
                // The name starts with P but not P_, so this row and its chiave1 'keep' must
                // survive ResetAll.
                Db.Exec($"INSERT INTO tables (tabella, tableid, chiave1) VALUES ('PX{Paz}', 'TX0001', 'keep')");
                var db = new MilleDbStorage(Db.Params());
                db.SyncMLInProgressSet(SyncLockType.Patient, Paz, 10);
                // ResetAll releases the P_ lock set just before.
                db.SyncMLInProgressResetAll();
                Assert.False(db.SyncMLInProgressCheck(SyncLockType.Patient, Paz));
                Assert.Equal("keep", Db.Scalar($"SELECT chiave1 FROM tables WHERE tabella = 'PX{Paz}'"));
            }
            finally { clean(); }
        }

        // MilleDbStorage.db_cambia_pbcode: a slave problem merged into the master's same-named problem
        // moves the slave's rows onto the master's problem code. Old: the master-side filter in WHERE made the left join
        // an inner join, nothing moved, and accorpa_tabella later re-coded the row keeping pb_code 'PS'.
        [Fact]
        public void MergeMovesSlaveProblemRowsOntoMasterProblemCode()
        {
            const string Paz2 = "SYNCTESTPAZ00000000002";
            string[] tables = { "cart_accert", "cart_press", "cart_pazpbl", "nos_002", "pazienti", "delstory" };
            Clean(Db.Name, tables);
            InsertPatient(Db.Name, Paz);
            // The master's DIABETE problem has code PM and the slave's same-named problem PS, and
            // the slave's pressure row P9 points to PS.
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, data_upd, time_last) VALUES ('{Paz2}', 'ROSSI', 'MARIO', now(), now());
        INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Paz2}', '{Med}', now(), now());
        INSERT INTO cart_pazpbl (codice, rowid, pb_code, nome_pbl, data_upd, time_last) VALUES ('{Paz}', 'PM', 'PM', 'DIABETE', '2020-01-01', '2020-01-01'), ('{Paz2}', 'PS', 'PS', 'DIABETE', '2024-01-01', '2024-01-01');
        INSERT INTO cart_press (codice, rowid, pb_code, p_min, p_max, data_upd, time_last) VALUES ('{Paz2}', 'P9', 'PS', '70', '120', now(), now());");
            var db = new MilleDbStorage(Db.Params());
            try
            {
                // After the merge P9 belongs to Paz and carries PM, the master's code for the
                // shared problem.
                Assert.True(db.AccorpaPazienti(new Beans.IdMwPatient(Paz).IdEsa, new Beans.IdMwPatient(Paz2).IdEsa, DateTime.Now, null));
                Assert.Equal("PM", db.ScalarExecute($"SELECT pb_code FROM cart_press WHERE codice = '{Paz}' AND rowid = 'P9'"));
            }
            finally { Clean(Db.Name, tables); }
        }

        // MilleDbStorage.accorpa_tabella_problemi: the slave's problem code is also used by another master problem, so the slave's
        // code is renamed first; the in-memory pb_code must follow. Old: pbl_slave.rowid got the new code, pb_code kept
        // 'PS', db_cambia_pbcode found no slave rows, and the row reached the master with the random renamed code.
        // (It rests on db_cambia_pbcode as well.)
        [Fact]
        public void MergeMovesSlaveProblemRowsWhenSlaveCodeIsTakenOnMaster()
        {
            const string Paz2 = "SYNCTESTPAZ00000000002";
            string[] tables = { "cart_accert", "cart_press", "cart_pazpbl", "nos_002", "pazienti", "delstory" };
            Clean(Db.Name, tables);
            InsertPatient(Db.Name, Paz);
            // The master also uses PS, for ASMA, so the slave's PS clashes. P9 must still end on
            // PM, not on ASMA's PS and not on a renamed code.
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, data_upd, time_last) VALUES ('{Paz2}', 'ROSSI', 'MARIO', now(), now());
        INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Paz2}', '{Med}', now(), now());
        INSERT INTO cart_pazpbl (codice, rowid, pb_code, nome_pbl, data_upd, time_last) VALUES ('{Paz}', 'PM', 'PM', 'DIABETE', '2020-01-01', '2020-01-01'), ('{Paz}', 'PS', 'PS', 'ASMA', '2020-01-01', '2020-01-01'), ('{Paz2}', 'PS', 'PS', 'DIABETE', '2024-01-01', '2024-01-01');
        INSERT INTO cart_press (codice, rowid, pb_code, p_min, p_max, data_upd, time_last) VALUES ('{Paz2}', 'P9', 'PS', '70', '120', now(), now());");
            var db = new MilleDbStorage(Db.Params());
            try
            {
                Assert.True(db.AccorpaPazienti(new Beans.IdMwPatient(Paz).IdEsa, new Beans.IdMwPatient(Paz2).IdEsa, DateTime.Now, null));
                Assert.Equal("PM", db.ScalarExecute($"SELECT pb_code FROM cart_press WHERE codice = '{Paz}' AND rowid = 'P9'"));
            }
            finally { Clean(Db.Name, tables); }
        }
    }
}
