/*
 * Runs the referral, attachment, certificate, concession, plan, register and advice adapters
 * against the test database for one fixed patient and doctor. Most tests go through Db.Ciclo via
 * the local wrapper, which feeds the patient code to each reader and checks store, read, delete
 * and a second delete that finds nothing. Pulisci runs before and after every test, removing the
 * patient's rows by exact code and the mille_testi row that Advice inserts. Registers also saves
 * through GetDbModel and MilleDbStorage, and ReferralsReadBackAreDeleted deletes beans as read
 * rather than as built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Referrals, attachments, certificates, concessions, plans, registers and advice through the 004 adapters, as the example uses them.</summary>
    public class ReferralsTests : IDisposable
    {
        /// <summary>
        /// Cleanup matches this code exactly, so every bean must carry it to be removed.
        /// </summary>
        const string Paz = "PZTESTREF0000000000001";
        static readonly IIdMw PazId = new IdMwPatient(Paz), Med = new IdMwUser("MEDTEST");
        static readonly DateTime Giorno = new DateTime(2024, 3, 1, 10, 30, 0);

        public ReferralsTests() { Pulisci(); }
        public void Dispose() { Pulisci(); }

        static void Pulisci()
        {
            foreach (var t in new[] { "cart_impegnative", "cart_righe_impegnative", "cart_immagini", "cart_certif", "cart_concessioni_pip", "cart_scadenze", "cart_consig", "delstory" })
                Db.Exec($"DELETE FROM {t} WHERE codice = '{Paz}'");
            // The text row Advice inserts is keyed by rowid, not by patient, so it is removed on
            // its own.
            Db.Exec("DELETE FROM mille_testi WHERE rowid = 'CGTEST1'");
        }

        /// <summary>
        /// Unlike the HistoryTests wrapper, the reader here takes the patient code, and the wrapper
        /// passes Paz to it.
        /// </summary>
        static List<T> Ciclo<T>(List<T> voci, Func<List<T>, bool> store, Func<string, IEnumerable<T>> leggi, Func<List<T>, IIdMw, bool, int> cancella, int cancellate = 2) =>
            Db.Ciclo(voci, store, () => leggi(Paz), cancella, Med, cancellate);

        /// <summary>
        /// Each referral carries two detail rows whose ids are the referral id plus 1 and 2, e.g.
        /// IMPTES1 gives IMPTES11 and IMPTES12; the constructor flag is the only difference between
        /// the referral Store refuses and the ones it accepts.
        /// </summary>
        static Impegnativa Imp(string id, bool registra) => new Impegnativa(registra)
        {
            Id = id, IdPazienteMw = PazId, IdMedico = Med, Data = Giorno.Date, TipoRicetta = TipoImpegnativa.Specialistica, NRE = "080A12345678901", Confezioni = 2,
            ListaIdDettagli = new List<RigaImpegnativa> { new RigaImpegnativa(true) { Id = id + "1", IdPrescrizione = "ACC1", PrescrizioneNumero = 1 }, new RigaImpegnativa(true) { Id = id + "2", IdPrescrizione = "ACC2", PrescrizioneNumero = 2 } },
        };

        [Fact]
        public void Referrals()
        {
            var a = new ImpegnativaAdapter(Db.Params());
            // A referral built with the flag false is refused: Store returns false rather than
            // throwing.
            Assert.False(a.Store(new List<Impegnativa> { Imp("IMPTES0", false) }, true));
            // Two rows deleted for two referrals, so their four detail rows are not counted in the
            // result of Delete.
            var l = Ciclo(new List<Impegnativa> { Imp("IMPTES1", true), Imp("IMPTES2", true) }, x => a.Store(x, true), p => a.GetImpegnativeByPatient(p, null), a.Delete);
            Assert.Equal(TipoImpegnativa.Specialistica, l[0].TipoRicetta);
            Assert.Equal("080A12345678901", l[0].NRE);
            // Detail ids are sorted before comparing, since the test does not rely on the order
            // they are read in.
            Assert.Equal(new[] { "ACC1", "ACC2" }, l[0].ListaIdDettagli.Select(r => r.IdPrescrizione).OrderBy(s => s));
            // A bean just read from the database reports Modified false.
            Assert.False(l[0].Modified);
            Assert.Null(a.GetImpegnativaByID("IMPTES9", Paz));
        }

        [Fact]
        public void Attachments()
        {
            var a = new AllegatiAdapter(Db.Params());
            Func<string, Allegato> al = id => new Allegato { Id = id, IdPazienteMw = PazId, IdMedico = Med, Tipo = TipoAllegato.Testo, NomeFile = "lettera.txt", Testo = "Caro collega", DataInserimento = Giorno };
            // AllegatiAdapter.Delete takes an IdMwUser, so the delegate casts; Med is built as an
            // IdMwUser, so the cast holds.
            var l = Ciclo(new List<Allegato> { al("AL1"), al("AL2") }, x => a.Store(x, true), p => a.GetAllegatiByPatient(p, null, null), (x, u, d) => a.Delete(x, (IdMwUser)u, d));
            Assert.Equal("Caro collega", l[0].Testo);
            Assert.Equal(Giorno, l[0].DataInserimento);
            var lungo = al("AL3");
            // A 9000-character text makes Store throw with the message checked below instead of
            // returning false.
            lungo.Testo = new string('x', 9000);
            Assert.Equal("Lunghezza eccessiva nel campo testo", Assert.ThrowsAny<Exception>(() => a.Store(new List<Allegato> { lungo }, true)).Message);
        }

        [Fact]
        public void Certificates()
        {
            var a = new CertificatoAdapter(Db.Params());
            Func<string, Certificato> ce = id => new Certificato { Id = id, IdPazienteMw = PazId, IdMedicoRichiedente = Med, CodiceCertificato = "MAL", Nome = "MALATTIA", DataRegistrazione = Giorno, GiorniDiPrognosi = 3, Ripetibile = false };
            var l = Ciclo(new List<Certificato> { ce("CE1"), ce("CE2") }, x => a.Store(x, true), p => a.GetCertificatiByPatient(p, null), a.Delete);
            Assert.Equal(3, l[0].GiorniDiPrognosi);
            Assert.Equal(Giorno, l[0].DataRegistrazione);
            Assert.Null(a.GetCertificatoByID("CE9", Paz));
        }

        [Fact]
        public void Concessions()
        {
            var a = new ConcessioniAdapter(Db.Params());
            // Ppip is given only an Id, and reading back must restore that Id from the stored row.
            Func<string, Concessione> co = id => new Concessione { Id = id, IdPazienteMw = PazId, IdMedico = Med, Ppip = new PrestIncentBase { Id = "INC01" }, NumeroAutorizzazione = "A1", Quantita = 4 };
            var l = Ciclo(new List<Concessione> { co("CO1"), co("CO2") }, x => a.Store(x, true), p => a.GetConcessioniByPatient(p, null), a.Delete);
            Assert.Equal("INC01", l[0].Ppip.Id);
            Assert.Null(a.GetConcessioneByID("CO9", Paz));
        }

        [Fact]
        public void TherapeuticPlans()
        {
            var a = new PianiTerapeuticiAdapter(Db.Params());
            Func<string, PianoTerapeutico> pt = id => new PianoTerapeutico { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceMinsan = "012345678", NumeroAutorizzazione = "PT1", DataFineAutorizzazione = new DateTime(2025, 1, 1) };
            // Four rows deleted for two plans, two per plan.
            var l = Ciclo(new List<PianoTerapeutico> { pt("PT1"), pt("PT2") }, x => a.Store(x, true), p => a.GetPianiByPatient(p, null), a.Delete, 4);
            Assert.Equal("012345678", l[0].CodiceMinsan);
            Assert.Null(a.GetPianoByID("PT9", Paz));
        }

        [Fact]
        public void Registers()
        {
            var a = new RegistriAdapter(Db.Params());
            Func<string, string, Registro> rg = (id, n) => new Registro { Id = id, IdPazienteMw = PazId, IdMedico = Med, NumeroRegistro = n, NumeroAutorizzazione = "R1" };
            var voci = new List<Registro> { rg("RG1", "0042"), rg("RG2", "0077") };
            // Stored here before Ciclo so the lookup by register number can run first; Ciclo is
            // then given a store that just returns true.
            Assert.True(a.Store(voci, true));
            // Register number 0042 finds only RG1, while a null number gives null rather than an
            // empty list.
            Assert.Equal("RG1", a.GetRegistroByCodiceRegistro("0042", Paz, null).Single().Id);
            Assert.Null(a.GetRegistroByCodiceRegistro(null, Paz, null));
            Ciclo(voci, x => true, p => a.GetRegistriByPatient(p, null), a.Delete);
            // saved through GetDbModel, as PazienteMwAdapter does
            var diz = new Dictionary<Type, System.Collections.IList>();
            // GetDbModel only fills diz; the single register is written by SaveMillewinBeans,
            // which reports one row.
            a.GetDbModel(rg("RG3", "0099"), diz);
            Assert.Equal(1, new MilleBridge.MilleDbStorage(Db.Params()).SaveMillewinBeans(diz.Values.Cast<object>().ToList(), DateTime.Now, DateTime.Now, false, true, true));
            Assert.Equal("0099", a.GetRegistriByPatient(Paz, null).Single().NumeroRegistro);
        }

        [Fact]
        public void Advice()
        {
            // The advice's Riferimento points at this row, and reading the advice fills Testo from
            // its rtf value.
            Db.Exec("INSERT INTO mille_testi (rowid, tipo, rtf) VALUES ('CGTEST1', 'G', 'Poco sale')");
            var a = new ConsigliPrescrAdapter(Db.Params());
            Func<string, Consiglio> cg = id => new Consiglio { Id = id, IdPazienteMw = PazId, IdMedico = Med, Descrizione = "DIETA", Riferimento = "CGTEST1", DataInizio = Giorno };
            var l = Ciclo(new List<Consiglio> { cg("CG1"), cg("CG2") }, x => a.Store(x, true), p => a.GetConsigliByPatient(p, null), a.Delete);
            Assert.Equal("Poco sale", l[0].Testo);
            // A null list gives -1, distinct from the 0 Ciclo expects when a delete finds nothing.
            Assert.Equal(-1, a.Delete(null, Med, false));
        }

        [Fact]
        public void ReferralsReadBackAreDeleted()
        {
            // ImpegnativaAdapter.cs: an unmodified (freshly read) referral had no header mapped, so Delete removed nothing
            var a = new ImpegnativaAdapter(Db.Params());
            Assert.True(a.Store(new List<Impegnativa> { Imp("IMPTES3", true) }, true));
            // These beans come straight from the reader with Modified false, unlike the built
            // lists the other tests delete.
            var letti = a.GetImpegnativeByPatient(Paz, null);
            Assert.False(letti.Single().Modified);
            // One row for the one referral, deleted with the flag false from beans that were never
            // modified.
            Assert.Equal(1, a.Delete(letti, Med, false));
            Assert.Empty(a.GetImpegnativeByPatient(Paz, null));
        }
    }
}
