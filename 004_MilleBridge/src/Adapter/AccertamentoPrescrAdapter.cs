/*
 * Reads, filters, stores and deletes a patient's examination records (cart_accert rows) and maps
 * each row to an Accertamento through the mapping helpers inherited from the base adapter. Most
 * read paths build an ICriterion from optional filters and hand it to base.Storage.LoadData, and
 * the broad query overload does the real work for the medico, date-range and latest-per-patient
 * methods. The latest-per-patient and medico methods widen their date bounds by a day before that
 * query because it compares dates strictly. Writes go through base.Store, InsertAbstract or
 * DeleteAbstract, and AggiungiAllegatoARisultato updates one row's columns in place.
 */
using Beans;
using Beans.Interface;
using Utility;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MilleBridge.Adapter
{
    public class AccertamentoPrescrAdapter : AbstractAccertamentoAdapter, IAccertamentoPrescrAdapter<Accertamento>
    {
        /// <summary>
        /// One static logger for the class. Most methods log a caught exception here and then
        /// rethrow it.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AccertamentoPrescrAdapter));

        /// <summary>
        /// BackEnd goes to the base adapter, which supplies Storage. The obsolete Store overload
        /// also reads BackEnd to open a second adapter.
        /// </summary>
        public AccertamentoPrescrAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// A null or empty id skips the query and returns null. Otherwise this delegates to
        /// GetAccertamentoByIDS with a one-item list and returns that list's first element, or null
        /// when nothing matched or the lookup returned null.
        /// </summary>
        public Accertamento GetAccertamentoByID(string idAccertamento, string PatientId)
        {
            Accertamento result = null;

            try
            {
                //select * from cart_accert where cart_accert.rowid = '****' and  cart_accert.codice ='****' 

                if (idAccertamento != null && !idAccertamento.Equals(""))
                {
                    // Both the row id and the patient code must match, so an id belonging to
                    // another patient yields no record.
                    var data = this.GetAccertamentoByIDS(new List<string>() { idAccertamento }, PatientId);
                    if (data != null && data.Count > 0)
                    {
                        return data[0];
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);

                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Returns null, not an empty list, both when accList is null or empty and when no row
        /// matches. Callers must check for null before reading Count.
        /// </summary>
        public List<Accertamento> GetAccertamentoByIDS(List<string> accList, string PatientId)
        {
            try
            {
                if (accList == null || accList.Count <= 0)
                {
                    return null;
                }

                List<Accertamento> result = null;

                // The criterion API takes IN values as objects, so each string id is copied into a
                // List of object.
                List<object> values = new List<Object>(accList.Count);
                ICriterion crit = null;

                foreach (var item in accList)
                {
                    values.Add(item);
                }

                // Builds codice = PatientId AND rowid IN (ids), so only rows of that patient are
                // returned.
                crit = Elvetia.SqlFilter.Criterion.Restrictions.And(
                    Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, PatientId),
                     Elvetia.SqlFilter.Criterion.Restrictions.In("rowid", System.Data.DbType.String, values)
                    );

                List<cart_accert> accs = base.Storage.LoadData<cart_accert>(crit);
                if (accs.Count > 0)
                {
                    result = new List<Accertamento>(accs.Count);

                    foreach (var item in accs)
                    {
                        // The "as" cast can yield null, and this method adds that null to the
                        // result as it is.
                        var acc = this.MappaAccertamento<Accertamento>(base.Storage, item, true) as Accertamento;
                        result.Add(acc);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex);

                throw ex;
            }
        }

        /// <summary>
        /// Has a fast path and a fallback. When a patient code is given and there are no date or
        /// code filters, cart_accert is queried directly with unprefixed column names. Any other
        /// combination goes to the joined query overload. With a null or empty code the fallback
        /// passes a null patient list, so no patient filter is applied.
        /// </summary>
        public List<Accertamento> GetAccertamenti(string codicePaziente, DateTime? apertiDopoData, DateTime? aggiornatiDopoData, List<string> ac_code, bool escludi_acc_figli, bool soloStampabili, bool escludiMisure)
        {
            if (!string.IsNullOrWhiteSpace(codicePaziente) && apertiDopoData == null && aggiornatiDopoData == null && ac_code == null)
            {
                ICriterion crit = null;
                var condList = new List<ICriterion>();

                var pazCrit = Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente);

                // Removes four fixed ac_code values. They are compared as exact strings, so the
                // leading space in the last value is part of the match.
                if (escludiMisure)
                {
                    var misureList = new List<object>();
                    misureList.Add("1935");
                    misureList.Add("1946");
                    misureList.Add("2609");
                    misureList.Add(" 697");
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotIn("ac_code", System.Data.DbType.String, misureList));
                }

                // A record counts as top-level when rowid_master is either empty or NULL, hence
                // the OR of the two tests.
                if (escludi_acc_figli)
                {
                    var subList = new List<ICriterion>();
                    subList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid_master", System.Data.DbType.String, ""));
                    subList.Add(Elvetia.SqlFilter.Criterion.Restrictions.IsNull("rowid_master"));
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Or(subList.ToArray()));
                }

                // A record counts as printable only when ac_prn is not NULL, not empty and not
                // "N". All three tests are ANDed with the rest of the filters.
                if (soloStampabili)
                {
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotEq("ac_prn", System.Data.DbType.String, ""));
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotEq("ac_prn", System.Data.DbType.String, "N"));
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.IsNotNull("ac_prn"));
                }

                // The patient test is appended last and everything is ANDed together. With no
                // optional filters the patient criterion is used alone.
                if (condList.Count > 0)
                {
                    condList.Add(pazCrit);
                    crit = Elvetia.SqlFilter.Criterion.Restrictions.And(condList.ToArray());
                }
                else
                {
                    crit = pazCrit;
                }

                List<cart_accert> dbResult = base.Storage.LoadData<cart_accert>(crit);
                // Unlike the other read paths, mapping here goes through MappaAccertamentiPaziente
                // with the patient code and the whole row list.
                return this.MappaAccertamentiPaziente(codicePaziente, dbResult);
            }

            //FALLBACK
            List<IIdMw> paziente = null;
            if (codicePaziente != null && codicePaziente !="")
            {
                paziente = new List<IIdMw>();
                paziente.Add(new IdMwGeneric(codicePaziente));
            }
            // The fallback supplies no medico, no upper date bound and soloValorizzati false, and
            // keeps the three boolean flags it was given.
            return GetAccertamenti(paziente, null, apertiDopoData, null, aggiornatiDopoData, ac_code, escludi_acc_figli, soloStampabili, escludiMisure, false);
        }

        /// <summary>
        /// Same as the full overload with eseguitiDaIdMedico false, so a medico id is matched
        /// against the joined n.pa_medi column.
        /// </summary>
        public List<Accertamento> GetAccertamenti(List<IIdMw> codiciPaziente, string idMedico, DateTime? apertiDopoData, DateTime? apertiPrimaData, DateTime? aggiornatiDopoData, List<string> ac_code, bool escludi_acc_figli, bool soloStampabili, bool escludiMisure, bool soloValorizzati)
        {
            return GetAccertamenti(codiciPaziente, idMedico, apertiDopoData, apertiPrimaData, aggiornatiDopoData, ac_code, escludi_acc_figli, soloStampabili, escludiMisure, soloValorizzati, false);
        }

        /// <summary>
        /// Each filter argument adds a condition only when it is supplied, and every condition is
        /// ANDed. With no filters at all the criterion stays null and the whole joined query is
        /// loaded. Column names carry the cv. or n. alias because the query joins NOS_002. The
        /// result is never null: an empty list means nothing matched or nothing could be mapped.
        /// </summary>
        public List<Accertamento> GetAccertamenti(List<IIdMw> codiciPaziente, string idMedico, DateTime? apertiDopoData, DateTime? apertiPrimaData, DateTime? aggiornatiDopoData, List<string> ac_code, bool escludi_acc_figli, bool soloStampabili, bool escludiMisure, bool soloValorizzati, bool eseguitiDaIdMedico)
        {
            var result = new List<Accertamento>();

            try
            {
                
                var condList = new List<ICriterion>();


                if (codiciPaziente != null)
                {
                var patientList = new List<Object>();
                    // Null ids and ids with an empty IdStr are skipped. If none are left, no
                    // patient condition is added, so the query is not limited to any patient.
                    foreach (var idMw in codiciPaziente)
                    {
                        if (idMw != null && !string.IsNullOrEmpty(idMw.IdStr))
                        {
                            patientList.Add(idMw.IdStr);
                        }
                    }

                    if (patientList.Count > 0)
                    {
                        condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.In("cv.codice", System.Data.DbType.String, patientList));
                    }
                }

                // The flag picks which column the medico id is matched against: cv.userid (who
                // entered the row) when eseguitiDaIdMedico is true, otherwise the joined
                // n.pa_medi. An empty idMedico adds neither condition.
                if (eseguitiDaIdMedico && !string.IsNullOrEmpty(idMedico))
                {
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("cv.userid", System.Data.DbType.String, idMedico));
                }
                else if (!string.IsNullOrEmpty(idMedico))
                {
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("n.pa_medi", System.Data.DbType.String, idMedico));
                }


                if (apertiDopoData != null)
                {
                    // Gt and Lt are strict comparisons. A record opened exactly on apertiDopoData
                    // or on apertiPrimaData is excluded, which is why the wrapper methods move
                    // both bounds out by one day.
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("cv.data_open", System.Data.DbType.Date, apertiDopoData.Value));
                }
                if (apertiPrimaData != null)
                {
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Lt("cv.data_open", System.Data.DbType.Date, apertiPrimaData.Value));
                }
                if (aggiornatiDopoData != null)
                {
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("cv.data_upd", System.Data.DbType.Date, aggiornatiDopoData.Value));
                }
                // A non-null ac_code list is always turned into an IN condition, even when it has
                // no items.
                if (ac_code != null)
                {
                    var codesList = new List<Object>();
                    foreach (var ac in ac_code)
                    {
                        codesList.Add(ac);
                    }

                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.In("cv.ac_code", System.Data.DbType.String, codesList));
                }

                if (escludiMisure)
                {
                    var misureList = new List<object>();
                    misureList.Add("1935");
                    misureList.Add("1946");
                    misureList.Add("2609");
                    misureList.Add(" 697");
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotIn("cv.ac_code", System.Data.DbType.String, misureList));
                }

                if (escludi_acc_figli)
                {
                    var subList = new List<ICriterion>();
                    subList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("cv.rowid_master", System.Data.DbType.String, ""));
                    subList.Add(Elvetia.SqlFilter.Criterion.Restrictions.IsNull("cv.rowid_master"));
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Or(subList.ToArray()));
                }

                if (soloStampabili)
                {
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotEq("cv.ac_prn", System.Data.DbType.String, ""));
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotEq("cv.ac_prn", System.Data.DbType.String, "N"));
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.IsNotNull("cv.ac_prn"));
                }

                if (soloValorizzati)
                {
                    // The column argument here is an SQL expression. A row with a NULL or
                    // all-blank ac_val becomes '' after coalesce and trim and is excluded.
                    condList.Add(Elvetia.SqlFilter.Criterion.Restrictions.NotEq("trim(coalesce(cv.ac_val, ''))", System.Data.DbType.String, ""));
                }

                ICriterion crit = null;
                if (condList.Count != 0)
                {
                    // A single condition is used directly, and only two or more are wrapped in
                    // And.
                    if (condList.Count > 1)
                    {
                        crit = Elvetia.SqlFilter.Criterion.Restrictions.And(condList.ToArray());
                    }
                    else
                    {
                        crit = condList[0];
                    }
                }

                String sqlQuery = "select cv.* from  cart_accert cv join NOS_002 n on n.codice = cv.codice";

                List<cart_accert> accs = base.Storage.LoadData<cart_accert>(sqlQuery, crit);
                if (accs.Count > 0)
                {
                    foreach (var item in accs)
                    {
                        try
                        {
                            // Mapping runs per row inside its own try. A row that throws is logged
                            // as a warning with the row itself and skipped, so one bad row does
                            // not fail the whole query. Null mappings are dropped too.
                            var acc = this.MappaAccertamento<Accertamento>(base.Storage, item, true) as Accertamento;
                            if (acc != null)
                            {
                                result.Add(acc);
                            }
                        }
                        catch (Exception adapterEx)
                        {
                            logger.Warn(adapterEx);
                            logger.Warn(item);
                        }
                        
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures in building the criterion or loading the rows are logged and rethrown,
                // unlike the per-row mapping errors above.
                logger.Error(this, ex);
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Used for incremental reads: only records with data_upd strictly after dataAggiornamento,
        /// for all patients, with no other filter except the optional measurement exclusion.
        /// </summary>
        public List<Accertamento> GetAccertamenti(DateTime? dataAggiornamento, bool escludiMisure)
        {
            return GetAccertamenti(null, null, null, null, dataAggiornamento, null, false, false, escludiMisure, false);
        }

        /// <summary>
        /// Returns, for each patient, at most one record per CodiceAccertamento: the one with the
        /// latest DataRegistrazione among those loaded. With soloValorizzati true, records whose
        /// ValoreBreve trims to "--&gt;" are never kept. Patients with no kept record have no key.
        /// </summary>
        public Dictionary<IIdMw, List<Accertamento>> GetLastAccertamentoPerPaziente(List<IIdMw> codiciPaziente, List<string> codiciAccertamento, DateTime? dataInizio, DateTime? dataFine, bool soloValorizzati)
        {
            // The query uses strict bounds on data_open, so both ends are widened by one day. For
            // example, a start of day 10 becomes day 9, and data_open > day 9 then keeps records
            // opened on day 10.
            if (dataInizio != null)
            {
                dataInizio = dataInizio.Value.AddDays(-1);
            }
            if (dataFine != null)
            {
                dataFine = dataFine.Value.AddDays(1);
            }

            var result = new Dictionary<IIdMw, List<Accertamento>>();
            foreach (var acc in GetAccertamenti(codiciPaziente, null, dataInizio, dataFine, null, codiciAccertamento, false, false, false, soloValorizzati))
            {
                // Records without a patient id cannot be grouped and are ignored.
                if (acc.IdPazienteMw != null)
                {
                    if (result.ContainsKey(acc.IdPazienteMw))
                    {

                        var dataAccInMemoria = result[acc.IdPazienteMw];
                        Accertamento more_recent = null;
                        // Looks for a record with the same examination code that is already kept
                        // for this patient. There is at most one, because a newer record replaces
                        // the old one instead of being added beside it.
                        foreach (var acc_in_memoria in dataAccInMemoria)
                        {
                            if (acc_in_memoria.CodiceAccertamento == acc.CodiceAccertamento)
                            {
                                more_recent = acc_in_memoria;
                                break;
                            }
                        }

                        if (more_recent == null)
                        {
                            //nessun accertamento uguale in memoria
                            if (soloValorizzati && acc.ValoreBreve.Trim() != "-->" || !soloValorizzati)
                            {
                                result[acc.IdPazienteMw].Add(acc);
                            }

                        }
                        else
                        {
                            // Replacement needs a strictly later DataRegistrazione. With equal
                            // dates the record that came first in the query result stays.
                            if (more_recent.DataRegistrazione < acc.DataRegistrazione
                                && (soloValorizzati && acc.ValoreBreve.Trim() != "-->" || !soloValorizzati))
                            {
                                result[acc.IdPazienteMw].Remove(more_recent);
                                result[acc.IdPazienteMw].Add(acc);
                            }
                        }

                    }
                    else
                    {
                        // prima volta
                        if (soloValorizzati && acc.ValoreBreve.Trim() != "-->" || !soloValorizzati)
                        {
                            var lista = new List<Accertamento>();
                            lista.Add(acc);
                            result.Add(acc.IdPazienteMw, lista);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Records tied to this medico through the joined n.pa_medi column, with data_open widened
        /// by one day at each end as in GetLastAccertamentoPerPaziente. A null medico id applies no
        /// medico filter.
        /// </summary>
        public List<Accertamento> GetAccertamentiFromMedico(string idMedico, List<string> codiciAccertamento, DateTime? dataInizio, DateTime? dataFine)
        {
            if (dataInizio != null)
            {
                dataInizio = dataInizio.Value.AddDays(-1);
            }
            if (dataFine != null)
            {
                dataFine = dataFine.Value.AddDays(1);
            }

            return GetAccertamenti(null, idMedico, dataInizio, dataFine, null, codiciAccertamento, false, false, false, false);
        }

        /// <summary>
        /// Same as GetAccertamentiFromMedico except that eseguitiDaIdMedico is true, so idMedico is
        /// matched against cv.userid instead of n.pa_medi.
        /// </summary>
        public List<Accertamento> GetAccertamentiEseguitiDalMedico(string idMedico, List<string> codiciAccertamento, DateTime? dataInizio, DateTime? dataFine)
        {
            if (dataInizio != null)
            {
                dataInizio = dataInizio.Value.AddDays(-1);
            }
            if (dataFine != null)
            {
                dataFine = dataFine.Value.AddDays(1);
            }

            return GetAccertamenti(null, idMedico, dataInizio, dataFine, null, codiciAccertamento, false, false, false, false, true);
        }

        /// <summary>
        /// "new" hides an inherited member with the same signature. Calls made through a base-typed
        /// reference will not reach this method.
        /// </summary>
        new public bool? GetOrigineSpesaIndotto(string indotto)
        {
            return base.get__origine_spesa_indotto__from_indotto(indotto);
        }

        /// <summary>
        /// Delegates to the base helper. Any exception is logged and rethrown.
        /// </summary>
        public DateTime? GetDataRichiesta(Accertamento acc)
        {
            try
            {
                return base.get_data_richiesta(acc);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Delegates to the base helper. Any exception is logged and rethrown.
        /// </summary>
        public DateTime? GetDataEsecuzione(Accertamento acc)
        {
            try
            {
                return base.get_dataEsecuzione(acc);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Looks up accCode through a separate AccertamentoAdapter, which the using block disposes.
        /// When the code is found, its id, nomenclature code, price, nomenclature source and
        /// initial branch overwrite the record's values, while the name is filled only if it is
        /// empty. The record is then stored through the list overload.
        /// </summary>
        [Obsolete("Please don't use anymore.")]
        public bool Store(Accertamento accertamento, bool forceInsert,string accCode)
        {
            Accertamento accCod = null;
            using (var adater = new AccertamentoAdapter(BackEnd))
            {
                accCod = adater.GetAccertamentoByID(accCode);
            }
            //fallback on characterization
            if (accCod != null)
            {
                accertamento.CodiceAccertamento = accCod.Id;
                if (string.IsNullOrEmpty(accertamento.Nome))
                    accertamento.Nome = accCod.Nome;
                accertamento.CodiceAccertamentoNomenclatore = accCod.CodiceAccertamentoNomenclatore;
                accertamento.Prezzo = accCod.Prezzo;
                accertamento.FonteNomenclatore = accCod.FonteNomenclatore;
                accertamento.BrancaIniziale = accCod.BrancaIniziale;
            }
            var list = new List<Accertamento>();
            list.Add(accertamento);
            return Store(list, forceInsert);
        }

        /// <summary>
        /// Returns false for a null list and true for an empty one. Because &amp;&amp;
        /// short-circuits, once base.Store returns false for one item, base.Store is no longer
        /// called for the items after it.
        /// </summary>
        public bool Store(List<Accertamento> accertamenti, bool forceInsert)
        {
            try
            {
                if (null != accertamenti)
                {
                    bool result = true;
                    foreach (var item in accertamenti)
                    {
                        result = result && base.Store(item, forceInsert);
                    }

                    return result;
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);

                throw ex;
            }
        }

        /// <summary>
        /// Writes rows already grouped by their DB model type, such as those built by GetDbModel,
        /// through the base InsertAbstract.
        /// </summary>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            return InsertAbstract(dizDbModel, forceInsert);
        }

        /// <summary>
        /// Mappa returns the cart_accert row and fills localitaList with any related cart_mlocal
        /// rows. Each row is passed through LenghtChecker before being added under its type key, so
        /// one call can contribute rows of both types to dizDbModel.
        /// </summary>
        public void GetDbModel(Accertamento objAccertamento, Dictionary<Type, IList> dizDbModel)
        {
            var localitaList = new List<cart_mlocal>();
            var tmpAcc = Mappa(objAccertamento, localitaList);
            if (tmpAcc != null)
            {
                var accToSave = LenghtChecker.GetInsertableObject<cart_accert>(tmpAcc, true);
                base.AddToDictionary<cart_accert>(dizDbModel, accToSave);
            }

            if (localitaList != null)
            {
                foreach (var item in localitaList)
                {
                    var localitaToSave = LenghtChecker.GetInsertableObject<cart_mlocal>(item, true);
                    base.AddToDictionary<cart_mlocal>(dizDbModel, localitaToSave);
                }
            }
        }

        /// <summary>
        /// List&lt;Accertamento&gt; cannot be converted to List&lt;IAccertamento&gt;, so the items
        /// are copied into a new list for DeleteAbstract. A null list returns -1 without deleting
        /// anything.
        /// </summary>
        public int Delete(List<Accertamento> accertamenti, IIdMw userId, bool inserisciInDelStory)
        {
            if (null != accertamenti)
            {
                var result = new List<IAccertamento>(accertamenti);

                return DeleteAbstract(result, userId, inserisciInDelStory);
            }

            return -1;
        }

        /// <summary>
        /// Marks a row as having an attachment. The update runs only when valoreBreve is null or
        /// blank; otherwise nothing is written and -1 is returned. Exceptions, including one from a
        /// null idMwPaziente, are logged and swallowed, and -1 is returned.
        /// </summary>
        public int AggiungiAllegatoARisultato(IIdMw idMwPaziente, String rowid, String valoreBreve, IIdMw idUser)
        {
            var result = -1;

            try
            {
                if (string.IsNullOrWhiteSpace(valoreBreve))
                {
                    /* Aggiornare la colonna ac_val
                     * e la colonna data_upd
                     * e la colonna time_last
                     * e la colonna userid
                     * 
                     * where rowid = '???' and codice = '???'
                     */

                    var addedClumnList = new List<ICriterion>();

                    // These Eq criteria serve as the list of column assignments for UpdateData,
                    // not as filters.
                    addedClumnList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("ac_val", System.Data.DbType.String, "<allegato>"));
                    // One timestamp is read once and written to both data_upd and time_last, so
                    // the two columns always match.
                    DateTime timestamp = DateTime.Now;
                    addedClumnList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("data_upd", System.Data.DbType.DateTime, timestamp));
                    addedClumnList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("time_last", System.Data.DbType.DateTime, timestamp));
                    
                    // Without a user the userid column is not changed.
                    if(idUser != null)
                    {
                        addedClumnList.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("userid", System.Data.DbType.String, idUser.IdStr));
                    }
                    
                    // The update is limited to the row with this rowid that also belongs to the
                    // given patient.
                    var crit = Elvetia.SqlFilter.Criterion.Restrictions.And(
                        Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid", System.Data.DbType.String, rowid),
                        Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, idMwPaziente.IdStr)
                        );

                    result = base.Storage.UpdateData<cart_accert>(addedClumnList, crit);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return result;
        }
        /// <summary>
        /// Loads the child records whose rowid_master equals the parent id, limited to the patient.
        /// Returns null for a null patient or a blank parent id, and also when no child exists.
        /// </summary>
        public List<Accertamento> GetAnaliti(IIdMw idPaziente, string idAccertamentoPadre)
        {
            try
            {
                if (idPaziente == null || string.IsNullOrWhiteSpace(idAccertamentoPadre))
                {
                    return null;
                }

                var result = default(List<Accertamento>);

                /* select * from cart_accert where rowid_master = 'idAccertamentoPadre' and codice = 'idPaziente'
                 */
                var def = Elvetia.SqlFilter.Criterion.Restrictions.And(
                    Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, idPaziente.IdStr),
                    Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid_master", System.Data.DbType.String, idAccertamentoPadre)
                    );

                var accs = base.Storage.LoadData<cart_accert>(def);

                if (accs.Count > 0)
                {
                    result = new List<Accertamento>(accs.Count);

                    foreach (var item in accs)
                    {
                        // Same per-row mapping as GetAccertamentoByIDS: there is no per-row try
                        // here, so one failing row makes the whole call log the error and rethrow.
                        var acc = this.MappaAccertamento<Accertamento>(base.Storage, item, true) as Accertamento;
                        result.Add(acc);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex);

                throw ex;
            }
        }
    }
}
