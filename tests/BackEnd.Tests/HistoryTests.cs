/*
 * Exercises the history adapters against the shared test database. Each test builds beans for one
 * fixed patient and doctor, saves them, reads them back, checks a few mapped fields and deletes
 * them through Db.Ciclo; families instead go through GetDbModel and MilleDbStorage. Pulisci runs
 * from both the constructor and Dispose, and xUnit makes a new instance for every test, so each
 * test starts and ends with no PZHIST patient rows and no FHIST families.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Beans;
using Beans.Interface;
using Beans.Schede;
using MilleBridge;
using MilleBridge.Adapter;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Descriptions, intolerances, allergies, PPIP, rehabilitation, geriatric sheet and family (004 adapters), as the example uses them.</summary>
    public class HistoryTests : IDisposable
    {
        /// <summary>
        /// Every bean uses this patient code, and Pulisci removes rows by its PZHIST prefix, so a
        /// new code must keep that prefix to be cleaned up.
        /// </summary>
        const string Paz = "PZHIST0000000000000001";
        static readonly IIdMw PazId = new IdMwPatient(Paz), Med = new IdMwUser("MEDHIST");
        /// <summary>
        /// Read-back dates are compared to this value for exact equality, so the stored columns
        /// must keep the time of day and not only the date.
        /// </summary>
        static readonly DateTime Giorno = new DateTime(2024, 3, 1, 9, 30, 0);

        public HistoryTests() { Pulisci(); }
        public void Dispose() { Pulisci(); }

        static void Pulisci()
        {
            // delstory is cleared by the same patient prefix as the data tables.
            foreach (var t in new[] { "cart_descriz", "cart_intoll", "cart_pazpbl", "cart_problemi", "cart_incent", "cart_virtual", "cart_riabil", "cart_gero_camp", "delstory" })
                Db.Exec($"DELETE FROM {t} WHERE codice LIKE 'PZHIST%'");
            Db.Exec("DELETE FROM famiglie WHERE cod_fam LIKE 'FHIST%'");
        }

        /// <summary>
        /// Fixes the doctor to Med and defaults to two deleted rows, one per item of the usual
        /// two-item list; Ppip passes 6 instead.
        /// </summary>
        static List<T> Ciclo<T>(List<T> voci, Func<List<T>, bool> store, Func<IEnumerable<T>> leggi, Func<List<T>, IIdMw, bool, int> cancella, int righe = 2) =>
            Db.Ciclo(voci, store, leggi, cancella, Med, righe);

        [Fact]
        public void Descriptions()
        {
            var a = new DescrizioniAdpater(Db.Params());
            Func<string, SOVP> d = id => new SOVP { Id = id, IdPazienteMw = PazId, IdMedico = Med, Tipo = SOVPType.Valutazione, Descrizione = "stabile", DataOpen = Giorno };
            // The second argument of Store is true in every test here, and a.Delete fits the
            // delegate as (items, doctor, flag) returning a row count.
            var l = Ciclo(new List<SOVP> { d("D1"), d("D2") }, x => a.Store(x, true), () => a.GetDescrizioniByPatient(Paz, null, null), a.Delete);
            Assert.Equal(SOVPType.Valutazione, l[0].Tipo);
            Assert.Equal(Giorno, l[0].DataOpen);
            // Runs after Ciclo has deleted both items, so the lookup by id finds nothing and must
            // give null rather than throw.
            Assert.Null(a.GetDescrizioneByID("D1", ""));
        }

        [Fact]
        public void Intolerances()
        {
            var a = new IntolleranzeAdapter(Db.Params());
            Func<string, Intolleranza> i = id => new Intolleranza(TipoCodice.PROBLEMA) { Id = id, IdPazienteMw = PazId, IdMedico = Med, Codice = "LATT", Descrizione = "LATTOSIO", Reazione = "gonfiore", DataRegistrazione = Giorno };
            var l = Ciclo(new List<Intolleranza> { i("I1"), i("I2") }, x => a.Store(x, true), () => a.GetIntolleranzeByPatient(Paz, null, false, false), a.Delete);
            Assert.Equal("gonfiore", l[0].Reazione);
            // Rilevante is never set on the built beans, so this true comes from what the adapter
            // or the bean gives on read.
            Assert.True(l[0].Rilevante);
            Assert.Null(a.GetIntolleranzaByID("NOID", Paz));
        }

        [Fact]
        public void Allergies()
        {
            var a = new AllergiaAdapter(Db.Params());
            // IdProblemaMw reuses the item id, and ProblemiAggregati is an empty list rather than
            // null.
            Func<string, string, Allergia> al = (id, icd9) => new Allergia(TipoCodice.Interno) { Id = id, IdPaziente = Paz, IdProblemaMw = id, IdMedico = Med, Icd9 = icd9, Descrizione = "ALLERGIA", ProblemiAggregati = new List<StoriaClinica>() };
            var l = Ciclo(new List<Allergia> { al("L1", "995.3"), al("L2", "V14.0") }, x => a.Store(x, true), () => a.GetAllergieByPatient(Paz, null, false, true), a.Delete);
            Assert.Equal("995.3", l[0].Icd9);
            // a problem without an allergy code is not read as an allergy
            var ipertensione = new List<Allergia> { al("L3", "401.9") };
            // The problem is saved, yet the read below must still return nothing.
            Assert.True(a.Store(ipertensione, true));
            Assert.Empty(a.GetAllergieByPatient(Paz, null, false, true));
        }

        [Fact]
        public void Ppip()
        {
            var a = new PpipPrescrAdapter(Db.Params());
            Func<string, PPIP> p = id => new PPIP { Id = id, IdPaziente = PazId, IdMedico = Med, IdPrestazioneOvisita = "ECG", Descrizione = "ELETTROCARDIOGRAMMA", Prezzo = "11.50", Stato = "OK", Esecutore = "MEDHIST", DataEffettuazione = Giorno, DataAggiornamento = Giorno };
            // Six rows deleted for two prescriptions, so the delete is expected to remove three
            // rows per item.
            var l = Ciclo(new List<PPIP> { p("P1"), p("P2") }, x => a.Insert(x, true), () => a.GetPpipByPatient(Paz, null, null, null, null, null), a.Delete, 6);
            // Prezzo comes back as text and must equal 11.5 in value, whatever trailing zeros it
            // carries.
            Assert.Equal(11.5m, decimal.Parse(l[0].Prezzo));
            Assert.Equal("OK", l[0].Stato);
            Assert.Null(a.GetPpipByID(PazId, "NOID"));
        }

        [Fact]
        public void Rehabilitation()
        {
            var a = new RiabilitazioneAdapter(Db.Params());
            Func<string, Richiesta> r = id => new Richiesta { Id = id, IdPazienteMw = PazId, IdMedico = Med, Tipo = "PRE", CodiceRichiesta = "93.11", Descrizione = "RIEDUCAZIONE MOTORIA", Quantita = 10, DataRichiesta = Giorno };
            var l = Ciclo(new List<Richiesta> { r("R1"), r("R2") }, x => a.Store(x, true), () => a.GetRiabilitazioniByPatient(Paz, null), a.Delete);
            Assert.Equal(10, l[0].Quantita);
            // An empty id list gives null, not an empty result.
            Assert.Null(a.GetRiabilitazioneByIDS(new List<string>(), Paz));
        }

        [Fact]
        public void GeriatricSheet()
        {
            var a = new SchedaGerontologicaAdapter(Db.Params());
            Func<string, SchedaGerontologica> s = id => new SchedaGerontologica { Id = id, CodicePaziente = PazId, IdMedico = Med, DataCompilazione = Giorno, Peso = "70", Vista = true, Cadute = true };
            // Unlike the other readers here, this one takes the IIdMw patient rather than the
            // plain code.
            var l = Ciclo(new List<SchedaGerontologica> { s("G1"), s("G2") }, x => a.Store(x, true), () => a.GetSchedaGerontologicaByPatient(PazId, null, null), a.Delete);
            Assert.Equal("70", l[0].Peso);
            Assert.True(l[0].Vista);
            Assert.Null(a.GetSchedaGerontologicaByID("NOID", PazId));
        }

        [Fact]
        public void Family()
        {
            var a = new FamigliaAdapter(Db.Params());
            // GetDbModel fills this map of row lists keyed by type instead of writing; nothing
            // reaches the database until SaveMillewinBeans.
            var diz = new Dictionary<Type, IList>();
            foreach (var id in new[] { "FHIST1", "FHIST2" })
                a.GetDbModel(new Famiglia { Id = id, Info = "nucleo " + id }, Med, PazId, diz, false);
            var storage = new MilleDbStorage(Db.Params());
            // Two families give two saved rows, and the count the save returns is the check.
            Assert.Equal(2, storage.SaveMillewinBeans(diz.Values.Cast<object>().ToList(), DateTime.Now, DateTime.Now, false, true, true));
            Assert.Equal("nucleo FHIST1", a.GetFamigliaByID("FHIST1").Info);
            // Setting a head of family succeeds for a stored family; for an unknown family code
            // the update reports false.
            Assert.True(a.UpdateCapoFamiglia("FHIST1", Paz));
            Assert.False(a.UpdateCapoFamiglia("FHISTX", Paz));
            // One row deleted, after which the read by id returns null.
            Assert.Equal(1, storage.DeleteFamiglia("FHIST1", false));
            Assert.Null(a.GetFamigliaByID("FHIST1"));
        }

        [Fact]
        public void PpipPriceWithDotInItalianCulture()
        {
            // PpipPrescrAdapter.cs: in it-IT "11.50" was read with "." as thousands separator and stored as 1150
            var a = new PpipPrescrAdapter(Db.Params());
            // CurrentCulture is per-thread state; it is restored in finally so a failed assertion
            // cannot leave it-IT in place for the tests that run after this one.
            var cultura = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("it-IT");
                Assert.True(a.Insert(new List<PPIP> { new PPIP { Id = "P3", IdPaziente = PazId, IdMedico = Med, IdPrestazioneOvisita = "ECG", Descrizione = "ELETTROCARDIOGRAMMA", Prezzo = "11.50", DataEffettuazione = Giorno, DataAggiornamento = Giorno } }, true));
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }
            // Reads the stored column directly and parses it with the invariant culture, so the
            // check does not depend on how the adapter itself reads prices.
            Assert.Equal(11.5m, decimal.Parse(Db.Scalar($"SELECT euro FROM cart_incent WHERE codice = '{Paz}' AND rowid = 'P3'"), CultureInfo.InvariantCulture));
        }
    }
}
