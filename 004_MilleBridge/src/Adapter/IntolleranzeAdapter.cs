/*
 * Reads and writes patient intolerances, turning `cart_intoll` rows into `Beans.Intolleranza`
 * objects and back. It also builds intolerances from patient problems (`cart_pazpbl`) whose code
 * is in the list from `GetListaIcd9Intolleranze`. Every query collects `ICriterion` objects in a
 * list, joins them with `And` when there is more than one, and passes the result to
 * `Storage.LoadData`. On the write side, the bean-to-row `MappaIntolleranza` gives a row only for
 * `PROBLEMA` beans, and returns null otherwise. `Store` and `Delete` send the beans with no row to
 * the base-class `StoreAbstract` and `DeleteAbstract` paths. Batch writing is two calls:
 * `GetDbModel` adds rows to a dictionary keyed by type, then `Insert` saves the `cart_intoll` list
 * from it.
 */
using Beans;
using MilleBridge.Adapter.Abstract;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// `PROBLEMA`-type intolerances are stored in `cart_intoll`. `PRESCRIZIONE`-type ones come from
    /// patient problems and are mapped, stored and deleted through the base adapter.
    /// </summary>
    public class IntolleranzeAdapter : AbstractProblemaAdapter, Interface.IIntolleranzaAdapter<Beans.Intolleranza>
    {

        /// <summary>
        /// Shared by all instances; each catch block logs here before rethrowing, returning null or
        /// going on.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(IntolleranzeAdapter));


        public IntolleranzeAdapter(DBConnectionParams BackEnd ) : base(BackEnd) { }

        /// <summary>
        /// Gives the one row that matches both the row id and the patient code, or null. For
        /// example, it returns null when an argument is empty, when nothing matches, or when two
        /// rows match.
        /// </summary>
        public Beans.Intolleranza GetIntolleranzaByID(string idIntolleranza, string codicePaziente)
        {
            try
            {
                Beans.Intolleranza retVal = null;

                // Both keys are required, so both inner checks add a criterion and `crit` is
                // always the `And` of the two.
                if (!string.IsNullOrEmpty(idIntolleranza) && !string.IsNullOrEmpty(codicePaziente))
                {

                    List<ICriterion> cList = new List<ICriterion>();

                    if (!string.IsNullOrEmpty(idIntolleranza))
                        cList.Add(Restrictions.Eq("rowid", DbType.String, idIntolleranza));
                    if (!string.IsNullOrEmpty(codicePaziente))
                        cList.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    ICriterion crit = null;
                    if (cList.Count != 0)
                    {
                        if (cList.Count > 1)
                            crit = Restrictions.And(cList.ToArray());
                        else
                            crit = cList[0];
                    }

                    List<MilleBridge.DBModel.cart_intoll> cart_intolls = Storage.LoadData<MilleBridge.DBModel.cart_intoll>(crit);

                    // Only an exact single match is mapped, always as `PROBLEMA`.
                    if (cart_intolls.Count == 1)
                        retVal = MappaIntolleranza(cart_intolls[0], TipoCodice.PROBLEMA);
                }
                return retVal;
            }
            catch (Exception ex)
            {
                // The error is logged here and still rethrown to the caller.
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Overload with no creation-date filter; it passes null for `dataCreazione`.
        /// </summary>
        public List<Beans.Intolleranza> GetIntolleranzeByPatient ( string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze, bool includiIntolleranzeDaProblema )
        {
            return GetIntolleranzeByPatient(codicePaziente, dataAggiornamento, null, soloEvidenze, includiIntolleranzeDaProblema);
        }


        /// <summary>
        /// Builds the filter only from the arguments given: an empty patient code or a null date
        /// adds no criterion. With nothing given, `crit` stays null and is passed as it is.
        /// </summary>
        public List<Beans.Intolleranza> GetIntolleranzeByPatient(string codicePaziente, DateTime? dataAggiornamento, DateTime? dataCreazione, bool soloEvidenze, bool includiIntolleranzeDaProblema)
        {
            try
            {
                List<Beans.Intolleranza> retVal = new List<Beans.Intolleranza>();
                List<ICriterion> cList = new List<ICriterion>();

                if (!string.IsNullOrEmpty(codicePaziente))
                    cList.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                // `Gt` is strict, so rows updated exactly at `dataAggiornamento` are left out,
                // while the `Ge` on `data_open` below keeps rows created at exactly
                // `dataCreazione`.
                if (dataAggiornamento != null)
                    cList.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));

                if (dataCreazione != null)
                    cList.Add(Restrictions.Ge("data_open", DbType.DateTime, dataCreazione.Value));


                // Keeps only relevant rows by excluding a `non_rilevante` of "1" or "S". The
                // `coalesce` turns NULL into '0' so that rows with no flag pass, since in SQL a
                // NULL compared with `NOT IN` is never true.
                if (soloEvidenze)
                {
                    List<object> listValoriFiltro = new List<object>();
                    listValoriFiltro.Add("1");
                    listValoriFiltro.Add("S");
                    cList.Add(Restrictions.NotIn("coalesce( non_rilevante, '0' )", DbType.String, listValoriFiltro));
                }

                ICriterion crit = null;
                if (cList.Count != 0)
                {
                    if (cList.Count > 1)
                        crit = Restrictions.And(cList.ToArray());
                    else
                        crit = cList[0];
                }

                List<MilleBridge.DBModel.cart_intoll> cart_intolls = Storage.LoadData<MilleBridge.DBModel.cart_intoll>(crit);

                if (cart_intolls.Count > 0)
                {
                    foreach (MilleBridge.DBModel.cart_intoll a in cart_intolls)
                    {
                        Beans.Intolleranza intollerenza = MappaIntolleranza(a, TipoCodice.PROBLEMA);
                        if (intollerenza != null)
                        {
                            retVal.Add(intollerenza);
                        }
                    }
                }

                // Problem-derived intolerances are appended after the `cart_intoll` ones; only the
                // patient code, update date and `soloEvidenze` are passed on to that query.
                if (includiIntolleranzeDaProblema)
                {
                    List<Beans.Intolleranza> ib = GetIntolleranzeDaProblema(codicePaziente, dataAggiornamento, soloEvidenze);
                    if (ib != null && ib.Count > 0)
                        retVal.AddRange(ib);
                }

                return retVal;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// A null patient code adds no `codice` criterion, so this reads intolerances for every
        /// patient, with `soloEvidenze` off.
        /// </summary>
        public List<Intolleranza> GetIntolleranze(DateTime? dataAggiornamento, bool includiIntolleranzeDaProblema)
        {
            return GetIntolleranzeByPatient(null, dataAggiornamento, false, includiIntolleranzeDaProblema);
        }

        /// <summary>
        /// Loads the patient problems whose `cp_code` is in the intolerance code list. For each one
        /// it loads the matching `cart_problemi` rows by `pb_code` and patient code, and the base
        /// `Mappa` fills a `PRESCRIZIONE`-type bean.
        /// </summary>
        private List<Beans.Intolleranza> GetIntolleranzeDaProblema(string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze)
        {
            List<Beans.Intolleranza> retVal = new List<Intolleranza>();
            try
            {
                // The codes are copied into a `List<object>` because `Restrictions.In` is given an
                // object list.
                List<string> lsIds = GetListaIcd9Intolleranze();

                List<object> listValori = new List<object>();
                foreach (string i in lsIds)
                {
                    listValori.Add(i);
                }

                List<ICriterion> cList = new List<ICriterion>();

                if (!string.IsNullOrEmpty(codicePaziente))
                    cList.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                if (dataAggiornamento != null)
                    cList.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));

                // Here `soloEvidenze` means a `profondita` of "I". A NULL is turned into '' by the
                // `coalesce` and so never matches.
                if (soloEvidenze)
                {
                    cList.Add(Restrictions.Eq("coalesce( profondita, '' )", DbType.String, "I"));
                }
                // The `In` criterion is always added, so `cList` has at least one entry and `crit`
                // is never null in this method.
                cList.Add(Restrictions.In("cp_code", DbType.String, listValori));

                ICriterion crit = null;
                if (cList.Count != 0)
                {
                    if (cList.Count > 1)
                        crit = Restrictions.And(cList.ToArray());
                    else
                        crit = cList[0];
                }

                List<MilleBridge.DBModel.cart_pazpbl> cart_pazpbls = Storage.LoadData<MilleBridge.DBModel.cart_pazpbl>(crit);
                if (cart_pazpbls.Count > 0)
                {
                    foreach (MilleBridge.DBModel.cart_pazpbl p in cart_pazpbls)
                    {
                        // One extra query per problem row, matching the problem code and patient
                        // of that row.
                        ICriterion crit2 = Restrictions.And(new List<ICriterion>() {
                                                    Restrictions.Eq("pb_code", DbType.String, p.pb_code),
                                                    Restrictions.Eq("codice", DbType.String, p.codice)
                                                }.ToArray());

                        List<MilleBridge.DBModel.cart_problemi> cart_problemis = Storage.LoadData<MilleBridge.DBModel.cart_problemi>(crit2);

                        Intolleranza intolleranza = new Intolleranza(TipoCodice.PRESCRIZIONE);
                        // The base mapping result is cast with `as`, so a null or a
                        // non-`Intolleranza` result is skipped.
                        Beans.Intolleranza i = Mappa(p, cart_problemis, intolleranza) as Beans.Intolleranza;

                        if (i != null)
                        {
                            retVal.Add(i);
                        }
                    }
                }
                return retVal;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Maps one `cart_intoll` row to a bean of the given type. For the patient id it tries
        /// `IdMwPatient`, and falls back to `IdMwGeneric` when that constructor throws.
        /// </summary>
        private Beans.Intolleranza MappaIntolleranza(MilleBridge.DBModel.cart_intoll ci, TipoCodice tipoCodice)
        {
            try
            {
                Intolleranza intolleranza = new Intolleranza(tipoCodice);

                try
                {
                    intolleranza.IdPazienteMw = new IdMwPatient(ci.codice);
                }
                catch
                {
                    intolleranza.IdPazienteMw = new IdMwGeneric(ci.codice);
                }

                // `data_open` fills both the registration and start dates; only the registration
                // date then gets the time from `ora`.
                intolleranza.DataRegistrazione = ci.data_open;
                intolleranza.DataInizio = ci.data_open;
                intolleranza.DataAggiornamento = ci.data_upd;
                intolleranza.Id = ci.rowid;
                
                // `ora` is split at its first colon into hours and minutes, which are added to the
                // time that `data_open` already holds. For example, "14:30" on a midnight
                // `data_open` gives 14:30. "14" with no colon, or "ab:30", leaves the date
                // unchanged.
                if (!string.IsNullOrEmpty(ci.ora))
                {
                    if (intolleranza.DataRegistrazione != null && ci.ora.Contains(":"))
                    {
                        int ore = 0;
                        int min = 0;
                        if(int.TryParse(ci.ora.Substring(0,ci.ora.IndexOf(":")),out ore) && int.TryParse(ci.ora.Substring(ci.ora.IndexOf(":")+1), out min))
                        {
                            intolleranza.DataRegistrazione = intolleranza.DataRegistrazione.Value.AddHours(ore);
                            intolleranza.DataRegistrazione = intolleranza.DataRegistrazione.Value.AddMinutes(min);
                        }
                    }
                }

                // If `IdMwUser` throws, a generic id is used only for a non-empty userid;
                // otherwise `IdMedico` stays unset.
                try
                {
                    intolleranza.IdMedico = new IdMwUser(ci.userid);
                }
                catch
                {
                   if(!string.IsNullOrEmpty(ci.userid))
                        intolleranza.IdMedico = new IdMwGeneric(ci.userid);
                }
                intolleranza.Codice = ci.in_codifa;
                intolleranza.Descrizione = ci.in_codes;
                intolleranza.CodicePa = ci.in_attivo;
                intolleranza.Reazione = ci.in_nota;
                intolleranza.CodiceAtc = ci.co_atc;

                // Only "1" is turned into `false` here; any other value leaves `Rilevante` at the
                // bean's default.
                if (ci.non_rilevante == "1")
                    intolleranza.Rilevante = false;

                return intolleranza;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Reverse mapping. It returns null for beans that are not `PROBLEMA`, and also when
        /// mapping throws (after logging); callers use null to send a bean down another path.
        /// </summary>
        private DBModel.cart_intoll MappaIntolleranza(Beans.Intolleranza intolleranza)
        {
            if (intolleranza.CodiceTipo == Beans.TipoCodice.PROBLEMA)
            {
                try
                {
                    MilleBridge.DBModel.cart_intoll ci = new MilleBridge.DBModel.cart_intoll();
                    ci.co_atc = intolleranza.CodiceAtc;

                    if (intolleranza.IdPazienteMw != null) 
                        ci.codice = intolleranza.IdPazienteMw.IdStr;
                    
                    // `data_open` and `ora` come from one source: the registration date, else the
                    // update date, else the current time. So `ora` is always the `HH:mm` of
                    // `data_open`.
                    if (intolleranza.DataRegistrazione != null)
                    {
                        ci.data_open = intolleranza.DataRegistrazione.Value;
                        ci.ora = intolleranza.DataRegistrazione.Value.ToString("HH:mm");
                    }
                    else if (intolleranza.DataAggiornamento != null)
                    {
                        ci.data_open = intolleranza.DataAggiornamento.Value;
                        ci.ora = intolleranza.DataAggiornamento.Value.ToString("HH:mm");
                    }
                    else
                    {
                        ci.data_open = DateTime.Now;
                        ci.ora = ci.data_open.ToString("HH:mm");
                    }

                    ci.in_attivo = intolleranza.CodicePa;
                    ci.in_codes = intolleranza.Descrizione;
                    ci.in_codifa = intolleranza.Codice;
                    ci.in_nota = intolleranza.Reazione;

                    // Only an explicit `false` sets the flag; `true` or null leave `non_rilevante`
                    // unset.
                    if (intolleranza.Rilevante == false)
                        ci.non_rilevante = "1";

                    ci.rowid = intolleranza.Id;

                    // `time_last` and `data_upd` always get the same value: the update date, or
                    // the current time when it is missing.
                    if (intolleranza.DataAggiornamento != null)
                    {
                        ci.time_last = intolleranza.DataAggiornamento.Value;
                        ci.data_upd = intolleranza.DataAggiornamento.Value;
                    }
                    else
                    {
                        ci.data_upd = DateTime.Now;
                        ci.time_last = ci.data_upd;
                    }

                    // A null medico leaves userid unset.
                    if (intolleranza.IdMedico != null)
                        ci.userid = intolleranza.IdMedico.IdStr;

                    return ci;
                }
                catch (Exception ex)
                {
                    logger.Error(this, ex);
                    return null;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Returns false for a null list. Each `PROBLEMA` bean is trimmed by `LenghtChecker` and
        /// saved in its own `SaveOnDb` call. A failure is rethrown, so later beans in the list are
        /// not stored. The return value comes only from the `StoreAbstract` results for other
        /// types.
        /// </summary>
        public bool Store(List<Intolleranza> problemi, bool forceInsert)
        {
            bool retVal = true;

            if (problemi == null)
                return false;

            foreach (Beans.Intolleranza problema in problemi)
            {
                if (problema.CodiceTipo == TipoCodice.PROBLEMA)
                {
                    try
                    {
                        List<cart_intoll> cart_intolls = new List<cart_intoll>();
                        // `SaveOnDb` takes a list whose entries are lists of rows, here one list
                        // holding a single `cart_intoll`.
                        List<object> listaOggetti = new List<object>();

                        if (problema != null)
                        {
                            MilleBridge.DBModel.cart_intoll ci = MappaIntolleranza(problema);
                            if (ci != null)
                            {
                                MilleBridge.DBModel.cart_intoll ciIns = LenghtChecker.GetInsertableObject<MilleBridge.DBModel.cart_intoll>(ci, false);
                                cart_intolls.Add(ciIns);
                            }
                        }

                        if (cart_intolls.Count > 0)
                        {
                            listaOggetti.Add(cart_intolls);
                            SaveOnDb(listaOggetti, forceInsert);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(this, ex);
                        throw ex;
                    }
                }
                else
                    retVal = retVal && StoreAbstract(problema, forceInsert);
            }

            return retVal;
        }

        /// <summary>
        /// First step of a batch write: adds the length-checked row under its type in `dizDbModel`.
        /// A non-`PROBLEMA` bean adds nothing.
        /// </summary>
        public void GetDbModel(Intolleranza objIntolleranza, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            MilleBridge.DBModel.cart_intoll ci = MappaIntolleranza(objIntolleranza);
            
            if (ci != null)
            {
                ci = LenghtChecker.GetInsertableObject<MilleBridge.DBModel.cart_intoll>(ci, true);
                this.AddToDictionary(dizDbModel, ci);
            }
        }

        /// <summary>
        /// Second step of a batch write: saves the `cart_intoll` list collected by `GetDbModel`, if
        /// there is one. Returns true only when `SaveOnDb` reports more than zero; errors are
        /// logged and give false.
        /// </summary>
        public bool Insert(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            bool retVal = false;

            List<object> listaOggetti = null;
            try
            {
                listaOggetti = new List<object>();

                if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_intoll)))
                    listaOggetti.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_intoll)]);

                if (listaOggetti.Count > 0)
                {
                    if (SaveOnDb(listaOggetti, forceInsert) > 0)
                        retVal = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns -1 for a null list, otherwise the count of deleted records. A first pass maps
        /// the beans and sends `PRESCRIZIONE` ones one at a time to `DeleteAbstract`; a second pass
        /// deletes the collected rows.
        /// </summary>
        public int Delete(List<Intolleranza> intolleranze, Beans.Interface.IIdMw userId, bool inserisciInDelStory)
        {
            if (intolleranze == null)
                return -1;

            int eliminati = 0;

            List<DBModel.cart_intoll> cartIntoll = new List<cart_intoll>();

            try
            {
                foreach (Intolleranza p in intolleranze)
                {
                    if (p != null)
                    {
                        DBModel.cart_intoll ci = MappaIntolleranza(p);
                        if (ci != null)
                        {
                            cartIntoll.Add(ci);
                        }
                        else if (p.CodiceTipo == TipoCodice.PRESCRIZIONE)
                        {
                            eliminati += DeleteAbstract(new List<Beans.Interface.IProblemaPrescritto>() { p }, userId, inserisciInDelStory);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the first pass, but rows already collected are still deleted
                // below.
                logger.Error(ex);
            }

            foreach (cart_intoll a in cartIntoll)
            {
                try
                {
                    List<ICriterion> cList = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(a.codice))
                        cList.Add(Restrictions.Eq("codice", DbType.String, a.codice));
                    if (!string.IsNullOrEmpty(a.rowid))
                        cList.Add(Restrictions.Eq("rowid", DbType.String, a.rowid));

                    // Both patient code and row id are needed; a row lacking either is skipped and
                    // not counted.
                    if (cList.Count > 1)
                    {
                        ICriterion crit = Restrictions.And(cList.ToArray());

                        DBModel.delstory del = null;
                        // When requested, a `delstory` record of the deletion goes to `DeleteData`
                        // with the criterion; otherwise `null` is passed.
                        if (inserisciInDelStory)
                        {
                            del = new DBModel.delstory();
                            del.codice = a.codice;
                            del.data_upd = DateTime.Now;
                            del.ds_id = GetDelStoryUniqueId();
                            del.riga_id = a.rowid;
                            del.tabella = "cart_intoll";
                            del.time_last = del.data_upd;
                            del.userid = userId.IdStr;
                        }
                        eliminati += Storage.DeleteData<DBModel.cart_intoll>(crit, del);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one row is logged and the loop goes on with the next.
                    logger.Error(ex);
                }
            }

            return eliminati;
        }
    }
}
