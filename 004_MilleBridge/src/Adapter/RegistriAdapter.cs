/*
 * Reads, saves and deletes Registro objects stored as rows of the cart_concessioni_pip table,
 * telling them apart from other rows by an incent_code made of "REG" followed by the registry
 * number. The read methods build filter criteria and pass them to the base class's GetConcessioni,
 * then cast each result with converter. The write paths go the other way through
 * ConvertToCartConcessioniPip, which puts the "REG" prefix back on the code that
 * CompleteAbstractObject strips off. Delete uses Storage directly and can also record a delstory
 * row for each deleted row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvetia.SqlFilter.Criterion;
using log4net;
using MilleBridge.Adapter.Abstract;
using Beans;
using MilleBridge.DBModel;
using Npgsql;
using Utility;

namespace MilleBridge.Adapter
{
    public class RegistriAdapter : AbstractConcessioneAdapter<Registro>, MilleBridge.Adapter.Interface.IRegistriAdapter<Registro>
    {
        private static ILog logger = LogManager.GetLogger(typeof(RegistriAdapter));

        public RegistriAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }
        /// <summary>
        /// Both arguments are required; if either is empty, no query runs and null is returned. The
        /// row must match rowid and patient code and carry a "REG" prefix. Null is also returned
        /// when the query finds no row or more than one.
        /// </summary>
        public Registro GetRegistroByID(String idConcessione, string codicePaziente)
        {
            try
            {
                Registro toReturn = null;
                if (!string.IsNullOrEmpty(idConcessione) && !string.IsNullOrEmpty(codicePaziente))
                {                    
                    var criterion = Restrictions.And(new List<ICriterion>() { 
                        Restrictions.Eq("rowid", System.Data.DbType.String, idConcessione),
                        Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente),
                        Restrictions.Like("incent_code", "REG%")
                    }.ToArray());
                    var items = GetConcessioni(criterion).ConvertAll<Registro>(converter);
                    if (items != null && items.Count == 1)
                    {
                        toReturn = items[0]; 
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns null when codiceRegistro is empty. The code is matched exactly as "REG" +
        /// codiceRegistro with no trimming, so "12" matches only "REG12". The patient and doctor
        /// filters are added only when they are given.
        /// </summary>
        public List<Registro> GetRegistroByCodiceRegistro(String codiceRegistro, string codicePaziente, string codiceMedico)
        {
            try
            {
                if (!string.IsNullOrEmpty(codiceRegistro))
                {
                    List<ICriterion> lstToAnd = new List<ICriterion>();

                    if (!string.IsNullOrEmpty(codicePaziente))
                    {
                        lstToAnd.Add(Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente));
                    }
                    if (!string.IsNullOrEmpty(codiceMedico))
                    {
                        lstToAnd.Add(Restrictions.Eq("userid", System.Data.DbType.String, codiceMedico));
                    }
                    lstToAnd.Add(Restrictions.Eq("incent_code", System.Data.DbType.String, "REG" + codiceRegistro));
                    var criterion = Restrictions.And(lstToAnd.ToArray());
                    return GetConcessioni(criterion).ConvertAll(converter);
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// The as-cast yields null for any input that is not a Registro, and ConvertAll keeps those
        /// nulls in the resulting list.
        /// </summary>
        protected override Registro converter(Beans.Abstract.AbstractAutorizzazione input)
        {
            return input as Registro;
        }
        /// <summary>
        /// Drops the first three characters, so a stored code "REG12" becomes NumeroRegistro "12".
        /// Substring throws if codice is shorter than three characters.
        /// </summary>
        protected override void CompleteAbstractObject(string codice, Beans.Abstract.AbstractAutorizzazione abAuth)
        {
            ((Registro)abAuth).NumeroRegistro = codice.Substring(3);
        }

        /// <summary>
        /// A null or empty patient code returns registries for every patient. With a date, only
        /// rows whose data_upd is strictly later are returned.
        /// </summary>
        public List<Registro> GetRegistriByPatient(string codicePaziente, DateTime? dataAggiornamento)
        {
            try
            {
                List<Registro> toReturn = new List<Registro>();
                var lstToAnd = new List<ICriterion>();

                // This prefix filter is always added, so the list is never empty and the criterion
                // is at least this Like.
                lstToAnd.Add(Restrictions.Like("incent_code", "REG%"));

                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    lstToAnd.Add(Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente));
                }
                if(dataAggiornamento.HasValue)
                {
                    lstToAnd.Add(Restrictions.Gt("data_upd", System.Data.DbType.Date, dataAggiornamento.Value));
                }

                ICriterion criterion = null;
                if (lstToAnd.Count != 0)
                {
                    if (lstToAnd.Count > 1)
                    {
                        criterion = Restrictions.And(lstToAnd.ToArray());
                    }
                    else
                    {
                        criterion = lstToAnd[0];
                    }
                }
                return GetConcessioni(criterion).ConvertAll(converter); 
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same as GetRegistriByPatient with no patient filter.
        /// </summary>
        public List<Registro> GetRegistri(DateTime? dataAggiornamento)
        {
            return GetRegistriByPatient(null, dataAggiornamento);
        }

        /// <summary>
        /// Mappa fills the common columns, then incent_code is rebuilt from NumeroRegistro. For
        /// NumeroRegistro "12" this gives "REG12", the reverse of CompleteAbstractObject.
        /// </summary>
        private cart_concessioni_pip ConvertToCartConcessioniPip(Registro concessione)
        {
            cart_concessioni_pip toStore = Mappa(concessione);
            toStore.incent_code = "REG" + concessione.NumeroRegistro;            
            return toStore;
        }
        /// <summary>
        /// Returns false for a null or empty list, and also when nothing could be converted. Null
        /// entries are skipped during conversion.
        /// </summary>
        public bool Store(List<Registro> registri, bool forceInsert)
        {
            try
            {
                if (registri == null)
                {
                    return false;
                }
                bool toReturn = false;
                List<cart_concessioni_pip> toStore = new List<cart_concessioni_pip>();
                foreach (var registro in registri)
                {
                    if (registro != null)
                    {
                        var reg = ConvertToCartConcessioniPip(registro);
                        // Passes each row through LenghtChecker before saving. GetDbModel calls
                        // the same method with true.
                        var insertable = LenghtChecker.GetInsertableObject<cart_concessioni_pip>(reg, false);
                        toStore.Add(insertable);                        
                    }
                }
                List<object> toReturnObj = new List<object>(); 
                if (toStore.Count > 0)
                {
                    // The whole batch goes to SaveOnDb as one element of an outer object list.
                    toReturnObj.Add(toStore);
                    // Success is judged against registri.Count, which counts null entries too.
                    // With three items, one of them null, two rows are saved, and SaveOnDb must
                    // still return 3 for this to report true.
                    if (SaveOnDb(toReturnObj, forceInsert) == registri.Count)
                    {
                        toReturn = true;
                    }
                }

                return toReturn;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }
        /// <summary>
        /// Converts and length-checks a single Registro and adds the row to the caller's dictionary
        /// through AddToDictionary. Nothing is written to the database here.
        /// </summary>
        public void GetDbModel(Registro objRegistro, Dictionary<Type, IList> dizDbModel)
        {
            var resMap = ConvertToCartConcessioniPip(objRegistro);
            if(resMap != null)
            {
                resMap = LenghtChecker.GetInsertableObject<cart_concessioni_pip>(resMap, true);
                AddToDictionary(dizDbModel, resMap);
            }
        }

        /// <summary>
        /// Returns -1 for a null list; otherwise returns the sum of the counts that
        /// Storage.DeleteData reports. Per-row errors are logged and skipped, so one failing row
        /// does not stop the others.
        /// </summary>
        public int Delete(List<Registro> registri, Beans.Interface.IIdMw userId, bool inserisciInDelStory)
        {
            if (registri == null)
            {
                return -1;
            }
            int count = 0;
            List<cart_concessioni_pip> toDelete = new List<cart_concessioni_pip>();
            // If converting a row throws, the error is logged and the loop ends there. Rows
            // already converted are still deleted below.
            try
            {
                foreach (var registro in registri)
                {
                    if (registro != null)
                    {
                        var reg = ConvertToCartConcessioniPip(registro);
                        if (reg != null)
                        {
                            toDelete.Add(reg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            foreach (var registro in toDelete)
            {
                try
                {
                    List<ICriterion> lstToAnd = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(registro.codice))
                    {
                        lstToAnd.Add(Restrictions.Eq("codice", System.Data.DbType.String, registro.codice));
                    }                    
                    if (!string.IsNullOrEmpty(registro.rowid))
                    {
                        lstToAnd.Add(Restrictions.Eq("rowid", System.Data.DbType.String, registro.rowid));
                    }

                    // A row is deleted only when both codice and rowid are present. With just one
                    // of them the count is 1 and the row is skipped, so a partial key never widens
                    // the delete.
                    if (lstToAnd.Count > 1)
                    {
                        var criterion = Restrictions.And(lstToAnd.ToArray());

                        delstory del = null;
                        // The audit row records the deleted row's key, the table name taken from
                        // the type, and the caller's id. data_upd and time_last share one
                        // timestamp. userId must be non-null when this flag is set.
                        if (inserisciInDelStory)
                        {
                            del = new delstory();
                            del.codice = registro.codice;
                            del.data_upd = DateTime.Now;
                            del.ds_id = GetDelStoryUniqueId();
                            del.riga_id = registro.rowid;
                            del.tabella = typeof(cart_concessioni_pip).Name;
                            del.time_last = del.data_upd;
                            del.userid = userId.IdStr;
                        }
                        count += Storage.DeleteData<cart_concessioni_pip>(criterion, del);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            return count;
        }

        /// <summary>
        /// Builds the pair of base SQL and criterion that GetConcessioni(sql, criterion) expects;
        /// both public dictionary methods below use it. The criteria use the alias n so they stay
        /// unambiguous when nos_002 is joined.
        /// </summary>
        private KeyValuePair<string, ICriterion> getFilter(List<string> codiceRegistro, string idMedicoTitolare, List<Beans.Interface.IIdMw> idPazienti, DateTime? dataApertura, DateTime? dataAggiornamento)
        {
            List<ICriterion> lstToAnd = new List<ICriterion>();
            var sql = "SELECT n.* from cart_concessioni_pip n ";
            List<object> lstIncentCodes = new List<object>();
            if(codiceRegistro != null && codiceRegistro.Count > 0)
            {
                // Blank codes are skipped and the rest are trimmed and prefixed, so [" 12", ""]
                // becomes ["REG12"].
                foreach(var item in codiceRegistro)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        lstIncentCodes.Add("REG" + item.Trim());
                    }
                }
            }
            if (lstIncentCodes.Count > 0)
            {
                lstToAnd.Add(Restrictions.In("n.incent_code", System.Data.DbType.String, lstIncentCodes));
            }
            else
            {
                // When no usable registry code is given, the filter falls back to every "REG" row
                // instead of matching nothing.
                lstToAnd.Add(Restrictions.Like("n.incent_code", "REG%"));
            }
            if (!string.IsNullOrEmpty(idMedicoTitolare))
            {
                // The join to nos_002 is added only when a doctor is given; results are then
                // limited to patients whose pa_medi equals that doctor.
                sql += " join nos_002 nos ON nos.codice = n.codice ";
                lstToAnd.Add(Restrictions.Eq("nos.pa_medi", System.Data.DbType.String, idMedicoTitolare));
            }
            var lstIdPaz = new List<object>();
            if (idPazienti != null && idPazienti.Count > 0)
            {
                foreach(var idPaz in idPazienti)
                {
                    // Null ids and blank IdStr values are ignored. If none remain, no patient
                    // filter is applied and all patients are included.
                    if(idPaz != null && !string.IsNullOrWhiteSpace(idPaz.IdStr))
                    {
                        lstIdPaz.Add(idPaz.IdStr);
                    }
                }
            }
            if(lstIdPaz.Count > 0)
            {
                lstToAnd.Add(Restrictions.In("n.codice", System.Data.DbType.String, lstIdPaz));
            }
            if (dataApertura.HasValue)
            {
                // Opening date is inclusive (>= on data_autorizzazione). The update date below is
                // strictly greater than.
                lstToAnd.Add(Restrictions.Ge("n.data_autorizzazione", System.Data.DbType.Date, dataApertura.Value));
            }
            if (dataAggiornamento.HasValue)
            {
                lstToAnd.Add(Restrictions.Gt("n.data_upd", System.Data.DbType.DateTime, dataAggiornamento.Value));
            }
            ICriterion criterion = null;
            if (lstToAnd.Count != 0)
            {
                if (lstToAnd.Count > 1)
                {
                    criterion = Restrictions.And(lstToAnd.ToArray());
                }
                else
                {
                    criterion = lstToAnd[0];
                }
            }
            return new KeyValuePair<string, ICriterion>(sql, criterion);
        }

        /// <summary>
        /// Groups the matching rows by registry number and lists each row's patient id. Rows
        /// REG12/A, REG12/B and REG7/A give {"12": [A, B], "7": [A]}. A patient with several rows
        /// in one registry appears once per row. When nothing matches, the result is an empty
        /// dictionary, not null.
        /// </summary>
        public Dictionary<string, List<Beans.Interface.IIdMw>> GetIdPazientiByCodiceRegistro(List<string> codiceRegistro, string idMedicoTitolare, List<Beans.Interface.IIdMw> idPazienti, DateTime? dataApertura, DateTime? dataAggiornamento)
        {
            try
            {
                var filtro = getFilter(codiceRegistro, idMedicoTitolare, idPazienti, dataApertura, dataAggiornamento);
                var lstRegistri = GetConcessioni(filtro.Key, filtro.Value).ConvertAll<Registro>(converter);
                Dictionary<string, List<Beans.Interface.IIdMw>> toReturn = new Dictionary<string, List<Beans.Interface.IIdMw>>();
                if (lstRegistri != null && lstRegistri.Count > 0)
                {
                    toReturn = lstRegistri.GroupBy(x => x.NumeroRegistro).ToDictionary(y => y.Key, z => z.Select(u => u.IdPazienteMw).ToList());
                }
                return toReturn;                
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        public Dictionary<string, List<Registro>> GetRegistriPaziente(List<string> codiceRegistro, string idMedicoTitolare, List<Beans.Interface.IIdMw> idPazienti, DateTime? dataApertura, DateTime? dataAggiornamento)
        {
            try
            {
                var filtro = getFilter(codiceRegistro, idMedicoTitolare, idPazienti, dataApertura, dataAggiornamento);
                var lstRegistri = GetConcessioni(filtro.Key, filtro.Value).ConvertAll<Registro>(converter);
                Dictionary<string, List<Registro>> toReturn = new Dictionary<string, List<Registro>>();
                if (lstRegistri != null && lstRegistri.Count > 0)
                {
                    // Registries whose IdPazienteMw is null are grouped together under the
                    // empty-string key.
                    toReturn = lstRegistri.GroupBy(x => x.IdPazienteMw != null ? x.IdPazienteMw.IdStr : "").ToDictionary(y => y.Key, z => z.ToList());
                }
                return toReturn;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

    }

}
