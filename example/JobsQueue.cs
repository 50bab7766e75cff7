using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.DBModel;
using MilleBridge.Queue;
using MilleBridge.QueueAdapter;
using Newtonsoft.Json;

namespace BackEnd.Example
{
    /// <summary>Users, figures, options, credentials, queues and INAIL data.</summary>
    static class JobsQueue
    {
        static int Print(object o)
        {
            Console.WriteLine(o is string s ? s : JsonConvert.SerializeObject(o, Formatting.Indented));
            return 0;
        }

        static T Read<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));

        static MilleDbStorage Storage() => new MilleDbStorage(Program.Connection());

        // ---- users and figures ----

        /// <summary>user-put FILE.json: stores the file's users rows (SaveMillewinBeans).</summary>
        [Job("user-put")]
        static int UserPut(string[] args)
        {
            using (var db = Storage()) return Print(db.SaveMillewinBeans(new List<object> { Read<List<users>>(args[0]) }, DateTime.Now, DateTime.Now, false, false, true));
        }

        /// <summary>user-get USERID | user-get --cf CODICEFISCALE: the users row (LoadUserInfo / LoadUserInfoByCF).</summary>
        [Job("user-get")]
        static int UserGet(string[] args)
        {
            using (var db = Storage()) return Print(args[0] == "--cf" ? db.LoadUserInfoByCF(args[1]) : db.LoadUserInfo(args[0]));
        }

        /// <summary>user-network USERID: the users of the same network (GetMyNetwork).</summary>
        [Job("user-network")]
        static int UserNetwork(string[] args)
        {
            using (var db = Storage()) return Print(db.GetMyNetwork(args[0]).ConvertAll(u => u.userid));
        }

        /// <summary>user-update USERID CAMPO VALORE: updates a field of users (UpdateUser; the value in the column's type, numbers and dates yyyy-MM-dd), prints the rows affected.</summary>
        [Job("user-update")]
        static int UserUpdate(string[] args)
        {
            var u = new users { userid = args[0] };
            var campo = typeof(users).GetProperty(args[1]);
            if (campo == null) { Console.WriteLine("users non ha il campo " + args[1]); return 1; }
            campo.SetValue(u, Convert.ChangeType(args[2], Nullable.GetUnderlyingType(campo.PropertyType) ?? campo.PropertyType, CultureInfo.InvariantCulture));
            using (var db = Storage()) return Print(db.UpdateUser(u, false, args[1]));
        }

        /// <summary>figura-put FILE.json: inserts the file's figure row (SetFigura).</summary>
        [Job("figura-put")]
        static int FiguraPut(string[] args)
        {
            using (var db = Storage()) return Print(db.SetFigura(Read<figure>(args[0])));
        }

        /// <summary>figure USERID: the doctor's figures, from MilleDbStorage.GetFigureFromMedico and AdoFiguraDao.</summary>
        [Job("figure")]
        static int Figure(string[] args)
        {
            using (var db = Storage()) Print(db.GetFigureFromMedico(new IdMwUser(args[0])));
            using (var dao = new AdoFiguraDao(Program.Connection())) return Print(dao.getFigureFromMedico(new IdMwUser(args[0])));
        }

        /// <summary>figura-get MEDICO UTENTE: the figure of the pair (AdoFiguraDao.FindById).</summary>
        [Job("figura-get")]
        static int FiguraGet(string[] args)
        {
            using (var dao = new AdoFiguraDao(Program.Connection())) return Print(dao.FindById(new IdMwUser(args[1]), new IdMwUser(args[0])));
        }

        /// <summary>user-adapter USERID: the user, their associates and the holders (UserAdapter).</summary>
        [Job("user-adapter")]
        static int UserAdapterJob(string[] args)
        {
            var a = new UserAdapter(Program.Connection());
            var id = new IdMwUser(args[0]);
            return Print(new { utente = a.GetUserFromId(args[0]), associati = a.GetAssociati(id), titolari = a.GetTitolariACuiSonoAssociato(id) });
        }

        /// <summary>utenza-mw USERID: the user's Millewin account (UtenzaMwAdapter).</summary>
        [Job("utenza-mw")]
        static int UtenzaMw(string[] args) => Print(new UtenzaMwAdapter(Program.Connection()).GetUtenzeMillewin(args[0]));

        /// <summary>user-dao USERID [STAMPANTE]: the user from AdoUserDao; with STAMPANTE stores it in ut_ini (SaveOrUpdateFromMW).</summary>
        [Job("user-dao")]
        static int UserDao(string[] args)
        {
            using (var dao = new AdoUserDao(Program.Connection()))
            {
                var u = dao.FindById(new IdMwUser(args[0]));
                if (u != null && args.Length > 1) { u.DefaultPrinter = args[1]; dao.SaveOrUpdateFromMW(u); }
                return Print(dao.FindById(new IdMwUser(args[0])));
            }
        }

        // ---- options and credentials ----

        /// <summary>opzione-set USERID NOME VALORE: stores a user option (SetUserOpzioni_WithRes).</summary>
        [Job("opzione-set")]
        static int OpzioneSet(string[] args)
        {
            using (var db = Storage()) return Print(db.SetUserOpzioni_WithRes(args[0], args[2], args[1]));
        }

        /// <summary>opzioni USERID: the user's options (GetGenericUserOpzioni).</summary>
        [Job("opzioni")]
        static int Opzioni(string[] args)
        {
            using (var db = Storage()) return Print(db.GetGenericUserOpzioni(args[0], null));
        }

        /// <summary>sync-enabled USERID: the syncenabled option (IsSyncEnabled; if missing, saved as False).</summary>
        [Job("sync-enabled")]
        static int SyncEnabled(string[] args)
        {
            using (var db = Storage()) return Print(db.IsSyncEnabled(args[0]).ToString());
        }

        /// <summary>rrs-cred USERID [NOME PASSWORD]: saves (if given) and rereads the RRSNet credentials.</summary>
        [Job("rrs-cred")]
        static int RrsCred(string[] args)
        {
            using (var db = Storage())
            {
                if (args.Length > 2) Print(db.SetCredenzialiRRSNet(args[0], args[1], args[2]).ToString());
                db.GetCredenzialiRRSNet(args[0], out string nome, out string password);
                return Print(new { salvato = db.GetCredenzialiRRSNet(args[0]), nome, password });
            }
        }

        /// <summary>credenziali USERID ID [NOME PASSWORD PIN]: saves (if given) encrypted and rereads credentials (EncryptedCredentialsManager).</summary>
        [Job("credenziali")]
        static int CredenzialiJob(string[] args)
        {
            var user = new User { IdMw = new IdMwUser(args[0]) };
            if (args.Length > 4)
                EncryptedCredentialsManager.SetCredenziali(args[1], true, null, user, true, new Credenziali { Username = args[2], Password = args[3], Pincode = args[4] }, Program.Connection());
            return Print(EncryptedCredentialsManager.GetCredenziali(args[1], true, null, user, true, Program.Connection()));
        }

        // ---- prescription queue (app_queue) ----

        /// <summary>queue-push FILE.json: inserts (or updates) the file's app_queue row (AdoQueueDao.Push).</summary>
        [Job("queue-push")]
        static int QueuePush(string[] args)
        {
            using (var dao = new AdoQueueDao(Program.Connection())) return Print(dao.Push(Read<QueueRow>(args[0])).Id);
        }

        /// <summary>queue-list STATO DESTINATARIO: the rows with the status (Waiting, Accepted, Processed, Deleted) for the receiver.</summary>
        [Job("queue-list")]
        static int QueueList(string[] args)
        {
            using (var dao = new AdoQueueDao(Program.Connection()))
                return Print(dao.GetList((PrescriptionStatus)Enum.Parse(typeof(PrescriptionStatus), args[0]), new IdMwUser(args[1])));
        }

        /// <summary>queue-status ID STATO: changes the row's status (Update of "Status") and prints the status read.</summary>
        [Job("queue-status")]
        static int QueueStatus(string[] args)
        {
            using (var dao = new AdoQueueDao(Program.Connection()))
            {
                dao.Update(new QueueRow { Id = args[0], Status = (PrescriptionStatus)Enum.Parse(typeof(PrescriptionStatus), args[1]) }, "Status");
                return Print(dao.GetPrescriptionStatus(args[0]).ToString());
            }
        }

        /// <summary>queue-printed ID: marks the row as printed (Update of "Printed") and prints the flag read.</summary>
        [Job("queue-printed")]
        static int QueuePrinted(string[] args)
        {
            using (var dao = new AdoQueueDao(Program.Connection()))
            {
                dao.Update(new QueueRow { Id = args[0], Printed = true }, "Printed");
                return Print(dao.GetPrescriptionPrintedStatus(args[0]).ToString());
            }
        }

        // ---- outgoing queue (app_queue_c, response_history) ----

        /// <summary>queue-checkdb: creates the missing queue tables (QueueConsumerDao.CheckDb) and the messages (MwMessagesManager.CreateIfNotExists).</summary>
        [Job("queue-checkdb")]
        static int QueueCheckDb(string[] args)
        {
            using (var dao = new QueueConsumerDao(Program.Connection())) dao.CheckDb();
            using (var m = new MwMessagesManager(Program.Connection())) m.CreateIfNotExists();
            return Print("ok");
        }

        /// <summary>outqueue-put FILE.json USERID: queues an outgoing message (QueueConsumerDao.Create), prints the id.</summary>
        [Job("outqueue-put")]
        static int OutQueuePut(string[] args)
        {
            var e = Read<QueueEntry>(args[0]);
            e.UserIdMw = new IdMwUser(args[1]);
            using (var dao = new QueueConsumerDao(Program.Connection())) return Print(dao.Create(e).Id);
        }

        /// <summary>outqueue-next USERID [STATO]: the user's messages to send in the status (N by default), in insertion order.</summary>
        [Job("outqueue-next")]
        static int OutQueueNext(string[] args)
        {
            using (var dao = new QueueConsumerDao(Program.Connection()))
                return Print(dao.Get(null, new List<string> { args.Length > 1 ? args[1] : "N" }, null, new List<IdMwUser> { new IdMwUser(args[0]) }, null, new List<string> { "date_ins" }, null, null));
        }

        /// <summary>outqueue-response ID STATO RISPOSTA: records the response (Update and UpdateHistory), prints the history.</summary>
        [Job("outqueue-response")]
        static int OutQueueResponse(string[] args)
        {
            using (var dao = new QueueConsumerDao(Program.Connection()))
            {
                var e = dao.Get(args[0]);
                if (e == null) { Console.WriteLine("nessun messaggio in uscita con id " + args[0]); return 1; }
                e.Status = args[1]; e.Response = args[2]; e.DateUpd = e.DateSend = DateTime.Now;
                dao.Update(e);
                dao.UpdateHistory(e);
                return Print(dao.GetRHEntry(args[0]));
            }
        }

        // ---- sync queue (sync_queue) ----

        /// <summary>sync-put FILE.json: inserts or updates the sync_queue row (SyncQueueDao.Put).</summary>
        [Job("sync-put")]
        static int SyncPut(string[] args)
        {
            using (var dao = new SyncQueueDao(Program.Connection())) return Print(dao.Put(Read<SyncQueue>(args[0])).Id);
        }

        /// <summary>sync-pop USERID: takes (and locks, status P) the user's next free patient row (SyncQueueDao.Pop).</summary>
        [Job("sync-pop")]
        static int SyncPop(string[] args)
        {
            using (var dao = new SyncQueueDao(Program.Connection())) return Print(dao.Pop(new IdMwUser(args[0])));
        }

        /// <summary>sync-list USERID: the user's sync_queue rows.</summary>
        [Job("sync-list")]
        static int SyncList(string[] args)
        {
            using (var dao = new SyncQueueDao(Program.Connection())) return Print(dao.GetList(new IdMwUser(args[0])));
        }

        // ---- sync load tests (SyncTuningDao, separate tuning database) ----

        /// <summary>The load-test database: BACKEND_DB_TUNING (or the "tuning" setting), otherwise backend_tuning.</summary>
        static SyncTuningDao Tuning() => new SyncTuningDao(Program.Connection(Program.Setting("tuning") ?? "backend_tuning"));

        /// <summary>sync-tuning-start UTENTI THREAD IP: new test session (SyncTuningDao.Insert), prints the test_id.</summary>
        [Job("sync-tuning-start")]
        static int SyncTuningStart(string[] args)
        {
            using (var dao = Tuning())
                return Print(dao.Insert(new SyncTuningTest { DateStart = DateTime.Now, TotalUsers = int.Parse(args[0]), ConcurrentThreads = int.Parse(args[1]), IpPostazioneTest = args[2] }).ToString());
        }

        /// <summary>sync-tuning-user TEST_ID UTENTE.json PAZIENTI.json: the session's user and its patients' times (Insert), prints the patients stored.</summary>
        [Job("sync-tuning-user")]
        static int SyncTuningUserJob(string[] args)
        {
            int test = int.Parse(args[0]);
            var u = Read<SyncTuningUser>(args[1]);
            u.Test_id = test;
            u.DateStart = DateTime.Now;
            using (var dao = Tuning())
            {
                dao.Insert(u);
                foreach (var p in Read<List<SyncTuningPatient>>(args[2])) { p.Test_id = test; dao.Insert(p); }
                return Print(dao.GetPatientList(test, u.Userid));
            }
        }

        /// <summary>sync-tuning-end TEST_ID [USERID]: ends the user's test (UpdateUser_Date_end; unknown user = error) or the session (UpdateTest DateEnd).</summary>
        [Job("sync-tuning-end")]
        static int SyncTuningEnd(string[] args)
        {
            using (var dao = Tuning())
            {
                if (args.Length > 1) { dao.UpdateUser_Date_end(int.Parse(args[0]), args[1], DateTime.Now); return Print(dao.GetUser(int.Parse(args[0]), args[1])); }
                dao.UpdateTest(int.Parse(args[0]), "DateEnd", DateTime.Now);
                return Print(dao.GetTest(int.Parse(args[0])));
            }
        }

        /// <summary>sync-tuning-report [TEST_ID]: the sessions (GetTestList) or, per user of the session, min/max/mean times, service-db gaps, duration, sum and errors.</summary>
        [Job("sync-tuning-report")]
        static int SyncTuningReport(string[] args)
        {
            using (var dao = Tuning())
            {
                if (args.Length == 0) return Print(dao.GetTestList());
                int test = int.Parse(args[0]);
                Print(dao.GetTest(test));
                foreach (var u in dao.GetUserList(test))
                {
                    dao.GetTimeTestSession(test, u.Userid, out int minTkSrv, out int maxTkSrv, out int minTkDb, out int maxTkDb, out int minPtSrv, out int maxPtSrv, out int minPtDb, out int maxPtDb);
                    dao.GetAvgTimeTestSession(test, u.Userid, out int avgTkSrv, out int avgTkDb, out int avgPtSrv, out int avgPtDb);
                    dao.GetDiffTimeTestSession(test, u.Userid, out int minDiffTk, out int maxDiffTk, out int minDiffPt, out int maxDiffPt);
                    dao.GetTotalTimeForUserInTestSession(test, u.Userid, out string durata);
                    dao.GetSumOfTimeForUserInTestSession(test, u.Userid, out long somma);
                    Print(new
                    {
                        u.Userid, durata, somma, errori = dao.GetErrorsTestSession(test, u.Userid),
                        token_servizio = new { min = minTkSrv, max = maxTkSrv, media = avgTkSrv }, token_db = new { min = minTkDb, max = maxTkDb, media = avgTkDb },
                        paziente_servizio = new { min = minPtSrv, max = maxPtSrv, media = avgPtSrv }, paziente_db = new { min = minPtDb, max = maxPtDb, media = avgPtDb },
                        scarto_token = new { min = minDiffTk, max = maxDiffTk }, scarto_paziente = new { min = minDiffPt, max = maxDiffPt },
                    });
                }
                return 0;
            }
        }

        // ---- MilleBook and messages ----

        /// <summary>millebook USERID PAZIENTE TIPO [DATI]: saves (if given) and rereads the patient's data and its MD5 (MilleBookDao).</summary>
        [Job("millebook")]
        static int MilleBook(string[] args)
        {
            // The host program registers the "MilleHealthBook" log repository that MilleBookDao uses.
            Elvetia.Log.LoggerManager.AddToLogger("MilleHealthBook", new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            using (var dao = new MilleBookDao(Program.Connection()))
            {
                if (args.Length > 3) dao.StoreData(args[0], args[1], args[3], args[2]);
                return Print(new { dati = dao.GetPatientData(args[0], args[1], args[2]), md5 = dao.GetPatientMD5Data(args[0], args[1], args[2]) });
            }
        }

        /// <summary>mw-messages TIPO [REGIONE]: the type's active messages for the region (MwMessagesManager; creates the table if missing).</summary>
        [Job("mw-messages")]
        static int MwMessages(string[] args)
        {
            using (var m = new MwMessagesManager(Program.Connection()))
            {
                m.CreateIfNotExists();
                return Print(m.GetActiveMessage((MwMessagesManager.MsgType)Enum.Parse(typeof(MwMessagesManager.MsgType), args[0]), args.Length > 1 ? args[1] : null));
            }
        }

        // ---- INAIL and MilleNet ----

        /// <summary>inail [BELFIORE | --asl ISTAT | --nazione NOME]: the INAIL countries, or the code's, or the municipality's ASLs (InailDataManager).</summary>
        [Job("inail")]
        static int Inail(string[] args)
        {
            var m = new InailDataManager(Program.Connection());
            if (args.Length == 0) return Print(m.GetListNazioni());
            if (args[0] == "--asl") return Print(m.GetAslFromIstat(args[1]));
            if (args[0] == "--nazione") return Print(new { nazione = m.GetNazioneFromDescrizione(args[1]), cittadinanza = m.GetCittadinanzaFromDescrizione(args[1]) });
            return Print(m.GetNazioneFromBelfiore(args[0]));
        }

        /// <summary>backend UTENTE [--userid]: the user's back end (tax code or userid) from the MilleNet register of the configured database.</summary>
        [Job("backend")]
        static int BackEnd(string[] args)
        {
            var c = Program.Connection();
            string millenet = $"Server={c.HostName};Port={c.PortNumber};Database={c.DataBaseName};User Id={c.UserName};Password={c.UserPassword}";
            var cf = args.Length > 1 && args[1] == "--userid" ? false : true;
            Print(MilleBridgeUtility.GetBackEndParametersFromCf(args[0], cf, millenet));
            return Print(MilleBridgeUtility.GetBackEndParameters(JsonConvert.SerializeObject(new { FindOnMillenet = true, UserName = args[0], CodiceFiscale = cf ? args[0] : "" }), millenet));
        }
    }
}
