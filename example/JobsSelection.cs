using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.DBModel;
using MilleBridge.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyncMLLibCommon;

namespace BackEnd.Example
{
    /// <summary>
    /// Selections over sets: the patients to synchronize and the conflicts before a PUT (MilleDbStorage),
    /// the search for patients in the AFT network (PazienteNetworkAdapter), the prescription queue by NRE/IUP,
    /// its deletions and counts (AdoQueueDao).
    /// </summary>
    static class JobsSelection
    {
        static DateTime Quando(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

        static string Data(DateTime? d) => d?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";

        static void Lista(string titolo, IEnumerable<string> righe)
        {
            var r = righe.ToList();
            Console.WriteLine(titolo + ": " + r.Count);
            foreach (var x in r) Console.WriteLine("  " + x);
        }

        // ---- synchronization: who changed since the release, conflicts ----

        /// <summary>
        /// sync-selection MEDICO RILASCIO [DB]: the doctor's patients to synchronize since the release (changed only
        /// and all), client side (time_last of the MilleBridgeUtility.SyncOrderTables tables) and server side
        /// (R tokens of type 2), and GetPatientsCodeToSync.
        /// </summary>
        [Job("sync-selection")]
        static int SyncSelection(string[] args)
        {
            DateTime rilascio = Quando(args[1]);
            using (var db = new MilleDbStorage(Program.Connection(args.ElementAtOrDefault(2))))
            {
                Console.WriteLine("medico " + args[0] + ", rilascio " + Data(rilascio));
                foreach (bool soloCambiati in new[] { true, false })
                {
                    string quali = soloCambiati ? "cambiati" : "tutti";
                    Lista("client FindPatientToSyncByMaxTimeLast " + quali, db.FindPatientToSyncByMaxTimeLast(args[0], rilascio, soloCambiati));
                    Lista("client FindPatientsDetailToSyncByMaxTimeLast " + quali,
                        db.FindPatientsDetailToSyncByMaxTimeLast(args[0], rilascio, soloCambiati).Select(p => p.codice + " " + p.cognome + " " + p.nome));
                    Lista("server FindPatientToSyncServerByMaxTimeLast " + quali, db.FindPatientToSyncServerByMaxTimeLast(args[0], rilascio, soloCambiati));
                    Lista("server FindPatientDetailToSyncServerByMaxTimeLast " + quali,
                        db.FindPatientDetailToSyncServerByMaxTimeLast(args[0], rilascio, soloCambiati).Select(p => p["codice"] + " " + p["cognome"] + " " + p["nome"]));
                }
                Lista("GetPatientsCodeToSync", db.GetPatientsCodeToSync(args[0]));
            }
            return 0;
        }

        /// <summary>
        /// sync-conflicts FILE.json RILASCIO [DB]: the file's rows (JSON as PatientLoad gives it) read as
        /// PatientDo PUT does (SyncEngine.DeserializeDataToSync), compared with the database before saving them:
        /// FindPatientBeansConflicts and, on the DataRows of PrepareBeans, FindPatientDataRowsConflicts.
        /// </summary>
        [Job("sync-conflicts")]
        static int SyncConflicts(string[] args)
        {
            DateTime rilascio = Quando(args[1]);
            var engine = new SyncEngine(Program.Connection(args.ElementAtOrDefault(2)));
            JObject obj = JObject.Parse(File.ReadAllText(args[0]));
            var beans = new List<object>();
            foreach (var p in obj.Properties())
            {
                Type t = typeof(pazienti).Assembly.GetType("MilleBridge.DBModel." + p.Name)
                    ?? throw new ArgumentException("tabella sconosciuta: " + p.Name);
                typeof(SyncEngine).GetMethod("DeserializeDataToSync").MakeGenericMethod(t).Invoke(engine, new object[] { beans, obj });
            }
            var rows = engine.DbStorege.PrepareBeans(new List<DataRow>(), beans.SelectMany(l => ((System.Collections.IEnumerable)l).Cast<object>()).ToList());
            Console.WriteLine("rilascio " + Data(rilascio) + ", righe da salvare: " + rows.Count);
            foreach (var r in rows) Console.WriteLine("  " + r.Table.TableName + " " + r["codice"] + (r.Table.Columns.Contains("rowid") ? " " + r["rowid"] : "") + " time_last " + Data((DateTime?)(r["time_last"] as DateTime?)));
            Func<Conflict, string> riga = c => c.TableName + ": nel database " + Data(c.DbTimeLast) + ", in arrivo " + Data(c.AppTimeLast) + ", rilascio " + Data(c.TimeRilascio);
            Lista("FindPatientBeansConflicts", engine.DbStorege.FindPatientBeansConflicts(beans, rilascio).Select(riga));
            Lista("FindPatientDataRowsConflicts", engine.DbStorege.FindPatientDataRowsConflicts(rows, rilascio).Select(riga));
            return 0;
        }

        // ---- search for patients in the network (AFT) ----

        /// <summary>
        /// net-search MEDICO COGNOME [NOME] | net-search MEDICO --cf CODICEFISCALE: PazienteNetworkAdapter.SearchNetPatient
        /// by first name and surname (prefix, case-insensitive) or by tax code (exact), among the patients of the
        /// doctor (onlyMine true) and among those of the other doctors of their users_accessi_pubblici groups (onlyMine false).
        /// </summary>
        [Job("net-search")]
        static int NetSearch(string[] args)
        {
            var adapter = new PazienteNetworkAdapter(Program.Connection());
            bool perCf = args.ElementAtOrDefault(1) == "--cf";
            int trovati = 0;
            foreach (bool soloMiei in new[] { true, false })
            {
                List<PazienteNet> l = perCf ? adapter.SearchNetPatient(args[2], soloMiei, args[0])
                                            : adapter.SearchNetPatient(args.ElementAtOrDefault(2), args[1], soloMiei, args[0]);
                trovati += l.Count;
                Lista(soloMiei ? "onlyMine true (miei)" : "onlyMine false (rete)", l.OrderBy(p => p.Codice).Select(p =>
                    p.Codice + " " + p.Cognome + " " + p.Nome + " " + p.Codice_fiscale + " medico " + p.Userid + " (" + p.Cognomeuser + ")" +
                    " privacy " + p.Privacy + " convenzione " + p.TipoConvenzione + (p.DataDecesso != null ? " deceduto " + Data(p.DataDecesso) : "") +
                    (p.DataRevoca != null ? " revocato " + Data(p.DataRevoca) : "") + " richiedente " + p.IdMedicoRichiedente));
            }
            return trovati > 0 ? 0 : 1;
        }

        // ---- prescription queue (app_queue) ----

        static string Riga(QueueRow r) => r.Id + " stato " + r.Status + " nre " + (r.Nre ?? "-") + " iup " + (r.Iup ?? "-") + " " + r.ProjectName +
            " da " + r.SenderId + " a " + r.ReceiverId + " versione " + r.DataSetVersion + " date_upd " + Data(r.DateUpd) + (r.Printed ? " stampata" : "");

        /// <summary>queue-find nre|iup VALORE: the app_queue row with that NRE (FindByNre) or IUP (FindByIup); none: exit code 1.</summary>
        [Job("queue-find")]
        static int QueueFind(string[] args)
        {
            using (var dao = new AdoQueueDao(Program.Connection()))
            {
                QueueRow r = args[0] == "iup" ? dao.FindByIup(args[1]) : args[0] == "nre" ? dao.FindByNre(args[1])
                    : throw new ArgumentException("nre o iup, non " + args[0]);
                Console.WriteLine(r == null ? "nessuna riga con " + args[0] + " " + args[1] : Riga(r));
                return r == null ? 1 : 0;
            }
        }

        /// <summary>
        /// queue-discard ID | queue-discard --giorni N [demat|nodemat]: deletes the row (Discard(id), prints True/False)
        /// or the rows with date_upd up to N days ago (Discard(N); demat: DiscardDematPrescriptions, only DEMAT with status
        /// 2 or more; nodemat: DiscardNoDematPrescriptions, only non-DEMAT); prints the removed rows and how many remain.
        /// </summary>
        [Job("queue-discard")]
        static int QueueDiscard(string[] args)
        {
            using (var dao = new AdoQueueDao(Program.Connection()))
            {
                var prima = dao.FindAll();
                if (args[0] == "--giorni")
                {
                    int giorni = int.Parse(args[1]);
                    switch (args.ElementAtOrDefault(2))
                    {
                        case null: dao.Discard(giorni); Console.WriteLine("Discard(" + giorni + ")"); break;
                        case "demat": dao.DiscardDematPrescriptions(giorni); Console.WriteLine("DiscardDematPrescriptions(" + giorni + ")"); break;
                        case "nodemat": dao.DiscardNoDematPrescriptions(giorni); Console.WriteLine("DiscardNoDematPrescriptions(" + giorni + ")"); break;
                        default: throw new ArgumentException("demat o nodemat, non " + args[2]);
                    }
                }
                else
                    Console.WriteLine("Discard(" + args[0] + "): " + dao.Discard(args[0]));
                var dopo = new HashSet<string>(dao.FindAll().Select(r => r.Id));
                Lista("tolte", prima.Where(r => !dopo.Contains(r.Id)).Select(Riga));
                Console.WriteLine("restano: " + dopo.Count);
                return 0;
            }
        }

        /// <summary>
        /// queue-counts UTENTE: the user's queue counts: waiting (GetWaitingPrescription, status Waiting),
        /// waiting, sent by others (GetWaitingPrescriptionFromSecretary), to print, sent by others
        /// (GetWaitingPrescriptionFromReceiver), sent back to self (GetWaitingPrescriptionsSelfSubmitted) and sent
        /// by the user, still waiting (GetPendingPrescription).
        /// </summary>
        [Job("queue-counts")]
        static int QueueCounts(string[] args)
        {
            var u = new IdMwUser(args[0]);
            using (var dao = new AdoQueueDao(Program.Connection()))
            {
                Console.WriteLine("GetWaitingPrescription(Waiting): " + dao.GetWaitingPrescription(PrescriptionStatus.Waiting, u));
                Console.WriteLine("GetWaitingPrescription(Accepted): " + dao.GetWaitingPrescription(PrescriptionStatus.Accepted, u));
                Console.WriteLine("GetWaitingPrescriptionFromSecretary(Waiting): " + dao.GetWaitingPrescriptionFromSecretary(PrescriptionStatus.Waiting, u));
                Console.WriteLine("GetWaitingPrescriptionFromReceiver: " + dao.GetWaitingPrescriptionFromReceiver(u));
                Console.WriteLine("GetWaitingPrescriptionsSelfSubmitted: " + dao.GetWaitingPrescriptionsSelfSubmitted(u));
                Console.WriteLine("GetPendingPrescription(Waiting): " + dao.GetPendingPrescription(PrescriptionStatus.Waiting, u));
                return 0;
            }
        }
    }
}
