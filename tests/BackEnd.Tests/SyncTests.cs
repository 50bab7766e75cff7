using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
        const string Paz = "SYNCTESTPAZ00000000001";   // 22 caratteri
        const string Med = "SYNCMED";                  // 7 caratteri
        static readonly DateTime Zero = new DateTime(1900, 1, 1);

        static void Clean(string db, params string[] tables)
        {
            foreach (var t in tables) Db.Exec($"DELETE FROM {t} WHERE codice LIKE 'SYNCTEST%'", db);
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
            string[] tables = { "cart_accert", "cart_press", "nos_002", "pazienti" };
            Clean(Db.Name, tables); Clean(Db.Name2, tables);
            InsertPatient(Db.Name, Paz);
            try
            {
                string stream = new SyncEngine(Db.Params()).PatientDo(SyncMethod.GET, Paz, Zero, Zero, null, false);
                Assert.Contains("GLICEMIA", stream.UncompressedString());
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("5", to.PatientDo(SyncMethod.PUT, Paz, Zero, DateTime.Now, stream, true));
                var back = JObject.Parse(to.DbStorege.PatientLoad(Paz, Zero));
                Assert.Equal(2, JArray.Parse((string)back["cart_accert"]).Count);
                Assert.Equal("130", JArray.Parse((string)back["cart_press"])[0]["p_max"]);
                Assert.Equal("ROSSI", to.PatientInfoGetFromCodice(Paz).cognome);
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
                Assert.DoesNotContain("PRF_X", stream.UncompressedString());   // le opzioni PRF_ non viaggiano
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("2", to.UserDo(SyncMethod.PUT, Med, DateTime.Now, Zero, stream, true));
                Assert.Equal("BIANCHI", to.UserInfoGetFromId(Med).cognomeuser);
                Assert.Equal("0", to.UserDo(SyncMethod.PUT, Med, DateTime.Now, Zero, "non base64", true));
            }
            finally { clean(); }
        }
    
        /// <summary>Come l'esempio (sync-schema-update): gli zip salvati più nuovi della versione attuale, applicati in ordine di versione.</summary>
        static Version ApplicaAggiornamenti(MilleDbStorage db)
        {
            var attuale = new Version(db.GetSchemaVersionLight());
            var aggiornamenti = new List<AggiornamentoSchema>();
            foreach (var upd in db.readDataBaseSchema(attuale.Major, attuale.Minor, false, "major, minor"))
                using (var zip = new ZipArchive(new MemoryStream(upd.blob_schema)))
                    foreach (var entry in zip.Entries)
                        using (var r = new StreamReader(entry.Open()))
                            aggiornamenti.AddRange(JsonConvert.DeserializeObject<List<AggiornamentoSchema>>(r.ReadToEnd()));
            return db.UpdateSchema(aggiornamenti.OrderBy(a => a.DaRilascio).ToList(), attuale);
        }

        static void CleanSchema() => Db.Exec("DROP TABLE IF EXISTS sync_schema_prova; DELETE FROM versione WHERE chiave = 'schema'; DELETE FROM database_schema_upd");

        [Fact]
        public void SchemaUpdateFromZipInVersionOrder()
        {
            CleanSchema();
            var db = new MilleDbStorage(Db.Params());
            try
            {
                Assert.True(db.InsertSchemaUpdate("data/sync/schema-13.2.zip", 13, 2));
                Assert.Equal(new Version(13, 2), ApplicaAggiornamenti(db));
                Assert.Equal("13.2", db.GetSchemaVersionLight());
                Assert.Equal("13.2", new SyncEngine(Db.Params()).GetSchemaVersion());
                Db.Exec("INSERT INTO sync_schema_prova (id, nota) VALUES (1, 'x')");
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
                Assert.True(db.InsertSchemaUpdate("data/sync/schema-errato.zip", 13, 1));
                Assert.ThrowsAny<Npgsql.PostgresException>(() => ApplicaAggiornamenti(db));
                Assert.Equal("13.00", db.GetSchemaVersionLight());
                Assert.False(db.tableExists("sync_schema_prova"));
            }
            finally { CleanSchema(); }
        }
    
        [Fact]
        public void SecondLockWhileOneIsHeldIsRefused()
        {
            Action clean = () => Db.Exec($"DELETE FROM tables WHERE tabella IN ('P_{Paz}', 'U_{Med}'); DELETE FROM gettoni WHERE info_id = '{Paz}'");
            clean();
            var db = new MilleDbStorage(Db.Params());
            try
            {
                db.SyncMLInProgressSet(SyncLockType.Patient, Paz, 10);
                Assert.True(db.SyncMLInProgressCheck(SyncLockType.Paziente, Paz));   // chi arriva dopo trova il lock e rinuncia
                Assert.False(db.SyncMLInProgressCheck(SyncLockType.User, Paz));      // chiavi U_ a parte
                Db.Exec($"INSERT INTO gettoni (gettone_id, origine, tipo, info_id) VALUES ('G1', 'E', '2', '{Paz}')");
                var pz = new delstory { codice = Paz, accorpato_su = Paz, userid = Med };
                Assert.False(new SyncEngine(Db.Params()).ChenkOnSlave(new List<delstory> { pz }));
                Assert.Empty(db.GettoniGet(Paz, "E", Beans.TipoGettone.Entrante));
                db.SyncMLInProgressReset(SyncLockType.Patient, Paz);
                Assert.False(db.SyncMLInProgressCheck(SyncLockType.Patient, Paz));
                db.SyncMLInProgressSet(SyncLockType.User, Med, -1);                 // scadenza passata: libero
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
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, codice_fiscale, data_upd, time_last) VALUES ('{Paz2}', 'ROSSI', 'MARIO', 'RSSMRA80A01H501U', now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{Paz2}', '{Med}', now(), now());
INSERT INTO cart_accert (codice, rowid, ac_des, data_upd, time_last) VALUES ('{Paz2}', 'B1', 'COLESTEROLO', now(), now());");
            var db = new MilleDbStorage(Db.Params());
            string hex1 = new Beans.IdMwPatient(Paz).IdEsa, hex2 = new Beans.IdMwPatient(Paz2).IdEsa;
            try
            {
                Assert.True(db.cerca_paziente_duplicati(hex2, null, new Beans.IdMwUser(Med), out string esistente));
                Assert.Equal(Paz, esistente);
                Assert.True(db.AccorpaPazienti(hex1, hex2, DateTime.Now, null));
                var accert = JArray.Parse((string)db.load_cart_patient(Paz)["cart_accert"]);
                Assert.Equal(new[] { "COLESTEROLO", "EMOCROMO", "GLICEMIA" }, accert.Select(a => (string)a["ac_des"]).OrderBy(x => x));
                Assert.Null(new SyncEngine(Db.Params()).PatientInfoGetFromCodice(Paz2));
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
                var del = new delstory { ds_id = "SYNCTESTDS1", codice = Paz, tabella = "cart_accert", riga_id = "A1", userid = Med, data_upd = DateTime.Now, time_last = DateTime.Now };
                Assert.Equal(1, from.DbStorege.ProcessDelStoryBeans(new List<delstory> { del }));
                string stream = from.DelStoryDo(SyncMethod.GET, Paz, Zero, null);
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("", to.DelStoryDo(SyncMethod.PUT, "", Zero, stream));     // senza paziente non applica nulla
                Assert.Equal("1", to.DelStoryDo(SyncMethod.PUT, Paz, Zero, stream));
                var accert = JArray.Parse((string)to.DbStorege.load_cart_patient(Paz)["cart_accert"]);
                Assert.Equal("A2", (string)accert.Single()["rowid"]);
            }
            finally { Clean(Db.Name, tables); Clean(Db.Name2, tables); }
        }
    
        [Fact]
        public void SystemTableGetThenPutAsLinesAndAsSql()
        {
            const string where = "co_tab_sed LIKE 'SYNCT%'";
            foreach (var db in new[] { Db.Name, Db.Name2 }) Db.Exec("DELETE FROM tab_sede WHERE " + where, db);
            Db.Exec("INSERT INTO tab_sede (co_tab_sed, sede_descr, data_upd, time_last) VALUES ('SYNCT1', 'BRACCIO', now(), now()), ('SYNCT2', 'GAMBA', now(), now())");
            try
            {
                var tables = new List<OptionSync> { new OptionSync { TableName = "tab_sede", WhereCondition = where } };
                new SyncEngine(Db.Params()).SystemTableDo(SyncMethod.GET, tables);
                var to = new SyncEngine(Db.Params(Db.Name2));
                Assert.Equal("2", to.SystemTableDo(SyncMethod.PUT, tables));
                string sql = "UPDATE tab_sede SET sede_descr = 'PIEDE' WHERE co_tab_sed = 'SYNCT2'";
                tables[0].Base64Data = "sql: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sql));
                Assert.Equal("0", to.SystemTableDo(SyncMethod.PUT, tables));
                Assert.Equal("PIEDE", to.DbStorege.ScalarExecute("SELECT sede_descr FROM tab_sede WHERE co_tab_sed = 'SYNCT2'"));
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
                var mio = MilleBridge.MilleDbStorage.GetNewToken(Paz, "R", Beans.TipoGettone.Entrante);
                Assert.True(engine.tokens_set(mio));
                Assert.False(engine.tokens_set(null));
                var letti = engine.tokens_get(Paz, "R", Beans.TipoGettone.Entrante);
                Assert.Equal(mio.gettone_id, letti.Single().gettone_id);
                var altro = MilleBridge.MilleDbStorage.GetNewToken(Paz, "R", Beans.TipoGettone.Entrante);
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
                Assert.Equal(Med, engine.PatientInfoGetFromId(Paz).pa_medi);
                Assert.Null(engine.PatientInfoGetFromId("SYNCTESTPAZ99999999999"));
                Assert.Equal(Med, engine.UserInfoGetFromCF("BNCNNA70A41H501X").userid);
                Assert.Equal(1, engine.AddFigure(new figure { ut_code = "SYNCCOL", fi_medi = Med, fi_funz = "C", data_upd = DateTime.Now, time_last = DateTime.Now }));
                var f = engine.GetFigureFromMedico(Med).Single();
                Assert.Equal("SYNCCOL", f.CodiceUtente.IdStr);
                Assert.Equal(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Collaboratore, f.TipoUtente);
            }
            finally { clean(); }
        }
    }
}
