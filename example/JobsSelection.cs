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
    /// Scelte su insiemi (issue 19): i pazienti da sincronizzare e i conflitti prima di un PUT (MilleDbStorage),
    /// la ricerca dei pazienti nella rete AFT (PazienteNetworkAdapter), la coda delle prescrizioni per NRE/IUP,
    /// le cancellazioni e i conteggi (AdoQueueDao).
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

        // ---- sincronizzazione: chi è cambiato dal rilascio, conflitti ----

        /// <summary>
        /// sync-selection MEDICO RILASCIO [DB]: i pazienti del medico da sincronizzare dal rilascio (solo i cambiati
        /// e tutti), dal lato client (time_last delle tabelle di MilleBridgeUtility.SyncOrderTables) e dal lato server
        /// (gettoni R di tipo 2), e GetPatientsCodeToSync.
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
        /// sync-conflicts FILE.json RILASCIO [DB]: le righe del file (JSON come lo dà PatientLoad) lette come fa
        /// PatientDo PUT (SyncEngine.DeserializeDataToSync), confrontate con il database prima di salvarle:
        /// FindPatientBeansConflicts e, sulle DataRow di PrepareBeans, FindPatientDataRowsConflicts.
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

        // ---- ricerca dei pazienti nella rete (AFT) ----

        /// <summary>
        /// net-search MEDICO COGNOME [NOME] | net-search MEDICO --cf CODICEFISCALE: PazienteNetworkAdapter.SearchNetPatient
        /// per nome e cognome (inizio, senza distinzione di maiuscole) o per codice fiscale (uguale), fra i pazienti del
        /// medico (onlyMine true) e fra quelli degli altri medici dei suoi gruppi users_accessi_pubblici (onlyMine false).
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

        // ---- coda delle prescrizioni (app_queue) ----

        static string Riga(QueueRow r) => r.Id + " stato " + r.Status + " nre " + (r.Nre ?? "-") + " iup " + (r.Iup ?? "-") + " " + r.ProjectName +
            " da " + r.SenderId + " a " + r.ReceiverId + " versione " + r.DataSetVersion + " date_upd " + Data(r.DateUpd) + (r.Printed ? " stampata" : "");

        /// <summary>queue-find nre|iup VALORE: la riga di app_queue con quel NRE (FindByNre) o IUP (FindByIup); nessuna: uscita 1.</summary>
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
        /// queue-discard ID | queue-discard --giorni N [demat|nodemat]: cancella la riga (Discard(id), stampa True/False)
        /// o le righe con date_upd fino a N giorni fa (Discard(N); demat: DiscardDematPrescriptions, solo DEMAT con stato
        /// 2 o più; nodemat: DiscardNoDematPrescriptions, solo non DEMAT); stampa le righe tolte e quante restano.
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
        /// queue-counts UTENTE: i conteggi della coda per l'utente: in attesa (GetWaitingPrescription, stato Waiting),
        /// in attesa mandate da altri (GetWaitingPrescriptionFromSecretary), da stampare mandate da altri
        /// (GetWaitingPrescriptionFromReceiver), rimandate a sé (GetWaitingPrescriptionsSelfSubmitted) e mandate
        /// dall'utente ancora in attesa (GetPendingPrescription).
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
