using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans;
using Beans.Interface;
using MilleBridge;
using MilleBridge.Adapter;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Patient, clinical record and reference tables through the 004 adapters, as the example uses them.</summary>
    public class PatientTests : IDisposable
    {
        const string Paz = "PZTEST0000000000000001";
        static readonly IIdMw PazId = new IdMwPatient(Paz), Med = new IdMwUser("MEDTEST");

        static readonly string Riferimenti = Path.Combine(AppContext.BaseDirectory, "data", "patient", "riferimenti.sql");

        public PatientTests()
        {
            Pulisci();
            Db.Exec(File.ReadAllText(Riferimenti));
        }

        public void Dispose()
        {
            Pulisci();
            Db.Exec(string.Join("\n", File.ReadLines(Riferimenti).Where(l => l.StartsWith("DELETE"))));
        }

        static void Pulisci()
        {
            foreach (var t in new[] { "pazienti", "nos_002", "cart_profilo", "cart_virtual", "cart_terap", "cart_accert", "cart_mlocal", "cart_press", "cart_pazpbl", "cart_problemi", "cart_paz_ese", "cart_vaccini", "cart_visite", "autorizzazioni", "delstory" })
                Db.Exec($"DELETE FROM {t} WHERE codice LIKE 'PZTEST%'");
            Db.Exec("DELETE FROM famiglie WHERE cod_fam = 'FTEST1'");
        }

        static Paziente NuovoPaziente() => new Paziente
        {
            IdMw = PazId, IDTitolare = Med, Cognome = "ZZTESTCOGNOME", Nome = "MARIO", CodiceFiscale = "ZZTMRA80A01H501Z",
            Sesso = Sesso.Maschio, DataNascita = new DateTime(1980, 1, 1), CodiceComuneNascita = "058091",
        };

        [Fact]
        public void PatientIsStoredFoundAndDeleted()
        {
            Db.Exec("INSERT INTO famiglie (cod_fam, notafam) VALUES ('FTEST1', 'nucleo')");
            var a = new PazienteAdapter(Db.Params());
            var nuovo = NuovoPaziente();
            nuovo.FamigliaPaziente = new Famiglia { Id = "FTEST1" };
            Assert.True(a.StorePatient(nuovo, false, true) > 0);
            var p = a.GetPatientFromCF("ZZTMRA80A01H501Z");
            Assert.Equal(Paz, p.IdMw.IdStr);
            Assert.Equal("H501", p.CodiceCatastaleComuneNascita);
            Assert.Equal("ZZTESTCOGNOME", a.GetPatientFromId(Paz).Cognome);
            Assert.Single(new PazienteBaseAdapter(Db.Params()).SearchPatient(null, "zztestcog"));
            Assert.True(a.DeletePatient(Paz, true));
            Assert.Null(a.GetPatientFromId(Paz));
            Assert.False(a.DeletePatient(Paz, true));
            // nos_002 goes with the patient: the family is deleted and the patient can be stored again
            Assert.Null(new FamigliaAdapter(Db.Params()).GetFamigliaByID("FTEST1"));
            Assert.True(a.StorePatient(NuovoPaziente(), false, true) > 0);
        }

        [Fact]
        public void FullPatientKeepsItsClinicalData()
        {
            var a = new PazienteMwAdapter(Db.Params());
            var p = new PazienteMW { IdMw = PazId, IDTitolare = Med, Cognome = "ZZTEST", Nome = "ANNA", Sesso = Sesso.Femmina,
                Terapie = new List<Terapia> { Terapia("T1") }, Pressioni = new List<MisurePressione> { Pressione("P1") } };
            Assert.Throws<NullReferenceException>(() => a.StorePatient(p, false, true));
            p.Medico = new User { IdMw = new IdMwUser("MEDTEST") };
            Assert.True(a.StorePatient(p, false, true) > 0);
            var letto = a.GetPatientFromId(Paz);
            Assert.Equal("T1", letto.Terapie.Single().Id);
            Assert.Equal("130", letto.Pressioni.Single().Massima);
        }

        static Terapia Terapia(string id) => new Terapia { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceMinsan = "012345678", Nome = "TACHIPIRINA", Quantita = 1, Fascia = "C" };
        static MisurePressione Pressione(string id) => new MisurePressione { Id = id, IdPazienteMw = PazId, IdMedico = Med, DataEsecuzione = new DateTime(2024, 3, 1), Massima = "130", Minima = "85" };

        static List<T> Ciclo<T>(List<T> voci, Func<List<T>, bool> store, Func<string, IEnumerable<T>> leggi, Func<List<T>, IIdMw, bool, int> cancella) =>
            Db.Ciclo(voci, store, () => leggi(Paz), cancella, Med);

        [Fact]
        public void Therapies()
        {
            var a = new TerapiaAdapter(Db.Params());
            var l = Ciclo(new List<Terapia> { Terapia("T1"), Terapia("T2") }, x => a.Store(x, true), p => a.GetTerapieByPatient(p, null, null, false, false), a.Delete);
            Assert.Equal("TACHIPIRINA", l[0].Nome);
            Assert.Equal(-1, a.Delete(null, Med, false));
        }

        [Fact]
        public void Tests()
        {
            var a = new AccertamentoPrescrAdapter(Db.Params());
            Func<string, Accertamento> acc = id => new Accertamento { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceAccertamento = "ACT002", Nome = "COLESTEROLO", DataRichiesta = new DateTime(2024, 3, 1), Risultato = "180" };
            var l = Ciclo(new List<Accertamento> { acc("A1"), acc("A2") }, x => a.Store(x, true), p => a.GetAccertamenti(p, null, null, null, false, false, false), a.Delete);
            Assert.Equal("180", l[0].Risultato);
            var conQuantita = new List<Accertamento> { acc("A3") };
            conQuantita[0].Quantita = 2;
            Assert.True(a.Store(conQuantita, true));
            string riga = Db.Scalar($"SELECT rowid FROM cart_mlocal WHERE codice = '{Paz}' AND ref_rowid = 'A3'");
            Assert.Equal(2, a.Delete(conQuantita, Med, true));   // the test and its cart_mlocal row
            // the history names the cart_mlocal row deleted, so sync removes it on the other side
            Assert.Equal(riga, Db.Scalar($"SELECT riga_id FROM delstory WHERE codice = '{Paz}' AND tabella = 'cart_mlocal'"));
        }

        [Fact]
        public void Measures()
        {
            var a = new MisureAdapter(Db.Params());
            Func<string, Altezza> alt = id => new Altezza { Id = id, IdPazienteMw = PazId, IdMedico = Med, DataEsecuzione = new DateTime(2024, 3, 1), Valore = "178" };
            Assert.Equal("178", Ciclo(new List<Altezza> { alt("H1"), alt("H2") }, x => a.Store(x, true), p => a.GetAltezzeByPatient(p, null, true), a.Delete)[0].Valore);
            Func<string, Glicemia> gli = id => new Glicemia { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceAccertamento = " 697", DataEsecuzione = new DateTime(2024, 3, 1), Risultato = "95" };
            Assert.Equal("95", Ciclo(new List<Glicemia> { gli("G1"), gli("G2") }, x => a.Store(x, true), p => a.GetGlicemieByPatient(p, null, true), a.Delete)[0].Risultato);
        }

        [Fact]
        public void BloodPressure()
        {
            var a = new PressioneAdapter(Db.Params());
            Assert.Equal("85", Ciclo(new List<MisurePressione> { Pressione("P1"), Pressione("P2") }, x => a.Store(x, true), p => a.GetPressioneByPatient(p, null, false), a.Delete)[0].Minima);
        }

        [Fact]
        public void Problems()
        {
            var a = new ProblemaPrescrAdapter(Db.Params());
            Func<string, Problema> pb = id => new Problema { Id = id, IdPaziente = Paz, IdPazienteMw = PazId, IdProblemaMw = id, IdMedico = Med, Icd9 = "401.9", Descrizione = "IPERTENSIONE", ProblemiAggregati = new List<StoriaClinica>() };
            var l = Ciclo(new List<Problema> { pb("B1"), pb("B2") }, x => a.Store(x, true), p => a.GetProblemiByPatient(false, new List<IIdMw> { PazId }, null, false, false, false, false, null, null), a.Delete);
            Assert.Equal("401.9", l[0].Icd9);
        }

        [Fact]
        public void Exemptions()
        {
            var a = new EsenzioniPrescrAdapter(Db.Params());
            Func<string, Esenzione> es = id => new Esenzione { Id = id, IdPazienteMw = PazId, IdMedico = Med, Codice = "031", Nome = "IPERTENSIONE", DataRilascio = new DateTime(2021, 1, 15) };
            Assert.Equal("031", Ciclo(new List<Esenzione> { es("E1"), es("E2") }, x => a.Store(x, true), p => a.GetEsenzioniByPatient(p, null, false, false), a.Delete)[0].Codice);
        }

        [Fact]
        public void Vaccinations()
        {
            var a = new VaccinoAdapter(Db.Params());
            Func<string, Vaccino> va = id => new Vaccino { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceVaccino = "INFL", Nome = "ANTINFLUENZALE", Lotto = "L1", DataEsecuzione = new DateTime(2023, 11, 10) };
            Assert.Equal("L1", Ciclo(new List<Vaccino> { va("V1"), va("V2") }, x => a.Insert(x, true), p => a.GetVaccinoByPatient(p, null, TipoEstrazioneVaccino.Tutti), a.Delete)[0].Lotto);
        }

        [Fact]
        public void Visits()
        {
            new PazienteAdapter(Db.Params()).StorePatient(NuovoPaziente(), false, true);
            var a = new VisitaAdapter(Db.Params());
            Func<string, Visita> vi = id => new Visita { Id = id, IdPaziente = PazId, IdMedico = Med, IdPrestazioneOvisita = "A", DataEffettuazione = new DateTime(2024, 3, 1, 10, 0, 0), Nota = "controllo" };
            var l = Ciclo(new List<Visita> { vi("W1"), vi("W2") }, x => a.Store(x, true), p => a.GetVisiteByPatient(null, p, null, null, null), a.Delete);
            Assert.Equal("A", l[0].IdPrestazioneOvisita);
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), l[0].DataEffettuazione);
        }

        [Fact]
        public void Municipalities()
        {
            var a = new ComuniAdapter(Db.Params());
            Assert.Equal("ROMA", a.GetComuneFromCodiceIstat("058091").Nome);
            Assert.Equal("015146", a.GetComuneFromCodiceCatastale("F205").CodiceIstat);
            Assert.Equal("NAPOLI", a.GetComuniFromDescrizione("apol", false).Single().Nome);
            Assert.Null(a.GetComuneFromCodiceIstat("999999"));
            Assert.Empty(a.GetComuniFromProvincia("RMA"));
            var storage = new MilleDbStorage(Db.Params());
            Assert.Equal("H501", AddressUtils.GetComune("058091", "ROMA", storage).CodiceCatastale);
            Assert.Equal("030", AddressUtils.GetCodiceRegione("MI", storage));
            Assert.Equal("", AddressUtils.GetCodiceCatastale("999999", storage));
        }

        [Fact]
        public void Drugs()
        {
            var b = new FarmacoBaseAdapter(Db.Params()).GetFarmacoByMinsan("012345678");
            Assert.Equal("PARACETAMOLO", b.Principio_Attivo.Descrizione);
            var f = new FarmacoAdapter(Db.Params());
            Assert.Equal("CG", f.GetFarmacoByName("cardioaspirin", false).Single().CodiceFormaFarmaceutica);
            Assert.Equal("C0", f.GetFarmacoByMinsan("012345678").CodiceFormaFarmaceutica);
            Assert.Null(f.GetFarmacoByMinsan("000000000"));
        }

        [Fact]
        public void ReferenceProblemsTestsExemptions()
        {
            var p = new ProblemaBaseAdapter(Db.Params());
            Assert.Equal("CPT001", p.GetProblemByICD9("401.9").Single().Id);
            Assert.Equal("493.90", p.GetProblemByName("asma", false, false).Single().Icd9);
            Assert.Equal("ACT002", new AccertamentoAdapter(Db.Params()).GetAccertamentoByName("colesterolo", false, false).Single().Id);
            var e = new EsenzioniAdapter(Db.Params());
            Assert.Equal("0031", e.GetEsenzioneFromCodice("031").Single().Numero);
            Assert.Equal("013", e.GetEsenzioneFromDescrizione("diabete", false).Single().Codice);
            Assert.Empty(e.GetEsenzioneFromCodice("ZZZ"));
        }

        [Fact]
        public void Postcodes()
        {
            var m = new CapManager(Db.Params());
            Assert.Equal(new[] { "00100", "00118" }, m.GetCapList("roma").Select(c => c.Id));
            Assert.Equal(1, m.Create(new List<Cap> { new Cap("80121", "NAPOLI", "NA") { IdCap = 90011 } }));
            Assert.True(m.CapIsValid("napoli", "80121"));
            Assert.False(m.CapIsValid("roma", "20121"));
            Db.Exec("DELETE FROM tab_cap WHERE id_cap = 90011");
        }
    }
}
