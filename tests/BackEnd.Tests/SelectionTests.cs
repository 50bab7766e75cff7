/*
 * Seeds patients, users and queue rows whose keys begin with SLT or a fixed GUID prefix, then
 * checks which codes each selection returns from MilleDbStorage, PazienteNetworkAdapter and
 * AdoQueueDao. The patient tests call CleanPatients before seeding and in finally, and the queue
 * test runs its own delete the same way, so rows from a failed run don't change the counts.
 * Expected results follow from the seeded dates, owners, flags and ages, traced beside each check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.DBModel;
using MilleBridge.Queue;
using Newtonsoft.Json.Linq;
using SyncMLLibCommon;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Selections over sets: patients to sync since a release and conflicts before a put (MilleDbStorage),
    /// the AFT network patient search (PazienteNetworkAdapter), the prescription queue's look-ups, discards and counts (AdoQueueDao).
    /// </summary>
    public class SelectionTests
    {
        /// <summary>
        /// Both user ids start with SLT, so CleanPatients' LIKE 'SLT%' on users removes them
        /// together with SLTEXT1.
        /// </summary>
        const string Med = "SLTMED1", Inf = "SLTINF1";
        /// <summary>
        /// "SLTPAZ" plus the number zero-padded to 16 digits, e.g. P(1) = SLTPAZ0000000000000001.
        /// The fixed width also makes OrderBy on codes follow n.
        /// </summary>
        static string P(int n) => "SLTPAZ" + n.ToString().PadLeft(16, '0');   // 22 characters
        /// <summary>
        /// Cutoff for the sync selections: seeded times in May fall before it, those from 5 June on
        /// after it.
        /// </summary>
        static readonly DateTime Rilascio = new DateTime(2024, 6, 1);

        /// <summary>
        /// Rows keyed by patient code in cart_accert, autorizzazioni and nos_002 are deleted before
        /// the pazienti rows.
        /// </summary>
        static void CleanPatients() => Db.Exec(
            "DELETE FROM cart_accert WHERE codice LIKE 'SLTPAZ%'; DELETE FROM autorizzazioni WHERE codice LIKE 'SLTPAZ%'; DELETE FROM nos_002 WHERE codice LIKE 'SLTPAZ%';" +
            "DELETE FROM pazienti WHERE codice LIKE 'SLTPAZ%'; DELETE FROM gettoni WHERE info_id LIKE 'SLTPAZ%'; DELETE FROM users WHERE userid LIKE 'SLT%';" +
            "DELETE FROM users_accessi_pubblici WHERE userid LIKE 'SLT%'; DELETE FROM accessi_pubblici WHERE accesso_pubblico = 'SLTAFT'");

        [Fact]
        public void SyncSelectionSinceReleaseAndConflictsBeforePut()
        {
            // Seed: P(1) has accert A1 changed on 10 June and token SLTG1 released on 5 June, both
            // after Rilascio. P(2) has only an older token and P(3) none. P(4) belongs to SLTMED2
            // through nos_002, so it is never selected for Med.
            CleanPatients();
            // 1 changed after the release (token released after it too), 2 unchanged with an old token, 3 unchanged without tokens,
            // 4 another doctor's.
            Db.Exec($@"INSERT INTO pazienti (codice, cognome, nome, data_upd, time_last) VALUES ('{P(1)}', 'VERDI', 'LUCA', '2024-05-01', '2024-05-01'),
  ('{P(2)}', 'NERI', 'ANNA', '2024-05-01', '2024-05-01'), ('{P(3)}', 'BIANCHI', 'PIETRO', '2024-05-01', '2024-05-01'), ('{P(4)}', 'GIALLI', 'ELSA', '2024-06-15', '2024-06-15');
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{P(1)}', '{Med}', '2024-05-01', '2024-05-01'), ('{P(2)}', '{Med}', '2024-05-01', '2024-05-01'),
  ('{P(3)}', '{Med}', '2024-05-01', '2024-05-01'), ('{P(4)}', 'SLTMED2', '2024-06-15', '2024-06-15');
INSERT INTO cart_accert (codice, rowid, ac_des, data_upd, time_last) VALUES ('{P(1)}', 'A1', 'GLICEMIA', '2024-06-10', '2024-06-10'), ('{P(1)}', 'A2', 'EMOCROMO', '2024-05-01', '2024-05-01');
INSERT INTO gettoni (gettone_id, origine, tipo, info_id, time_rilascio) VALUES ('SLTG1', 'R', '2', '{P(1)}', '2024-06-05'), ('SLTG2', 'R', '2', '{P(2)}', '2024-05-02'),
  ('SLTG4', 'R', '2', '{P(4)}', '2024-06-15');");
            try
            {
                using (var db = new MilleDbStorage(Db.Params()))
                {
                    var all = new[] { P(1), P(2), P(3) };
                    // With true, only patients changed after Rilascio come back: P(1), through A1.
                    // With false, all three of Med's patients come back, with or without a token.
                    Assert.Equal(new[] { P(1) }, db.FindPatientToSyncByMaxTimeLast(Med, Rilascio, true));
                    Assert.Equal(all, db.FindPatientToSyncByMaxTimeLast(Med, Rilascio, false).OrderBy(c => c));
                    Assert.Equal(new[] { "VERDI" }, db.FindPatientsDetailToSyncByMaxTimeLast(Med, Rilascio, true).Select(p => p.cognome));
                    Assert.Equal(3, db.FindPatientsDetailToSyncByMaxTimeLast(Med, Rilascio, false).Count);
                    Assert.Equal(new[] { P(1) }, db.FindPatientToSyncServerByMaxTimeLast(Med, Rilascio, true));
                    Assert.Equal(all, db.FindPatientToSyncServerByMaxTimeLast(Med, Rilascio, false).OrderBy(c => c));
                    Assert.Equal(new[] { P(1) }, db.FindPatientDetailToSyncServerByMaxTimeLast(Med, Rilascio, true).Select(p => (string)p["codice"]));
                    // all the doctor's patients, also those without tokens (as FindPatientToSyncServerByMaxTimeLast)
                    Assert.Equal(all, db.FindPatientDetailToSyncServerByMaxTimeLast(Med, Rilascio, false).Select(p => (string)p["codice"]).OrderBy(c => c));
                    Assert.Equal(all, db.GetPatientsCodeToSync(Med).OrderBy(c => c));
                    // A cutoff of 1 July is later than every seeded time, so nothing counts as
                    // changed.
                    Assert.Empty(db.FindPatientToSyncByMaxTimeLast(Med, new DateTime(2024, 7, 1), true));
                    // An unknown doctor yields an empty result, not null or an error.
                    Assert.Empty(db.FindPatientToSyncServerByMaxTimeLast("SLTNONE", Rilascio, false));

                    // conflicts: the beans as PatientDo PUT reads them; A1 changed in the database after the release and is newer in the
                    // stream, A2 unchanged in the database, A9 not in the database
                    var obj = JObject.Parse(@"{ ""cart_accert"": ""[" +
                        $@"{{\""codice\"": \""{P(1)}\"", \""rowid\"": \""A1\"", \""time_last\"": \""2024-06-20T09:00:00\""}}, " +
                        $@"{{\""codice\"": \""{P(1)}\"", \""rowid\"": \""A2\"", \""time_last\"": \""2024-06-20T09:00:00\""}}, " +
                        $@"{{\""codice\"": \""{P(1)}\"", \""rowid\"": \""A9\"", \""time_last\"": \""2024-06-20T09:00:00\""}}]"" }}");
                    var beans = new List<object>();
                    new SyncEngine(Db.Params()).DeserializeDataToSync<cart_accert>(beans, obj);
                    // Only A1 conflicts: its database time (10 June) is after Rilascio and the
                    // stream's (20 June) is newer. A2's database time (1 May) is before Rilascio,
                    // and A9 has no database row.
                    var c = Assert.Single(db.FindPatientBeansConflicts(beans, Rilascio));
                    Assert.Equal("cart_accert", c.TableName);
                    Assert.Equal(new DateTime(2024, 6, 10), c.DbTimeLast);
                    Assert.Equal(new DateTime(2024, 6, 20, 9, 0, 0), c.AppTimeLast);
                    // PrepareBeans turns the same beans into DataRows, so both conflict checks see
                    // the same input.
                    var rows = db.PrepareBeans(new List<DataRow>(), ((List<cart_accert>)beans[0]).Cast<object>().ToList());
                    Assert.Single(db.FindPatientDataRowsConflicts(rows, Rilascio));
                    // With the cutoff moved to 15 June, A1's change on 10 June falls before it and
                    // no conflict remains.
                    Assert.Empty(db.FindPatientDataRowsConflicts(rows, new DateTime(2024, 6, 15)));
                }
            }
            finally { CleanPatients(); }
        }

        [Fact]
        public void NetworkSearchByNameAndTaxCodeMineAndOthers()
        {
            CleanPatients();
            // Med and Inf share network SLTAFT of type 2, and SLTEXT1 is outside it. Owners
            // through nos_002: P(1), P(2), P(3) and P(6) are Inf's, P(4) is Med's, P(5) is
            // SLTEXT1's. P(2) and P(4) have pa_convenzione P, P(3) is deceased, and only P(1) has
            // an active consenso_aft.
            Db.Exec($@"INSERT INTO users (userid, cognomeuser, nomeuser) VALUES ('{Med}', 'Rossi', 'Mario'), ('{Inf}', 'Bianchi', 'Anna'), ('SLTEXT1', 'Verdi', 'Carlo');
INSERT INTO users_accessi_pubblici VALUES ('{Med}', 'SLTAFT'), ('{Inf}', 'SLTAFT');
INSERT INTO accessi_pubblici VALUES ('SLTAFT', '2');
INSERT INTO pazienti (codice, cognome, nome, codice_fiscale, pa_convenzione, decesso, data_upd, time_last) VALUES
  ('{P(1)}', 'SLTROSSI', 'MARIO', 'SLTRSS50A01H501A', 'S', NULL, now(), now()), ('{P(2)}', 'SLTROSSI', 'LAURA', 'SLTRSS62B41H501B', 'P', NULL, now(), now()),
  ('{P(3)}', 'SLTROSSINI', 'PAOLO', 'SLTRSS40C01H501C', 'S', '2024-01-10', now(), now()), ('{P(4)}', 'SLTROSSI', 'MARCO', 'SLTRSS70D01H501D', 'P', NULL, now(), now()),
  ('{P(5)}', 'SLTROSSI', 'GINO', 'SLTRSS45E01H501E', 'S', NULL, now(), now()), ('{P(6)}', 'SLTROSSETTI', 'ANNA', 'SLTRSS66F41H501F', 'S', NULL, now(), now());
INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('{P(1)}', '{Inf}', now(), now()), ('{P(2)}', '{Inf}', now(), now()), ('{P(3)}', '{Inf}', now(), now()),
  ('{P(4)}', '{Med}', now(), now()), ('{P(5)}', 'SLTEXT1', now(), now()), ('{P(6)}', '{Inf}', now(), now());
INSERT INTO autorizzazioni (codice, tipo, attivata) VALUES ('{P(1)}', 'consenso_aft', '1');");
            try
            {
                var adapter = new PazienteNetworkAdapter(Db.Params());
                // codes sorts the returned codes so the assertions don't depend on query order.
                Func<List<PazienteNet>, string[]> codes = l => l.Select(p => p.Codice).OrderBy(c => c).ToArray();
                // others in the network: SSN and alive only, the patient of a doctor outside the network never
                var rete = adapter.SearchNetPatient(null, "sltross", false, Med);
                Assert.Equal(new[] { P(1), P(6) }, codes(rete));
                Assert.Equal(4, rete.Single(p => p.Codice == P(1)).Privacy);    // AFT consent given
                Assert.Equal(-1, rete.Single(p => p.Codice == P(6)).Privacy);   // network of type 2, no consent
                // Userid carries the owning doctor and IdMedicoRichiedente the caller.
                Assert.All(rete, p => { Assert.Equal(Inf, p.Userid); Assert.Equal(Med, p.IdMedicoRichiedente); });
                // mine: every one, also non-SSN and deceased (through the AFT query: privacy -1 there too)
                var miei = adapter.SearchNetPatient(null, "SLTROSS", true, Inf);
                Assert.Equal(new[] { P(1), P(2), P(3), P(6) }, codes(miei));
                Assert.Equal(-1, miei.Single(p => p.Codice == P(2)).Privacy);
                // The name prefix MAR narrows the surname matches to MARIO (P(1), Inf's) and MARCO
                // (P(4), Med's). The mine flag picks which of the two Med sees.
                Assert.Equal(new[] { P(4) }, codes(adapter.SearchNetPatient("MAR", "SLTROSSI", true, Med)));
                Assert.Equal(new[] { P(1) }, codes(adapter.SearchNetPatient("MAR", "SLTROSSI", false, Med)));
                // tax code: exact match only
                Assert.Equal(new[] { P(1) }, codes(adapter.SearchNetPatient("SLTRSS50A01H501A", false, Med)));
                // The tax-code overload keeps the mine flag: P(1) is Inf's, so Med's own search
                // finds nothing while Inf's finds it.
                Assert.Empty(adapter.SearchNetPatient("SLTRSS50A01H501A", true, Med));
                Assert.Equal(new[] { P(1) }, codes(adapter.SearchNetPatient("SLTRSS50A01H501A", true, Inf)));
                // A code one character shorter than P(1)'s matches nothing.
                Assert.Empty(adapter.SearchNetPatient("SLTRSS50A01H501", false, Med));
                // P(5)'s code matches exactly, but its doctor is outside the network.
                Assert.Empty(adapter.SearchNetPatient("SLTRSS45E01H501E", false, Med));
            }
            finally { CleanPatients(); }
        }

        [Fact]
        public void QueueFindDiscardAndCounts()
        {
            // A GUID missing its last hex digit. Row n appends n, so row 1 is ...000000000001 and
            // each row gets its own id.
            const string Id = "a1ec7e00-0000-4000-8000-00000000000";
            // id is cast to text because LIKE needs a string; the prefix limits the delete to this
            // test's rows.
            Action clean = () => Db.Exec($"DELETE FROM app_queue WHERE id::text LIKE 'a1ec7e00-%'");
            clean();
            // nre and iup arrive already quoted, or null, which becomes SQL NULL. Only row 5 gets
            // data_ext {"Delayed"}, and date_upd is now() minus the age interval. Inside the
            // interpolated string, {{}} yields the literal {} for data_int.
            Func<int, string, string, int, string, string, string, string, string, string> row = (n, from, to, status, nre, iup, project, version, age) =>
                $"('{Id}{n}', '{from}', '{to}', {status}, {nre ?? "NULL"}, {iup ?? "NULL"}, '{project}', '{version}', '{(n == 5 ? "{\"Delayed\"}" : "{}")}', '{{}}', false, now() - interval '{age}', now())";
            // Seeded rows: 1 is Inf to Med, status 0, DEMAT 2.1, 1 day old. 2 is status 0, SAR
            // 2.0, 40 days old. 3 is status 2, DEMAT, 40 days old. 4 is status 1, DEMAT, 40 days
            // old. 5 is Med to himself, status 1, 1 hour old. 6 is status 0, DEMAT dataset 1.0, 1
            // day old.
            Db.Exec("INSERT INTO app_queue (id, sender_id, receiver_id, status, nre, iup, project_name, dataset_version, data_ext, data_int, printed, date_upd, time_last) VALUES " +
                string.Join(", ",
                    row(1, Inf, Med, 0, "'SLTNRE1'", "'SLTIUP1'", "DEMAT", "2.1", "1 day"),
                    row(2, Inf, Med, 0, "'SLTNRE2'", null, "SAR", "2.0", "40 days"),
                    row(3, Inf, Med, 2, null, null, "DEMAT", "2.1", "40 days"),
                    row(4, Inf, Med, 1, null, null, "DEMAT", "2.1", "40 days"),
                    row(5, Med, Med, 1, null, null, "DEMAT", "2.1", "1 hour"),
                    row(6, Inf, Med, 0, null, "'SLTIUP6'", "DEMAT", "1.0", "1 day")));
            try
            {
                using (var dao = new AdoQueueDao(Db.Params()))
                {
                    Assert.Equal(Id + "1", dao.FindByNre("SLTNRE1").Id);
                    Assert.Equal("SAR", dao.FindByNre("SLTNRE2").ProjectName);
                    Assert.Equal(Id + "6", dao.FindByIup("SLTIUP6").Id);
                    Assert.Null(dao.FindByNre("SLTNONE"));
                    // An empty IUP throws ArgumentNullException instead of returning null as an
                    // unknown NRE does.
                    Assert.Throws<ArgumentNullException>(() => dao.FindByIup(""));

                    IdMwUser med = new IdMwUser(Med), inf = new IdMwUser(Inf);
                    // The counts fit the status column: Waiting matches rows 1, 2 and 6 (status 0)
                    // and Accepted matches rows 4 and 5 (status 1), all received by Med.
                    Assert.Equal(3, dao.GetWaitingPrescription(PrescriptionStatus.Waiting, med));
                    Assert.Equal(2, dao.GetWaitingPrescription(PrescriptionStatus.Accepted, med));
                    Assert.Equal(1, dao.GetWaitingPrescriptionFromSecretary(PrescriptionStatus.Accepted, med));
                    Assert.Equal(2, dao.GetWaitingPrescriptionFromReceiver(med));        // not row 6, dataset 1.0
                    // Row 5 is the only row whose sender is also its receiver.
                    Assert.Equal(1, dao.GetWaitingPrescriptionsSelfSubmitted(med));
                    // Counted by sender: Inf sent rows 1, 2 and 6 with status 0. Inf receives
                    // nothing, hence the 0 below.
                    Assert.Equal(3, dao.GetPendingPrescription(PrescriptionStatus.Waiting, inf));
                    Assert.Equal(0, dao.GetWaitingPrescription(PrescriptionStatus.Waiting, inf));

                    // left lists this test's remaining ids in order; they differ only in the last
                    // digit, so the order follows n.
                    Func<string[]> left = () => dao.FindAll().Select(r => r.Id).Where(i => i.StartsWith("a1ec7e00")).OrderBy(i => i).ToArray();
                    // An unknown id returns false, while a string that isn't a GUID throws
                    // FormatException.
                    Assert.False(dao.Discard(Id + "9"));
                    Assert.Throws<FormatException>(() => dao.Discard("non-un-guid"));
                    // Removes row 2 only: the one project other than DEMAT, and older than 30
                    // days.
                    dao.DiscardNoDematPrescriptions(30);
                    Assert.Equal(new[] { 1, 3, 4, 5, 6 }.Select(n => Id + n).ToArray(), left());
                    // Row 3 (status 2, 40 days) goes, while row 4 with status 1 stays although it
                    // is just as old.
                    dao.DiscardDematPrescriptions(30);                                    // status 2 or more only
                    Assert.Equal(new[] { 1, 4, 5, 6 }.Select(n => Id + n).ToArray(), left());
                    // The age-only discard takes row 4, the last row older than 30 days. Rows 1, 5
                    // and 6 are all younger.
                    dao.Discard(30);
                    Assert.Equal(new[] { 1, 5, 6 }.Select(n => Id + n).ToArray(), left());
                    // Discarding an existing id returns true and removes that row.
                    Assert.True(dao.Discard(Id + "1"));
                    Assert.Equal(new[] { 5, 6 }.Select(n => Id + n).ToArray(), left());
                }
            }
            finally { clean(); }
        }
    }
}
