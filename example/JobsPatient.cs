using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans;
using Beans.Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;
using MilleBridge.Adapter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackEnd.Example
{
    /// <summary>
    /// Patient, clinical record and reference tables (004, adapter). Beans are read from JSON:
    /// ids (IIdMw) are strings (7 characters user, 22 patient, otherwise generic),
    /// addresses and municipalities are Indirizzo and Comune.
    /// </summary>
    static class JobsPatient
    {
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter(), new IdConverter(), new Concreto<IAddress, Indirizzo>(), new Concreto<ICity, Comune>(), new Concreto<IPazienteBase, PazienteBase>() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        class IdConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(IIdMw).IsAssignableFrom(t);
            public override object ReadJson(JsonReader r, Type t, object v, JsonSerializer s)
            {
                var id = (string)r.Value;
                return id == null ? null : id.Length == IdMwUser.IdLength ? new IdMwUser(id) : id.Length == IdMwPatient.IdLength ? (IIdMw)new IdMwPatient(id) : new IdMwGeneric(id);
            }
            public override void WriteJson(JsonWriter w, object v, JsonSerializer s) => w.WriteValue(((IIdMw)v).IdStr);
        }

        class Concreto<I, C> : JsonConverter where C : I
        {
            public override bool CanConvert(Type t) => t == typeof(I);
            public override object ReadJson(JsonReader r, Type t, object v, JsonSerializer s) => s.Deserialize<C>(r);
            public override bool CanWrite => false;
            public override void WriteJson(JsonWriter w, object v, JsonSerializer s) => throw new NotSupportedException();
        }

        public static T Leggi<T>(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file), Json);

        public static int Stampa(object o)
        {
            Console.WriteLine(o == null ? "nessun risultato" : o as string ?? JsonConvert.SerializeObject(o, Json));
            return o == null ? 1 : 0;
        }

        // ---- Patient ----

        /// <summary>patient-put FILE.json: stores a new patient (PazienteAdapter.StorePatient), prints the result.</summary>
        [Job("patient-put")]
        static int PatientPut(string[] args) =>
            Stampa(new PazienteAdapter(Program.Connection()).StorePatient(Leggi<Paziente>(args[0]), false, true));

        /// <summary>patient-get CODICE_FISCALE|ID: the patient by tax code (16 characters) or by id.</summary>
        [Job("patient-get")]
        static int PatientGet(string[] args)
        {
            var a = new PazienteAdapter(Program.Connection());
            return Stampa(args[0].Length == 16 ? a.GetPatientFromCF(args[0]) : a.GetPatientFromId(args[0]));
        }

        /// <summary>patient-search COGNOME [NOME]: the patients with that surname (and name) prefix.</summary>
        [Job("patient-search")]
        static int PatientSearch(string[] args) =>
            Stampa(new PazienteBaseAdapter(Program.Connection()).SearchPatient(args.Length > 1 ? args[1] : null, args[0]));

        /// <summary>patient-del ID: deletes the patient (and the family).</summary>
        [Job("patient-del")]
        static int PatientDel(string[] args) =>
            Stampa(new PazienteAdapter(Program.Connection()).DeletePatient(args[0], true) ? "cancellato" : null);

        /// <summary>patient-full-put FILE.json: stores the full patient with the clinical data (PazienteMwAdapter).</summary>
        [Job("patient-full-put")]
        static int PatientFullPut(string[] args) =>
            Stampa(new PazienteMwAdapter(Program.Connection()).StorePatient(Leggi<PazienteMW>(args[0]), false, true));

        /// <summary>patient-full ID: the full patient with all the clinical data (PazienteMwAdapter).</summary>
        [Job("patient-full")]
        static int PatientFull(string[] args) =>
            Stampa(new PazienteMwAdapter(Program.Connection()).GetPatientFromId(args[0]));

        // ---- Clinical record: each job stores the file's entries, rereads them by patient, deletes them ----

        internal static int Voci<T>(List<T> voci, Func<List<T>, bool> store, Func<string, object> leggi, Func<List<T>, IIdMw, int> cancella, Func<T, IIdMw> paziente)
        {
            Console.WriteLine("salvate: " + store(voci));
            Stampa(leggi(paziente(voci[0]).IdStr));
            Console.WriteLine("cancellate: " + cancella(voci, null));
            return 0;
        }

        /// <summary>terapie FILE.json: therapies (TerapiaAdapter).</summary>
        [Job("terapie")]
        static int Terapie(string[] args)
        {
            var a = new TerapiaAdapter(Program.Connection());
            return Voci(Leggi<List<Terapia>>(args[0]), l => a.Store(l, true), p => a.GetTerapieByPatient(p, null, null, false, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>accertamenti FILE.json: tests (AccertamentoPrescrAdapter).</summary>
        [Job("accertamenti")]
        static int Accertamenti(string[] args)
        {
            var a = new AccertamentoPrescrAdapter(Program.Connection());
            return Voci(Leggi<List<Accertamento>>(args[0]), l => a.Store(l, true), p => a.GetAccertamenti(p, null, null, null, false, false, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>misure FILE.json: height, weight, BMI, glucose (MisureAdapter); the file has lists Altezza, Peso, BMI, Glicemia.</summary>
        [Job("misure")]
        static int Misure(string[] args)
        {
            var a = new MisureAdapter(Program.Connection());
            var j = JObject.Parse(File.ReadAllText(args[0]));
            Voci(j["Altezza"].ToObject<List<Altezza>>(JsonSerializer.Create(Json)), l => a.Store(l, true), p => a.GetAltezzeByPatient(p, null, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
            Voci(j["Peso"].ToObject<List<Peso>>(JsonSerializer.Create(Json)), l => a.Store(l, true), p => a.GetMisurePesoByPatient(p, null, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
            Voci(j["BMI"].ToObject<List<BMI>>(JsonSerializer.Create(Json)), l => a.Store(l, true), p => a.GetBmiByPatient(p, null, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
            return Voci(j["Glicemia"].ToObject<List<Glicemia>>(JsonSerializer.Create(Json)), l => a.Store(l, true), p => a.GetGlicemieByPatient(p, null, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>pressione FILE.json: blood pressure readings (PressioneAdapter).</summary>
        [Job("pressione")]
        static int Pressione(string[] args)
        {
            var a = new PressioneAdapter(Program.Connection());
            return Voci(Leggi<List<MisurePressione>>(args[0]), l => a.Store(l, true), p => a.GetPressioneByPatient(p, null, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>problemi FILE.json: problems (ProblemaPrescrAdapter).</summary>
        [Job("problemi")]
        static int Problemi(string[] args)
        {
            var a = new ProblemaPrescrAdapter(Program.Connection());
            return Voci(Leggi<List<Problema>>(args[0]), l => a.Store(l, true), p => a.GetProblemiByPatient(false, new List<IIdMw> { new IdMwPatient(p) }, null, false, false, false, false, null, null), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>esenzioni FILE.json: the patient's exemptions (EsenzioniPrescrAdapter).</summary>
        [Job("esenzioni")]
        static int Esenzioni(string[] args)
        {
            var a = new EsenzioniPrescrAdapter(Program.Connection());
            return Voci(Leggi<List<Esenzione>>(args[0]), l => a.Store(l, true), p => a.GetEsenzioniByPatient(p, null, false, false), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>vaccini FILE.json: vaccinations (VaccinoAdapter).</summary>
        [Job("vaccini")]
        static int Vaccini(string[] args)
        {
            var a = new VaccinoAdapter(Program.Connection());
            return Voci(Leggi<List<Vaccino>>(args[0]), l => a.Insert(l, true), p => a.GetVaccinoByPatient(p, null, TipoEstrazioneVaccino.Tutti), (l, u) => a.Delete(l, u, false), t => t.IdPazienteMw);
        }

        /// <summary>visite FILE.json: visits (VisitaAdapter); the patient must be in the database.</summary>
        [Job("visite")]
        static int Visite(string[] args)
        {
            var a = new VisitaAdapter(Program.Connection());
            return Voci(Leggi<List<Visita>>(args[0]), l => a.Store(l, true), p => a.GetVisiteByPatient(null, p, null, null, null), (l, u) => a.Delete(l, u, false), t => t.IdPaziente);
        }

        // ---- Reference tables (test data: example/input/patient-riferimenti.sql) ----

        /// <summary>comuni ISTAT|CATASTALE|PROVINCIA|NOME: municipalities by ISTAT code (6 digits), cadastral (4), province code (2) or name (ComuniAdapter).</summary>
        [Job("comuni")]
        static int Comuni(string[] args)
        {
            var a = new ComuniAdapter(Program.Connection());
            var x = args[0];
            return Stampa(x.Length == 6 && x.All(char.IsDigit) ? a.GetComuneFromCodiceIstat(x) : x.Length == 4 && char.IsDigit(x[3]) ? a.GetComuneFromCodiceCatastale(x)
                : x.Length == 2 ? (object)a.GetComuniFromProvincia(x) : a.GetComuniFromDescrizione(x, false));
        }

        /// <summary>comune-istat ISTAT [PROVINCIA]: municipality with cadastral and region code, and province region (AddressUtils).</summary>
        [Job("comune-istat")]
        static int ComuneIstat(string[] args)
        {
            var storage = new MilleBridge.MilleDbStorage(Program.Connection());
            Stampa(AddressUtils.GetComune(args[0], null, storage));
            Console.WriteLine("catastale: " + AddressUtils.GetCodiceCatastale(args[0], storage));
            return args.Length > 1 ? Stampa("regione: " + AddressUtils.GetCodiceRegione(args[1], storage)) : 0;
        }

        /// <summary>farmaci MINSAN|NOME: drug by ministerial code or name, basic (FarmacoBaseAdapter) and extended (FarmacoAdapter).</summary>
        [Job("farmaci")]
        static int Farmaci(string[] args)
        {
            var b = new FarmacoBaseAdapter(Program.Connection());
            var a = new FarmacoAdapter(Program.Connection());
            var minsan = args[0].All(char.IsDigit);
            Stampa(minsan ? b.GetFarmacoByMinsan(args[0]) : (object)b.GetFarmacoByName(args[0], false));
            return Stampa(minsan ? a.GetFarmacoByMinsan(args[0]) : (object)a.GetFarmacoByName(args[0], false));
        }

        /// <summary>problemi-base ICD9|NOME: problems of table cprobl by ICD9 code or part of the name (ProblemaBaseAdapter).</summary>
        [Job("problemi-base")]
        static int ProblemiBase(string[] args)
        {
            var a = new ProblemaBaseAdapter(Program.Connection());
            return Stampa(char.IsDigit(args[0][0]) ? a.GetProblemByICD9(args[0]) : a.GetProblemByName(args[0], false, false));
        }

        /// <summary>accertamenti-base NOME: tests of table tab_acc by part of the name (AccertamentoAdapter).</summary>
        [Job("accertamenti-base")]
        static int AccertamentiBase(string[] args) =>
            Stampa(new AccertamentoAdapter(Program.Connection()).GetAccertamentoByName(args[0], false, false));

        /// <summary>esenzioni-base CODICE|DESCRIZIONE: exemptions of table mot_ese by code or part of the description (EsenzioniAdapter).</summary>
        [Job("esenzioni-base")]
        static int EsenzioniBase(string[] args)
        {
            var a = new EsenzioniAdapter(Program.Connection());
            return Stampa(char.IsDigit(args[0][0]) ? a.GetEsenzioneFromCodice(args[0]) : a.GetEsenzioneFromDescrizione(args[0], false));
        }

        /// <summary>cap COMUNE [CAP]: the CAPs of COMUNE and, if given, whether CAP is valid there (CapManager).</summary>
        [Job("cap")]
        static int CapJob(string[] args)
        {
            var m = new MilleBridge.CapManager(Program.Connection());
            Stampa(m.GetCapList(args[0]));
            return args.Length > 1 ? Stampa("valido: " + m.CapIsValid(args[0], args[1])) : 0;
        }

        /// <summary>cap-put FILE.json: loads a list of CAPs (Id, Comune, Provincia, IdCap) into table tab_cap (CapManager.Create).</summary>
        [Job("cap-put")]
        static int CapPut(string[] args) =>
            Stampa("inseriti: " + new MilleBridge.CapManager(Program.Connection()).Create(Leggi<List<Cap>>(args[0])));
    }
}
