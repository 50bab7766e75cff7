using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Beans;
using MilleBridge;
using MilleBridge.DBModel;
using Newtonsoft.Json;
using SyncMLContract;
using SyncMLLibCommon;

namespace BackEnd.Example
{
    /// <summary>
    /// The sync service's part: calls SyncEngine on two databases (Program.Connection(db))
    /// and hands between them the compressed, Base64 JSON streams SyncEngine reads and writes.
    /// </summary>
    public static class JobsSync
    {
        static readonly DateTime Inizio = new DateTime(1900, 1, 1);

        /// <summary>sync-patient-put CODICE FILE.json [DB]: PatientDo PUT of the patient (PatientLoad's JSON) into the database.</summary>
        [Job("sync-patient-put")]
        static int PatientPut(string[] args)
        {
            var engine = new SyncEngine(Program.Connection(args.ElementAtOrDefault(2)));
            Console.WriteLine("righe salvate: " + engine.PatientDo(SyncMethod.PUT, args[0], Inizio, DateTime.Now, File.ReadAllText(args[1]).CompressedBase64String(), true));
            if (engine.DbStorege.LastErrorCode != 0) Console.WriteLine("primo tentativo fallito (" + engine.DbStorege.LastErrorCode + "): " + engine.DbStorege.LastError);
            return 0;
        }

        /// <summary>sync-patient-new CODICE NUOVO ADMIN DB1 DB2: PatientDo GET from DB1, PatientDoNewPatient (new code, doctor ADMIN), PUT into DB2.</summary>
        [Job("sync-patient-new")]
        static int PatientNew(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[3])).PatientDo(SyncMethod.GET, args[0], Inizio, Inizio, null, false), nuovo = null;
            var to = new SyncEngine(Program.Connection(args[4]));
            Console.WriteLine("PatientDoNewPatient: " + to.PatientDoNewPatient(args[1], args[2], Inizio, Inizio, stream, true, ref nuovo));
            Console.WriteLine("righe salvate: " + to.PatientDo(SyncMethod.PUT, args[1], Inizio, DateTime.Now, nuovo, true));
            Console.WriteLine(JsonConvert.SerializeObject(to.PatientInfoGetFromId(args[1])));
            return 0;
        }

        /// <summary>sync-patient CODICE DB1 DB2: PatientDo GET from DB1, PUT into DB2, and the data read back from DB2.</summary>
        [Job("sync-patient")]
        static int Patient(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[1])).PatientDo(SyncMethod.GET, args[0], Inizio, Inizio, null, false);
            var to = new SyncEngine(Program.Connection(args[2]));
            Console.WriteLine("righe salvate: " + to.PatientDo(SyncMethod.PUT, args[0], Inizio, DateTime.Now, stream, true));
            Console.WriteLine(to.DbStorege.PatientLoad(args[0], Inizio));
            return 0;
        }

        /// <summary>sync-user USERID DB1 DB2: UserDo GET from DB1 and PUT into DB2.</summary>
        [Job("sync-user")]
        static int User(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[1])).UserDo(SyncMethod.GET, args[0], Inizio, Inizio, null, false);
            var to = new SyncEngine(Program.Connection(args[2]));
            Console.WriteLine("righe salvate: " + to.UserDo(SyncMethod.PUT, args[0], DateTime.Now, Inizio, stream, true));
            Console.WriteLine(JsonConvert.SerializeObject(to.UserInfoGetFromId(args[0])));
            return 0;
        }

        /// <summary>sync-user-put USERID FILE.json [DB]: UserDo PUT of the user (UserLoad's JSON) into the database.</summary>
        [Job("sync-user-put")]
        static int UserPut(string[] args)
        {
            var engine = new SyncEngine(Program.Connection(args.ElementAtOrDefault(2)));
            Console.WriteLine("righe salvate: " + engine.UserDo(SyncMethod.PUT, args[0], DateTime.Now, Inizio, File.ReadAllText(args[1]).CompressedBase64String(), true));
            return 0;
        }

        /// <summary>sync-fulluser CF DB1 DB2 [ospite]: FullUserDo GET from DB1 (user and options by tax code) and PUT into DB2.</summary>
        [Job("sync-fulluser")]
        static int FullUser(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[1])).FullUserDo(SyncMethod.GET, args[0], null);
            var to = new SyncEngine(Program.Connection(args[2]));
            Console.WriteLine("righe salvate: " + to.FullUserDo(SyncMethod.PUT, args[0], stream, args.ElementAtOrDefault(3) == "ospite"));
            Console.WriteLine(JsonConvert.SerializeObject(to.UserInfoGetFromCF(args[0])));
            return 0;
        }

        /// <summary>sync-agendae USERID DB1 DB2: AgendaeDo GET (the user's agendas, crossage, appointments) from DB1 and PUT into DB2.</summary>
        [Job("sync-agendae")]
        static int Agendae(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[1])).AgendaeDo(SyncMethod.GET, args[0], Inizio, Inizio, null, false);
            Console.WriteLine("righe salvate: " + new SyncEngine(Program.Connection(args[2])).AgendaeDo(SyncMethod.PUT, args[0], DateTime.Now, Inizio, stream, true));
            return 0;
        }

        /// <summary>sync-prescriptions USERID DB1 DB2 [LIMITE]: PrescriptionDo GET (the receiver's app_queue) from DB1 and PUT into DB2.</summary>
        [Job("sync-prescriptions")]
        static int Prescriptions(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[1])).PrescriptionDo(SyncMethod.GET, args[0], Inizio, Inizio, null, int.Parse(args.ElementAtOrDefault(3) ?? "0"), null, false, out DateTime rilascio);
            Console.WriteLine("rilascio: " + rilascio.ToString("s"));
            Console.WriteLine("risultato: " + new SyncEngine(Program.Connection(args[2])).PrescriptionDo(SyncMethod.PUT, args[0], Inizio, Inizio, null, 0, stream, false, out _));
            return 0;
        }

        /// <summary>sync-delstory-table USERID DB1 DB2 TABELLA...: DelStoryTable GET of the user's deletions in the given tables (agenda, phone) and DelStoryDo PUT into DB2.</summary>
        [Job("sync-delstory-table")]
        static int DelStoryTable(string[] args)
        {
            string stream = new SyncEngine(Program.Connection(args[1])).DelStoryTable(SyncMethod.GET, args[0], args.Skip(3).ToList(), Inizio);
            Console.WriteLine("applicate in " + args[2] + ": " + new SyncEngine(Program.Connection(args[2])).DelStoryDo(SyncMethod.PUT, args[0], Inizio, stream));
            return 0;
        }

        /// <summary>sync-regione [DB]: GetRecuperaNomeRegione (from the code in elenco_tabelle, opzioni_regione).</summary>
        [Job("sync-regione")]
        static int Regione(string[] args)
        {
            Console.WriteLine("regione: " + new SyncEngine(Program.Connection(args.ElementAtOrDefault(0))).GetRecuperaNomeRegione());
            return 0;
        }

        /// <summary>
        /// sync-check-master MASTER SLAVE [DB [USERID]]: ChenkOnMaster (if the master is gone the merged slave gets a new code),
        /// then ChenkOnSlave (false if the slave is being synced: its tokens are dropped; false also when it merges the slave again
        /// and queues the master again for USERID, by default the slave's pa_medi, as in the merge's delstory rows).
        /// </summary>
        [Job("sync-check-master")]
        static int CheckMaster(string[] args)
        {
            var engine = new SyncEngine(Program.Connection(args.ElementAtOrDefault(2)));
            string userid = args.ElementAtOrDefault(3) ?? engine.PatientInfoGetFromId(args[1])?.pa_medi;
            var slave = new List<delstory> { new delstory { codice = args[1], accorpato_su = args[0], userid = userid } };
            Func<string[]> codici = () => engine.DbStorege.ScalarExecute("SELECT string_agg(codice, ',') FROM pazienti").ToString().Split(',');
            var prima = codici();
            Console.WriteLine("ChenkOnMaster: " + engine.ChenkOnMaster(slave, args[0], false));
            Console.WriteLine("slave " + args[1] + (engine.PatientInfoGetFromCodice(args[1]) == null ? " ha cambiato codice in " + string.Join(",", codici().Except(prima)) : " invariato"));
            Console.WriteLine("ChenkOnSlave: " + engine.ChenkOnSlave(slave));
            return 0;
        }

        /// <summary>sync-lock P|U CHIAVE MINUTI: takes the sync lock, refused if another one is still valid.</summary>
        [Job("sync-lock")]
        static int Lock(string[] args)
        {
            var db = new MilleDbStorage(Program.Connection());
            var tipo = args[0] == "P" ? SyncLockType.Patient : SyncLockType.User;
            if (db.SyncMLInProgressCheck(tipo, args[1])) { Console.WriteLine("rifiutato: sincronizzazione già in corso per " + args[1]); return 1; }
            db.SyncMLInProgressSet(tipo, args[1], double.Parse(args[2]));
            Console.WriteLine("lock preso per " + args[2] + " minuti");
            return 0;
        }

        /// <summary>sync-unlock P|U CHIAVE: releases the lock.</summary>
        [Job("sync-unlock")]
        static int Unlock(string[] args)
        {
            new MilleDbStorage(Program.Connection()).SyncMLInProgressReset(args[0] == "P" ? SyncLockType.Patient : SyncLockType.User, args[1]);
            return 0;
        }

        /// <summary>sync-merge CODICE USERID: finds a duplicate of the patient among the doctor's and, if any, merges it (the duplicate found stays).</summary>
        [Job("sync-merge")]
        static int Merge(string[] args)
        {
            var db = new MilleDbStorage(Program.Connection());
            string slave = new IdMwPatient(args[0]).IdEsa;
            if (!db.cerca_paziente_duplicati(slave, null, new IdMwUser(args[1]), out string esistente)) { Console.WriteLine("nessun doppione"); return 1; }
            Console.WriteLine("doppione " + esistente + ", accorpato: " + db.AccorpaPazienti(new IdMwPatient(esistente).IdEsa, slave, DateTime.Now, null));
            Console.WriteLine(db.load_cart_patient(esistente));
            return 0;
        }

        /// <summary>sync-delstory CODICE TABELLA RIGA USERID DB1 DB2: deletes the row in DB1 (delstory), then DelStoryDo GET/PUT removes it from DB2.</summary>
        [Job("sync-delstory")]
        static int DelStory(string[] args)
        {
            var from = new SyncEngine(Program.Connection(args[4]));
            var del = new delstory { ds_id = Guid.NewGuid().ToString("N"), codice = args[0], tabella = args[1], riga_id = args[2], userid = args[3], data_upd = DateTime.Now, time_last = DateTime.Now };
            Console.WriteLine("cancellate in " + args[4] + ": " + from.DbStorege.ProcessDelStoryBeans(new List<delstory> { del }));
            Console.WriteLine("applicate in " + args[5] + ": " + new SyncEngine(Program.Connection(args[5])).DelStoryDo(SyncMethod.PUT, args[0], Inizio, from.DelStoryDo(SyncMethod.GET, args[0], Inizio, null)));
            return 0;
        }

        /// <summary>sync-system-sql TABELLA FILE.sql [DB]: SystemTableDo PUT in the "sql: " form (script in Base64).</summary>
        [Job("sync-system-sql")]
        static int SystemSql(string[] args)
        {
            var tables = new List<OptionSync> { new OptionSync { TableName = args[0], Base64Data = "sql: " + Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(args[1]))) } };
            Console.WriteLine("risultato: " + new SyncEngine(Program.Connection(args.ElementAtOrDefault(2))).SystemTableDo(SyncMethod.PUT, tables));
            return 0;
        }

        /// <summary>sync-system-table TABELLA DB1 DB2 [WHERE]: SystemTableDo GET from DB1 (one JSON record per row) and PUT into DB2.</summary>
        [Job("sync-system-table")]
        static int SystemTable(string[] args)
        {
            var tables = new List<OptionSync> { new OptionSync { TableName = args[0], WhereCondition = args.ElementAtOrDefault(3) } };
            new SyncEngine(Program.Connection(args[1])).SystemTableDo(SyncMethod.GET, tables);
            Console.WriteLine("righe salvate: " + new SyncEngine(Program.Connection(args[2])).SystemTableDo(SyncMethod.PUT, tables));
            return 0;
        }

        /// <summary>sync-tokens CODICE: tokens_set of a new token (origin R, incoming), then tokens_get and DetectLastSync.</summary>
        [Job("sync-tokens")]
        static int Tokens(string[] args)
        {
            var engine = new SyncEngine(Program.Connection());
            var gettone = MilleDbStorage.GetNewToken(args[0], "R", TipoGettone.Entrante);
            Console.WriteLine("tokens_set: " + engine.tokens_set(gettone));
            var gettoni = engine.tokens_get(args[0], "R", TipoGettone.Entrante);
            Console.WriteLine(JsonConvert.SerializeObject(gettoni));
            Console.WriteLine("ultima sincronizzazione: " + engine.DetectLastSync(new List<gettoni> { gettone }, args[0], "R", TipoGettone.Entrante)?.gettone_id);
            return 0;
        }

        /// <summary>sync-info CODICE USERID [COLLABORATORE FUNZ]: PatientInfoGetFromId, UserInfoGetFromId, AddFigure (if given), GetFigureFromMedico, GetSchemaVersion.</summary>
        [Job("sync-info")]
        static int Info(string[] args)
        {
            var engine = new SyncEngine(Program.Connection());
            Console.WriteLine("paziente: " + JsonConvert.SerializeObject(engine.PatientInfoGetFromId(args[0])));
            Console.WriteLine("utente: " + JsonConvert.SerializeObject(engine.UserInfoGetFromId(args[1])));
            if (args.Length > 3)
                Console.WriteLine("AddFigure: " + engine.AddFigure(new figure { ut_code = args[2], fi_medi = args[1], fi_funz = args[3], data_upd = DateTime.Now, time_last = DateTime.Now }));
            foreach (var f in engine.GetFigureFromMedico(args[1])) Console.WriteLine("figura: " + f.CodiceUtente + " " + f.TipoUtente);
            Console.WriteLine("schema: " + engine.GetSchemaVersion());
            return 0;
        }

        /// <summary>
        /// sync-schema-update FILE.zip MAJOR MINOR [DB]: InsertSchemaUpdate of the zip, then UpdateSchema with the updates
        /// (AggiornamentoSchema JSON files in the zips newer than the current version) in version order.
        /// </summary>
        [Job("sync-schema-update")]
        static int SchemaUpdate(string[] args)
        {
            var db = new MilleDbStorage(Program.Connection(args.ElementAtOrDefault(3)));
            if (!db.InsertSchemaUpdate(args[0], int.Parse(args[1]), int.Parse(args[2]))) { Console.WriteLine(db.LastError); return 1; }
            Console.WriteLine("schema " + db.GetSchemaVersionLight() + " -> " + ApplicaAggiornamenti(db) + " (GetSchemaVersion " + db.GetSchemaVersion() + ")");
            return 0;
        }

        /// <summary>What UpdateSchema's caller does: reads the stored zips newer than the current version and applies them.</summary>
        public static Version ApplicaAggiornamenti(MilleDbStorage db)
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
    }
}
