/*
 * Reads and writes patients' prescribed problems, which span two tables: a head row in cart_pazpbl
 * keyed by pb_code and codice, and detail rows in cart_problemi sharing those keys. Reads build
 * Restrictions criteria, load head rows through Storage, then load each head's detail rows. The
 * inherited Mappa combines the two into a Problema, or into a Protesi for some cp_code values.
 * Writes go the other way: Mappa splits a Problema into rows, which are length-checked and grouped
 * by row type before InsertAbstract, StoreAbstract or DeleteAbstract use them.
 */
using Beans.Interface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Utility;
using Beans;
using Elvetia.SqlFilter.Criterion;
using System.Data;
using MilleBridge.DBModel;
using Elvetia;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter.Abstract;

namespace MilleBridge.Adapter
{
    public class ProblemaPrescrAdapter : AbstractProblemaAdapter, IProblemaPrescrAdapter<Problema>
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ProblemaPrescrAdapter));

        public ProblemaPrescrAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {}

        #region IReadProblemaPrescr Members
        /// <summary>
        /// Returns a problem only when both IDs are given and exactly one head row matches;
        /// otherwise it returns null.
        /// </summary>
        public Problema GetProblemaByID(string idProblema, string codicePaziente)
        {
            try
            {
                Problema problema = null;

                if (!string.IsNullOrEmpty(idProblema) && !string.IsNullOrEmpty(codicePaziente)) //enforce different patients
                {
                    List<ICriterion> cp = new List<ICriterion>();
                    // Both strings were checked just above, so both criteria are always added and
                    // the query always filters on problem and patient together.
                    if (!string.IsNullOrEmpty(idProblema))
                        cp.Add(Restrictions.Eq("pb_code", DbType.String, idProblema));
                    if (!string.IsNullOrEmpty(codicePaziente))
                        cp.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    ICriterion paziente = Restrictions.And(cp.ToArray());

                    List<cart_pazpbl> pbCollection = Storage.LoadData<cart_pazpbl>(paziente, null);

                    if (pbCollection.Count == 1)
                    {
                        // Detail rows are matched on the codice read from the head row, which
                        // equals codicePaziente because of the equality filter above.
                        ICriterion pbPrescriz =
                            Restrictions.And(new List<ICriterion>() {
            Restrictions.Eq("pb_code", DbType.String, idProblema)
            , Restrictions.Eq("codice", DbType.String, pbCollection[0].codice)
            }.ToArray());

                        List<cart_problemi> problemi = Storage.LoadData<cart_problemi>(pbPrescriz, null);
                        // The as cast turns anything other than a Problema returned by Mappa into
                        // null.
                        problema = Mappa(pbCollection[0], problemi, new Problema()) as Problema;
                    }
                }
                return problema;
            }
            catch (Exception exc)
            {
                logger.Error(this, exc);
                throw exc;
            }
        }
        /// <summary>
        /// Unlike GetProblemaByID, idProblema is matched against the rowid of a single
        /// cart_problemi row, and no head row is read.
        /// </summary>
        public Problema GetStoriaClinicaById(string idProblema, string codicePaziente)
        {
            try
            {
                Problema problema = null;

                if (!string.IsNullOrEmpty(idProblema) && !string.IsNullOrEmpty(codicePaziente)) //enforce different patients
                {
                    List<ICriterion> cp = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(idProblema))
                        cp.Add(Restrictions.Eq("rowid", DbType.String, idProblema));
                    if (!string.IsNullOrEmpty(codicePaziente))
                        cp.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    ICriterion paziente = Restrictions.And(cp.ToArray());

                    List<cart_problemi> pbCollection = Storage.LoadData<cart_problemi>(paziente, null);

                    if (pbCollection.Count == 1)
                    {
                        // MappaStoriaClinica builds a StoriaClinica whose fields are copied one by
                        // one into a new Problema. Any Problema property not listed below keeps
                        // its default value.
                        StoriaClinica storiaclinica = MappaStoriaClinica(pbCollection[0]);

                        problema = new Problema();
                        problema.Certezza = storiaclinica.Certezza;
                        problema.Codifica = storiaclinica.Codifica;
                        problema.DataAggiornamento = storiaclinica.DataAggiornamento;
                        problema.DataInizio = storiaclinica.DataInizio;
                        problema.Descrizione = storiaclinica.Descrizione;
                        problema.DescrizioneAggiuntiva = storiaclinica.DescrizioneAggiuntiva;
                        problema.Icd9 = storiaclinica.Icd9;
                        problema.Icd9_sub = storiaclinica.Icd9_sub;
                        problema.Id = storiaclinica.Id;
                        problema.IdMedico = storiaclinica.IdMedico;
                        problema.IdPazienteMw = storiaclinica.IdPazienteMw;
                        problema.IdProblemaMw = storiaclinica.IdProblemaMw;
                        problema.Livello = storiaclinica.Livello;
                        problema.UsaDescrizioneAggiuntiva = storiaclinica.UsaDescrizioneAggiuntiva;     
                    }
                }
                return problema;
            }
            catch (Exception exc)
            {
                logger.Error(this, exc);
                throw exc;
            }
        }
        #endregion

        public List<Problema> GetProblemiByPatient(bool includiContenitoriGenerici, string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze, bool soloAperti, bool escludiAllergie, bool escludiTrapiantiProtesiImpianti)
        {
            List<IIdMw> userIds = null;
            // A null or empty codicePaziente leaves the patient list null. That drops the codice
            // filter, so every patient's problems are read. The ICD-9 list and end date are passed
            // as null.
            if (!string.IsNullOrEmpty(codicePaziente)) {
                userIds = new List<IIdMw>();
                userIds.Add(new IdMwGeneric(codicePaziente));
            }
            return this.GetProblemiByPatient(includiContenitoriGenerici, userIds, dataAggiornamento, soloEvidenze, soloAperti, escludiAllergie, escludiTrapiantiProtesiImpianti, null, null); 
        }
        public List<Problema> GetProblemiByPatient(bool includiContenitoriGenerici, List<IIdMw> listaPazienti, DateTime? dataAggiornamento, 
            bool soloEvidenze, 
            bool soloAperti,
            bool escludiAllergie,
            bool escludiTrapiantiProtesiImpianti,
            List<string> codiciIcd9, DateTime? dataFineEstrazione) {
            // There is no start date: dataInizioEstrazione is null.
            return this.GetProblemiByPatient(includiContenitoriGenerici, listaPazienti, dataAggiornamento,
            soloEvidenze,
            soloAperti,
            escludiAllergie,
            escludiTrapiantiProtesiImpianti,
            codiciIcd9, dataFineEstrazione, null);
        }
        /// <summary>
        /// Questa funzione permette di ricavare una lista dei problemi prescritti di tutti i pazienti in lista.
        /// </summary>
        public List<Problema> GetProblemiByPatient(bool includiContenitoriGenerici, List<IIdMw> listaPazienti, DateTime? dataAggiornamento,
            bool soloEvidenze,
            bool soloAperti,
            bool escludiAllergie,
            bool escludiTrapiantiProtesiImpianti,
            List<string> codiciIcd9, DateTime? dataFineEstrazione, DateTime? dataInizioEstrazione)
        {
            try
            {                
                List<Problema> problemi = new List<Problema>();
                    // Each requested filter adds one criterion to cp. They are combined with AND
                    // further down, so a head row must satisfy all of them.
                    List<ICriterion> cp = new List<ICriterion>();
                    if (listaPazienti != null) {
                        // Restrictions.In takes a List<object>, so the IdStr values are copied
                        // into one; the ICD-9 lists below are copied the same way.
                        List<object> listaPaziRiferimento = new List<object>();
                        foreach (IIdMw x in listaPazienti) {
                            listaPaziRiferimento.Add(x.IdStr);
                        }

                        cp.Add(Restrictions.In("codice", DbType.String, listaPaziRiferimento));
                    }
                    if (dataAggiornamento != null)
                        cp.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));

                    if (soloEvidenze) 
                        cp.Add(Restrictions.Eq("coalesce( profondita, '' )", DbType.String, "I"));
                    
                    if (soloAperti) 
                        cp.Add(Restrictions.Eq("pb_status", DbType.String, "A"));

                    if (!includiContenitoriGenerici)
                    {
                        // Unless generic containers are requested, head rows with pb_code 01 or 02
                        // are excluded.
                        cp.Add(Restrictions.NotEq("pb_code", DbType.String, "01"));
                        cp.Add(Restrictions.NotEq("pb_code", DbType.String, "02"));
                    }

                    if (escludiAllergie)
                    {
                        // Allergy codes from GetListaIcd9Allergie are excluded by cp_code; the
                        // next block does the same with GetListaTrapiantiProblemiIntolleranze.
                        List<string> tmpListaIcd9Allergie = GetListaIcd9Allergie();
                        List<object> listaIcd9Allergie = new List<object>();
                        foreach (string x in tmpListaIcd9Allergie) {
                            listaIcd9Allergie.Add(x);
                        }
                        cp.Add(Restrictions.NotIn("cp_code", DbType.String, listaIcd9Allergie));
                    }

                    if (escludiTrapiantiProtesiImpianti) {
                        List<string> tmpListaIcd9Problemi = GetListaTrapiantiProblemiIntolleranze();
                        List<object> listaIcd9Problemi = new List<object>();
                        foreach (string x in tmpListaIcd9Problemi) {
                            listaIcd9Problemi.Add(x);
                        }
                        cp.Add(Restrictions.NotIn("cp_code", DbType.String, listaIcd9Problemi));
                    }

                    if (codiciIcd9 != null)
                    {
                        List<object> listaCodiciIcd9Problemi = new List<object>();
                        foreach (string x in codiciIcd9) {
                            listaCodiciIcd9Problemi.Add(x);
                        }
                        // When given, only these cp_code values are kept. Because this IN sits
                        // beside any NOT IN above, a code present in both lists is still excluded.
                        cp.Add(Restrictions.In("cp_code", DbType.String, listaCodiciIcd9Problemi));

                    }

                if (dataFineEstrazione != null) {
                    // Both bounds are inclusive and compared as dates, so a data_open equal to
                    // either end passes.
                    cp.Add(Restrictions.Le("data_open",DbType.Date, dataFineEstrazione.Value));
                }
                if (dataInizioEstrazione != null)
                {
                    cp.Add(Restrictions.Ge("data_open", DbType.Date, dataInizioEstrazione.Value));
                }

                // With no criterion, pazienti stays null and LoadData receives null. A single
                // criterion is used as it is, and several are wrapped in one And.
                ICriterion pazienti = null;
                if(cp.Count != 0){
                    if (cp.Count > 1) {
                        pazienti = Restrictions.And(cp.ToArray());
                    } else {
                        pazienti = cp[0];
                    }
                }

                List<cart_pazpbl> pbCollection = Storage.LoadData<cart_pazpbl>(pazienti, null);

                    if (pbCollection.Count > 0)
                    { // Caricamento problemi Singoli
                        // Each head row triggers one more query for its own pb_code and codice, so
                        // n head rows cost n extra queries.
                        foreach (var paz in pbCollection)
                        {
                            ICriterion pbPrescriz =
                                Restrictions.And(new List<ICriterion>() {
                                Restrictions.Eq("pb_code", DbType.String, paz.pb_code)
                                , Restrictions.Eq("codice", DbType.String, paz.codice)
                                }.ToArray());

                            List<cart_problemi> problemiPazienti = Storage.LoadData<cart_problemi>(pbPrescriz, null);
                            Problema problema = null;
                            // This test picks Protesi. V42, V43, V45.0 and V45.8 match as
                            // prefixes, while V45.2, V45.3 and V45.4 must match exactly. For
                            // example, V43.64 gives Protesi, while V45.21 or a null cp_code gives
                            // Problema.
                            if (paz.cp_code != null && (paz.cp_code.StartsWith("V42") || paz.cp_code.StartsWith("V43") || paz.cp_code.StartsWith("V45.0") || paz.cp_code.Equals("V45.2")
                                || paz.cp_code.Equals("V45.3") || paz.cp_code.Equals("V45.4") || paz.cp_code.StartsWith("V45.8")))
                            {
                                problema = new Protesi();
                            }
                            else
                            {
                                problema = new Problema();
                            }
                            problema = Mappa(paz, problemiPazienti, problema) as Problema;

                            // Rows that Mappa does not turn into a Problema are left out instead
                            // of being added as null.
                            if (problema != null) {
                                problemi.Add(problema);
                            }
                        }
                    }

                return problemi;
            }
            catch (Exception exc)
            {
                logger.Error(this, exc);
                throw exc;
            }
        }

        public List<Problema> GetProblemi(DateTime? dataAggiornamento)
        {
            // Reads all patients with generic containers included and no exclusions; only
            // dataAggiornamento, when given, limits the rows.
            return this.GetProblemiByPatient(true, (string)null, dataAggiornamento, false, false, false, false);
        }
        /// <summary>
        /// Estrae per ogni utente la lista di problemi che hanno una diagnosi riconosciuta nella lista
        /// </summary>
        public Dictionary<IIdMw, List<Problema>> GetProblemiPazienteDaICD9(List<IIdMw> utenti, List<string> codiciIcd9, DateTime? dataFine, bool soloAperti)
        {
            Dictionary<IIdMw, List<Problema>> rels = new Dictionary<IIdMw, List<Problema>>();

            // Generic containers are kept and allergies and implants are not excluded. Only the
            // patients, the ICD-9 codes, dataFine and soloAperti filter the rows.
            List<Problema> problemi = this.GetProblemiByPatient(true, utenti, null, false, soloAperti, false, false, codiciIcd9, dataFine);

            if (problemi != null) {
                foreach (Problema p in problemi) {
                    // Groups are keyed by IdPazienteMw, so a patient's problems share a group only
                    // when IIdMw's equality treats their IDs as equal.
                    if (rels.ContainsKey(p.IdPazienteMw)) {
                        rels[p.IdPazienteMw].Add(p);
                        try {
                            // Sorts descending by DataInizio. Nullable.Compare puts null before
                            // any date and the -1 reverses that, so the latest start comes first
                            // and undated problems come last. A failing sort is only logged as a
                            // warning, and the group keeps its order.
                            rels[p.IdPazienteMw].Sort(delegate (Problema x, Problema y) {
                                return -1 * Nullable.Compare<DateTime>(x.DataInizio, y.DataInizio);
                            });
                        } catch (Exception exc) {
                            logger.Warn(exc);
                        }
                    } else {
                        // The first problem of a patient starts its group; a group holding one
                        // problem is never sorted.
                        List<Problema> tmpList = new List<Problema>();
                        tmpList.Add(p);
                        rels.Add(p.IdPazienteMw, tmpList);
                    }
                }
            }

            return rels;
        }

        #region Storage

        public Boolean Store(List<Problema> problemi, bool forceInsert)
        {
            Boolean retBool = true;

            foreach (Beans.Interface.IProblemaPrescritto problema in problemi)
            {
                // The && short-circuits: after the first StoreAbstract that returns false, the
                // remaining problems are not stored and the method returns false.
                retBool = retBool && this.StoreAbstract(problema, forceInsert);
            }

            return retBool;
        }

        public Boolean Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            return this.InsertAbstract(dizDbModel, forceInsert);
        }

        public void GetDbModel(Problema objProblema, Dictionary<Type, IList> dizDbModel)
        {
            // Mappa splits the problem into its head row (Key) and its detail rows (Value); either
            // one may be absent.
            KeyValuePair<cart_pazpbl, List<cart_problemi>> kp = this.Mappa(objProblema);

            if (kp.Key != null)
            {
                // Every row passes through LenghtChecker.GetInsertableObject with true before it
                // is added to dizDbModel. Null detail items are skipped.
                cart_pazpbl pazPro = LenghtChecker.GetInsertableObject<cart_pazpbl>(kp.Key, true);
                this.AddToDictionary<cart_pazpbl>(dizDbModel, pazPro);
            }
            if ( kp.Value!= null && kp.Value.Count > 0)
            {
                foreach (var item in kp.Value)
                {
                    if (item != null)
                    {
                        cart_problemi problem = LenghtChecker.GetInsertableObject<cart_problemi>(item, true);

                        this.AddToDictionary<cart_problemi>(dizDbModel, problem);
                    }
                }
            }
            
        }

        public void AddProblemiMillewin(Dictionary<Type, IList> dizDbModel, string codicePaziente, string idMedico)
        {
            // Each default head row is added only when its Contains check on dizDbModel returns
            // false.
            if (!this.ContainsProblemaVarie(dizDbModel))
            {
                this.AddToDictionary<cart_pazpbl>(dizDbModel, this.AddProblemaVarie(codicePaziente, idMedico));
            }

            if (!this.ContainsProblemaProcedurePrevenzione(dizDbModel))
            {
                this.AddToDictionary<cart_pazpbl>(dizDbModel, this.AddProblemaProcedurePrevenzione(codicePaziente, idMedico));
            }
        }                
        
        #endregion

        public int Delete(List<Problema> problemi, IIdMw userId, bool inserisciInDelStory)
        {
            // List<T> is invariant, so a List<Problema> cannot be passed as
            // List<IProblemaPrescritto>; the items are copied into a new list instead.
            List<IProblemaPrescritto> listaProb = new List<IProblemaPrescritto>();
            foreach(Problema prb in problemi){
                listaProb.Add(prb);
            }
            return this.DeleteAbstract(listaProb, userId, inserisciInDelStory);
        }
    }
}
