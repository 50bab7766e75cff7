/*
 * Exercises the data adapters against the test database for one fixed patient code and a fixed
 * doctor id. The constructor deletes that patient's rows from every clinical table and runs a
 * reference-data SQL script. Dispose deletes the patient rows again and then runs only the
 * script's DELETE lines. Most clinical tests go through Ciclo, which hands Db.Ciclo a store
 * function, a read for this patient and a delete. The remaining tests seed rows with SQL or check
 * reference lookups (municipalities, drugs, problems, exemptions, postcodes) against the script's
 * data.
 */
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
        /// <summary>
        /// Starts with PZTEST, the prefix that Pulisci's LIKE matches, so every row written for it,
        /// or for the other PZTEST codes used below, is removed.
        /// </summary>
        const string Paz = "PZTEST0000000000000001";
        static readonly IIdMw PazId = new IdMwPatient(Paz), Med = new IdMwUser("MEDTEST");

        /// <summary>
        /// Resolved next to the test binaries, so the script must be copied to the output under
        /// data/patient.
        /// </summary>
        static readonly string Riferimenti = Path.Combine(AppContext.BaseDirectory, "data", "patient", "riferimenti.sql");

        public PatientTests()
        {
            Pulisci();
            // Pulisci runs first, so the script's inserts start from a table free of leftover test
            // patient rows.
            Db.Exec(File.ReadAllText(Riferimenti));
        }

        public void Dispose()
        {
            Pulisci();
            // Only lines starting with DELETE are run, so the script must keep each delete on its
            // own line that starts with DELETE.
            Db.Exec(string.Join("\n", File.ReadLines(Riferimenti).Where(l => l.StartsWith("DELETE"))));
        }

        static void Pulisci()
        {
            // Each of these tables is filtered on codice, which holds the patient code.
            foreach (var t in new[] { "pazienti", "nos_002", "cart_profilo", "cart_virtual", "cart_terap", "cart_accert", "cart_mlocal", "cart_press", "cart_pazpbl", "cart_problemi", "cart_paz_ese", "cart_vaccini", "cart_visite", "autorizzazioni", "delstory" })
                Db.Exec($"DELETE FROM {t} WHERE codice LIKE 'PZTEST%'");
            Db.Exec("DELETE FROM famiglie WHERE cod_fam = 'FTEST1'");
        }

        /// <summary>
        /// A new object on every call, because tests change fields on it before storing.
        /// </summary>
        static Paziente NuovoPaziente() => new Paziente
        {
            IdMw = PazId, IDTitolare = Med, Cognome = "ZZTESTCOGNOME", Nome = "MARIO", CodiceFiscale = "ZZTMRA80A01H501Z",
            Sesso = Sesso.Maschio, DataNascita = new DateTime(1980, 1, 1), CodiceComuneNascita = "058091",
        };

        [Fact]
        public void PatientIsStoredFoundAndDeleted()
        {
            // The family must exist before the patient refers to it through FamigliaPaziente.
            Db.Exec("INSERT INTO famiglie (cod_fam, notafam) VALUES ('FTEST1', 'nucleo')");
            var a = new PazienteAdapter(Db.Params());
            var nuovo = NuovoPaziente();
            nuovo.FamigliaPaziente = new Famiglia { Id = "FTEST1" };
            // StorePatient returns a positive value when the row is written.
            Assert.True(a.StorePatient(nuovo, false, true) > 0);
            var p = a.GetPatientFromCF("ZZTMRA80A01H501Z");
            Assert.Equal(Paz, p.IdMw.IdStr);
            // The birthplace is stored by ISTAT code and comes back with its cadastral code as
            // well, taken from the reference tables.
            Assert.Equal("H501", p.CodiceCatastaleComuneNascita);
            Assert.Equal("ZZTESTCOGNOME", a.GetPatientFromId(Paz).Cognome);
            // A lowercase fragment of the surname finds the single patient.
            Assert.Single(new PazienteBaseAdapter(Db.Params()).SearchPatient(null, "zztestcog"));
            Assert.True(a.DeletePatient(Paz, true));
            Assert.Null(a.GetPatientFromId(Paz));
            // A second delete of the same patient returns false.
            Assert.False(a.DeletePatient(Paz, true));
            // nos_002 goes with the patient: the family is deleted and the patient can be stored again
            Assert.Null(new FamigliaAdapter(Db.Params()).GetFamigliaByID("FTEST1"));
            // Storing the same code again succeeds, so the delete also removed every row that
            // would have blocked it.
            Assert.True(a.StorePatient(NuovoPaziente(), false, true) > 0);
        }

        [Fact]
        public void FullPatientKeepsItsClinicalData()
        {
            var a = new PazienteMwAdapter(Db.Params());
            var p = new PazienteMW { IdMw = PazId, IDTitolare = Med, Cognome = "ZZTEST", Nome = "ANNA", Sesso = Sesso.Femmina,
                Terapie = new List<Terapia> { Terapia("T1") }, Pressioni = new List<MisurePressione> { Pressione("P1") } };
            Assert.Throws<NullReferenceException>(() => a.StorePatient(p, false, true));
            // The store below needs Medico set, as the throw above shows.
            p.Medico = new User { IdMw = new IdMwUser("MEDTEST") };
            Assert.True(a.StorePatient(p, false, true) > 0);
            var letto = a.GetPatientFromId(Paz);
            Assert.Equal("T1", letto.Terapie.Single().Id);
            // Blood pressure values are kept as strings.
            Assert.Equal("130", letto.Pressioni.Single().Massima);
            // the holder's patients active at a date: one revoked before it is left out
            Db.Exec($"UPDATE nos_002 SET pa_drevoca = '2020-01-01' WHERE codice = '{Paz}'");
            // A revocation date earlier than the query date leaves the patient out of the holder's
            // list.
            Assert.Empty(a.GetPatientFromIdUser("MEDTEST", new DateTime(2024, 1, 1)));
            // a patient without a profile row, then also without a holder (as sync or the host may leave one)
            Db.Exec($"DELETE FROM cart_profilo WHERE codice = '{Paz}'");
            // The clinical data still loads without a profile row, and again below with no holder.
            Assert.Equal("T1", a.GetPatientFromId(Paz).Terapie.Single().Id);
            Db.Exec($"UPDATE nos_002 SET pa_medi = NULL WHERE codice = '{Paz}'");
            Assert.Equal("T1", a.GetPatientFromId(Paz).Terapie.Single().Id);
        }

        static Terapia Terapia(string id) => new Terapia { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceMinsan = "012345678", Nome = "TACHIPIRINA", Quantita = 1, Fascia = "C" };
        static MisurePressione Pressione(string id) => new MisurePressione { Id = id, IdPazienteMw = PazId, IdMedico = Med, DataEsecuzione = new DateTime(2024, 3, 1), Massima = "130", Minima = "85" };

        /// <summary>
        /// Binds the fixed patient code to the read function and the test doctor to the delete,
        /// then hands everything to Db.Ciclo, which returns the list it read back.
        /// </summary>
        static List<T> Ciclo<T>(List<T> voci, Func<List<T>, bool> store, Func<string, IEnumerable<T>> leggi, Func<List<T>, IIdMw, bool, int> cancella) =>
            Db.Ciclo(voci, store, () => leggi(Paz), cancella, Med);

        [Fact]
        public void Therapies()
        {
            var a = new TerapiaAdapter(Db.Params());
            // The first item read back keeps the drug name stored.
            var l = Ciclo(new List<Terapia> { Terapia("T1"), Terapia("T2") }, x => a.Store(x, true), p => a.GetTerapieByPatient(p, null, null, false, false), a.Delete);
            Assert.Equal("TACHIPIRINA", l[0].Nome);
            // Delete returns -1 for a null list.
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
            conQuantita[0].MaxCiclo = 100;
            // The quantity of 2 is stored with the test as a second row in cart_mlocal.
            Assert.True(a.Store(conQuantita, true));
            // MaxCiclo set on the object comes back unchanged.
            Assert.Equal(100, a.GetAccertamenti(Paz, null, null, null, false, false, false).Single(x => x.Id == "A3").MaxCiclo);
            // The cart_mlocal row is linked to the test through ref_rowid = 'A3'.
            string riga = Db.Scalar($"SELECT rowid FROM cart_mlocal WHERE codice = '{Paz}' AND ref_rowid = 'A3'");
            // The delete count includes the linked cart_mlocal row, so it is 2 for one test.
            Assert.Equal(2, a.Delete(conQuantita, Med, true));   // the test and its cart_mlocal row
            // the history names the cart_mlocal row deleted, so sync removes it on the other side
            Assert.Equal(riga, Db.Scalar($"SELECT riga_id FROM delstory WHERE codice = '{Paz}' AND tabella = 'cart_mlocal'"));
        }

        [Fact]
        public void Measures()
        {
            var a = new MisureAdapter(Db.Params());
            Func<string, Altezza> alt = id => new Altezza { Id = id, IdPazienteMw = PazId, IdMedico = Med, DataEsecuzione = new DateTime(2024, 3, 1), Valore = "178" };
            // Height and blood sugar both go through MisureAdapter, each with its own store, read
            // and delete.
            Assert.Equal("178", Ciclo(new List<Altezza> { alt("H1"), alt("H2") }, x => a.Store(x, true), p => a.GetAltezzeByPatient(p, null, true), a.Delete)[0].Valore);
            Func<string, Glicemia> gli = id => new Glicemia { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceAccertamento = " 697", DataEsecuzione = new DateTime(2024, 3, 1), Risultato = "95" };
            Assert.Equal("95", Ciclo(new List<Glicemia> { gli("G1"), gli("G2") }, x => a.Store(x, true), p => a.GetGlicemieByPatient(p, null, true), a.Delete)[0].Risultato);
        }

        [Fact]
        public void BloodPressure()
        {
            var a = new PressioneAdapter(Db.Params());
            // The first item read back keeps the diastolic value "85".
            Assert.Equal("85", Ciclo(new List<MisurePressione> { Pressione("P1"), Pressione("P2") }, x => a.Store(x, true), p => a.GetPressioneByPatient(p, null, false), a.Delete)[0].Minima);
        }

        [Fact]
        public void Problems()
        {
            var a = new ProblemaPrescrAdapter(Db.Params());
            Func<string, Problema> pb = id => new Problema { Id = id, IdPaziente = Paz, IdPazienteMw = PazId, IdProblemaMw = id, IdMedico = Med, Icd9 = "401.9", Descrizione = "IPERTENSIONE", ProblemiAggregati = new List<StoriaClinica>() };
            // Problems are read through a list of patient ids instead of a single code.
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
            // Vaccinations are written with Insert, not Store.
            Assert.Equal("L1", Ciclo(new List<Vaccino> { va("V1"), va("V2") }, x => a.Insert(x, true), p => a.GetVaccinoByPatient(p, null, TipoEstrazioneVaccino.Tutti), a.Delete)[0].Lotto);
        }

        [Fact]
        public void Visits()
        {
            // A visit needs its patient row, so the patient is stored first.
            new PazienteAdapter(Db.Params()).StorePatient(NuovoPaziente(), false, true);
            var a = new VisitaAdapter(Db.Params());
            Func<string, Visita> vi = id => new Visita { Id = id, IdPaziente = PazId, IdMedico = Med, IdPrestazioneOvisita = "A", DataEffettuazione = new DateTime(2024, 3, 1, 10, 0, 0), Nota = "controllo" };
            var l = Ciclo(new List<Visita> { vi("W1"), vi("W2") }, x => a.Store(x, true), p => a.GetVisiteByPatient(null, p, null, null, null), a.Delete);
            Assert.Equal("A", l[0].IdPrestazioneOvisita);
            // The time of day stored with the visit comes back unchanged.
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), l[0].DataEffettuazione);
        }

        [Fact]
        public void Municipalities()
        {
            var a = new ComuniAdapter(Db.Params());
            Assert.Equal("ROMA", a.GetComuneFromCodiceIstat("058091").Nome);
            Assert.Equal("015146", a.GetComuneFromCodiceCatastale("F205").CodiceIstat);
            // A fragment from the middle of the name finds the municipality, ignoring case.
            Assert.Equal("NAPOLI", a.GetComuniFromDescrizione("apol", false).Single().Nome);
            Assert.Null(a.GetComuneFromCodiceIstat("999999"));
            // An unknown province gives an empty list, not null.
            Assert.Empty(a.GetComuniFromProvincia("RMA"));
            var storage = new MilleDbStorage(Db.Params());
            Assert.Equal("H501", AddressUtils.GetComune("058091", "ROMA", storage).CodiceCatastale);
            Assert.Equal("030", AddressUtils.GetCodiceRegione("MI", storage));
            // An unknown ISTAT code gives an empty cadastral code, not null.
            Assert.Equal("", AddressUtils.GetCodiceCatastale("999999", storage));
        }

        [Fact]
        public void Drugs()
        {
            var b = new FarmacoBaseAdapter(Db.Params()).GetFarmacoByMinsan("012345678");
            Assert.Equal("PARACETAMOLO", b.Principio_Attivo.Descrizione);
            var f = new FarmacoAdapter(Db.Params());
            // Names are matched from a lowercase prefix.
            Assert.Equal("CG", f.GetFarmacoByName("cardioaspirin", false).Single().CodiceFormaFarmaceutica);
            Assert.Equal("C0", f.GetFarmacoByMinsan("012345678").CodiceFormaFarmaceutica);
            // An unknown MINSAN code gives null.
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
            // The exemption code "031" maps to the number "0031".
            Assert.Equal("0031", e.GetEsenzioneFromCodice("031").Single().Numero);
            Assert.Equal("013", e.GetEsenzioneFromDescrizione("diabete", false).Single().Codice);
            Assert.Empty(e.GetEsenzioneFromCodice("ZZZ"));
        }

        [Fact]
        public void Postcodes()
        {
            var m = new CapManager(Db.Params());
            // Both postcodes of the city come back, in this order.
            Assert.Equal(new[] { "00100", "00118" }, m.GetCapList("roma").Select(c => c.Id));
            // Create returns how many postcodes it wrote.
            Assert.Equal(1, m.Create(new List<Cap> { new Cap("80121", "NAPOLI", "NA") { IdCap = 90011 } }));
            Assert.True(m.CapIsValid("napoli", "80121"));
            Assert.False(m.CapIsValid("roma", "20121"));
            // Removed here because the reference script's DELETE lines do not cover this id.
            Db.Exec("DELETE FROM tab_cap WHERE id_cap = 90011");
        }

        // AddressUtils.setCivicAndAddress: only the trailing civic number leaves the street
        // (old code: Replace removed the "20" inside the street name too).
        [Fact]
        public void StreetKeepsDigitsEqualToItsCivicNumber()
        {
            var indirizzo = new Indirizzo();
            // The street itself contains the same digits as the civic number; only the trailing
            // number, after the comma, is split off.
            AddressUtils.setCivicAndAddress(indirizzo, "", "VIA 20 SETTEMBRE, 20");
            Assert.Equal("VIA 20 SETTEMBRE", indirizzo.Via);
            Assert.Equal("20", indirizzo.Numero);
        }

        // AddressUtils.FillMissingData: a name lookup matches only municipalities (tipo "10"),
        // not a province row of the same name (old code: two rows, nothing filled in).
        [Fact]
        public void MunicipalityFilledByNameIgnoresProvinceRows()
        {
            // A province row (tipo '03') with the same name as the municipality; try/finally
            // removes it even when an assertion fails.
            Db.Exec("INSERT INTO comu_diz (code1, tipo, code2, code4, dbvdescr) VALUES ('ZZT058', '03', 'RM', '120', 'ROMA')");
            try
            {
                var comune = new Eu.Teltaza.MilleCommons.Beans.Comune { Nome = "Roma" };
                AddressUtils.FillMissingData(comune, new MilleDbStorage(Db.Params()));
                // Both codes come from the municipality row, tipo '10', not the province row
                // seeded above.
                Assert.Equal("058091", comune.CodiceIstat);
                Assert.Equal("H501", comune.CodiceCatastale);
            }
            finally { Db.Exec("DELETE FROM comu_diz WHERE code1 = 'ZZT058'"); }
        }

        // AbstractPatientAdapter.SetCartVirtual: the card expiry is written with '/' whatever the
        // culture's date separator, so IntegraVirtual reads it back (old code: "2030-06-30", lost).
        [Fact]
        public void CardExpiryIsKeptUnderAnotherDateSeparator()
        {
            var prima = System.Threading.Thread.CurrentThread.CurrentCulture;
            // A clone of the invariant culture whose date separator is '-', set on the current
            // thread.
            var cultura = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            cultura.DateTimeFormat.DateSeparator = "-";
            System.Threading.Thread.CurrentThread.CurrentCulture = cultura;
            // The finally block restores the thread's culture, because later tests on the same
            // thread would otherwise run with '-' as their date separator.
            try
            {
                var a = new PazienteAdapter(Db.Params());
                var p = NuovoPaziente();
                p.ScadenzaTesseraSantiaria = new DateTime(2030, 6, 30);
                Assert.True(a.StorePatient(p, false, true) > 0);
                // The expiry reads back as the same date even though it was stored under the '-'
                // separator.
                Assert.Equal(new DateTime(2030, 6, 30), a.GetPatientFromId(Paz).ScadenzaTesseraSantiaria);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = prima; }
        }

        [Fact]
        public void DrugsByEmptyCodeList()
        {
            // FarmacoAdapter.cs / FarmacoBaseAdapter.cs: an empty list gave "IN )" / "IN (  )" and threw
            Assert.Empty(new FarmacoAdapter(Db.Params()).GetFarmacoByMinsan(new List<string>()));
            Assert.Empty(new FarmacoBaseAdapter(Db.Params()).GetFarmacoByMinsan(new List<string>()));
        }

        [Fact]
        public void BloodPressureWithoutDoctorIsStored()
        {
            // PressioneAdapter.cs: a null IdMedico made Mappa return null, and Store crashed in LenghtChecker
            var a = new PressioneAdapter(Db.Params());
            var p = Pressione("P3");
            // No doctor on the measurement.
            p.IdMedico = null;
            Assert.True(a.Store(new List<MisurePressione> { p }, true));
            // The row is read straight from cart_press to show that it was written.
            Assert.Equal("85", Db.Scalar($"SELECT p_min FROM cart_press WHERE codice = '{Paz}' AND rowid = 'P3'"));
        }

        [Fact]
        public void HeightWithoutDoctorIsReadBack()
        {
            // MisureAdapter.MappaAltezza: a height stored with userid NULL threw when read, and hid the patient's other heights
            var a = new MisureAdapter(Db.Params());
            // The second height has no doctor, so its row is stored without one.
            Assert.True(a.Store(new List<Altezza> { new Altezza { Id = "H3", IdPazienteMw = PazId, IdMedico = Med, DataEsecuzione = new DateTime(2024, 3, 1), Valore = "178" },
                                                    new Altezza { Id = "H4", IdPazienteMw = PazId, DataEsecuzione = new DateTime(2024, 4, 1), Valore = "179" } }, true));
            var letti = a.GetAltezzeByPatient(Paz, null, true).OrderBy(h => h.Id).ToList();
            // Sorted by Id, so the height with a doctor comes first and the one without reads back
            // with a null doctor.
            Assert.Equal(new[] { "MEDTEST", null }, letti.Select(h => h.IdMedico?.IdStr));
        }

        /// <summary>
        /// Every vaccination built here carries the send code "INV1".
        /// </summary>
        static Vaccino Vacc(string id) => new Vaccino { Id = id, IdPazienteMw = PazId, IdMedico = Med, CodiceVaccino = "INFL", Nome = "ANTINFLUENZALE", DataEsecuzione = new DateTime(2023, 11, 10), CodiceInvio = "INV1" };

        /// <summary>VaccinoAdapter: the 47-character codice_inoculazione gave the send code with 26 trailing spaces, copied into IdEsterno.</summary>
        [Fact]
        public void VaccinationSendCodeComesBackTrimmed()
        {
            var a = new VaccinoAdapter(Db.Params());
            Assert.True(a.Insert(new List<Vaccino> { Vacc("V3") }, true));
            var v = a.GetVaccinoByID("V3", Paz);
            Assert.Equal("INV1", v.CodiceInvio);
            // IdEsterno reads back as the trimmed send code.
            Assert.Equal("INV1", v.IdEsterno);
        }

        /// <summary>VaccinoAdapter: saving a vaccination read with the 91-character layout rewrote it at 47 characters, losing pip, ISTAT, district...</summary>
        [Fact]
        public void VaccinationKeepsLongLayoutWhenSavedAgain()
        {
            var a = new VaccinoAdapter(Db.Params());
            Assert.True(a.Insert(new List<Vaccino> { Vacc("V4") }, true));
            // Sets the additional data, among them the PIP code and the ISTAT code of the
            // vaccination place.
            a.SetInformazioniAggiuntiveVaccino(Paz, "V4", "", "", "", "", "INV1", "", "PIP1", "058091", "", false);
            var v = a.GetVaccinoByID("V4", Paz);
            Assert.Equal("PIP1", v.CodicePip);
            v.Lotto = "L2";
            // Saving the object read back, with only the lot changed, must keep the additional
            // data set above.
            a.Insert(new List<Vaccino> { v }, false);
            v = a.GetVaccinoByID("V4", Paz);
            Assert.Equal("PIP1", v.CodicePip);
            Assert.Equal("058091", v.CodiceIstatLuogoVaccinazione);
        }

        /// <summary>VaccinoAdapter: saving rewrote vaccino_ext at 114 characters, erasing the accompanying person's fields.</summary>
        [Fact]
        public void VaccinationKeepsAccompanyingPersonWhenSavedAgain()
        {
            var a = new VaccinoAdapter(Db.Params());
            Assert.True(a.Insert(new List<Vaccino> { Vacc("V5") }, true));
            // Seeds vaccino_ext with 114 spaces followed by "1" and a 16-character tax code, so
            // only the fields past position 114 hold data.
            Db.Exec($"INSERT INTO cart_virtual (codice, rowid, virtual_id, virtual_sub_id, item_id, valore, data_upd, time_last) VALUES ('{Paz}', 'VX0005', 'vaccino', 'V5', 'vaccino_ext', '{new string(' ', 114)}1ZZTMRA80A01H501Z', '2000-01-01', '2000-01-01')");
            var v = a.GetVaccinoByID("V5", Paz);
            // The accompanying person's tax code is read from the tail of the seeded value.
            Assert.Equal("ZZTMRA80A01H501Z", v.AccompagnatoreCodiceFiscale);
            v.RecapitoEmail = "MARIO@ESEMPIO.IT";
            a.Insert(new List<Vaccino> { v }, false);
            string valore = Db.Scalar($"SELECT valore FROM cart_virtual WHERE codice = '{Paz}' AND rowid = 'VX0005'");
            Assert.Contains("MARIO@ESEMPIO.IT", valore);
            // After the object is saved again, the row holds the new email and still ends with the
            // original tail.
            Assert.EndsWith("1ZZTMRA80A01H501Z", valore);
        }

        // MilleDbStorage.LoadPatientInfo: a partial fiscal code must not return a prefix-matching patient;
        // an 11-digit provisional code that is stored as such is still found.
        [Fact]
        public void PatientInfoByFiscalCodeIsExact()
        {
            // Two patients: one with a 16-character tax code and one with an 11-digit code.
            Db.Exec(@"INSERT INTO pazienti (codice, cognome, nome, codice_fiscale, data_upd, time_last) VALUES ('PZTEST0000000000000091', 'ZZTESTUNO', 'MARIO', 'PZTCFA80A01H501U', now(), now()), ('PZTEST0000000000000092', 'ZZTESTDUE', 'LUCA', '98765432109', now(), now());
        INSERT INTO nos_002 (codice, pa_medi, data_upd, time_last) VALUES ('PZTEST0000000000000091', 'MEDTEST', now(), now()), ('PZTEST0000000000000092', 'MEDTEST', now(), now());");
            var db = new MilleDbStorage(Db.Params());
            Assert.Equal("PZTEST0000000000000091", db.LoadPatientInfo("PZTCFA80A01H501U").codice);
            // A prefix of a stored tax code finds nothing.
            Assert.Null(db.LoadPatientInfo("PZTCFA80"));
            // The 11-digit code is found by exact match.
            Assert.Equal("PZTEST0000000000000092", db.LoadPatientInfo("98765432109").codice);
        }
    }
}
