/*
 * Reads and writes patient description rows (cart_descriz) and converts them to and from SOVP
 * beans, using the inherited Storage and SaveOnDb. Each query builds a list of equality and range
 * criteria, joins them with Restrictions.And when there are two or more, and maps each loaded row
 * through MappaDescrizione. Writing works in two ways. Store maps, length-checks and saves a whole
 * list in one call, while GetDbModel collects single rows into a type-keyed dictionary that Insert
 * saves later. Delete maps beans back to rows only to read their patient code and row id, and can
 * record each deletion in delstory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Beans;
using Beans.Interface;
using log4net;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Adapter per l'invio delle descrizioni verso Car
    /// </summary>
    public class DescrizioniAdpater : AbstractAdapter, IDescrizioniAdapter<SOVP>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DescrizioniAdpater));

        /// <summary>
        /// Connection parameters are passed unchanged to the base adapter.
        /// </summary>
        public DescrizioniAdpater(DBConnectionParams BackEnd)
            : base(BackEnd)
        {
        }

        #region IDescrizioniAdapter<SOVP> Members

        /// <summary>
        /// Looks up one description by row id within one patient. Both arguments are required: if
        /// either is null or empty, no query runs and null is returned. When several rows match,
        /// only the first one loaded is mapped.
        /// </summary>
        public SOVP GetDescrizioneByID(string idDescrizione, string codicePaziente)
        {
            try
            {
                SOVP sovp = null;
                if (!String.IsNullOrEmpty(idDescrizione) && !String.IsNullOrEmpty(codicePaziente))
                {
                    IList<ICriterion> criteri = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(idDescrizione))
                    {
                        criteri.Add(Restrictions.Eq("rowid", DbType.String, idDescrizione));
                    }
                    if (!String.IsNullOrEmpty(codicePaziente))
                    {
                        criteri.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    ICriterion criterio = null;
                    if (criteri.Count > 0)
                    {
                        if (criteri.Count > 1)
                        {
                            // Both criteria are always present here, so the row must match the id
                            // and the patient code together.
                            criterio = Restrictions.And(criteri.ToArray());
                        }
                        else
                        {
                            criterio = criteri[0];
                        }
                    }
                    IList<cart_descriz> descrizione = Storage.LoadData<cart_descriz>(criterio);
                    if (descrizione.Count > 0)
                    {
                        sovp = MappaDescrizione(descrizione[0]);
                    }
                }
                return sovp;
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown, so callers still receive the exception.
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// This overload has no opening-date range: it passes null for both bounds, so those
        /// filters are left out.
        /// </summary>
        public List<SOVP> GetDescrizioniByPatient(string codicePaziente, DateTime? dataAggiornamento, string codiceProblema)
        {
            return GetDescrizioniByPatient(codicePaziente, dataAggiornamento, codiceProblema, null, null);
        }

        /// <summary>
        /// Each argument adds a filter only when it is set. Patient and problem codes match by
        /// equality, the update date must be strictly later than dataAggiornamento, and data_open
        /// must lie between the two bounds inclusive, passed as DbType.Date. Example: patient "P1"
        /// with only dataEffettuazioneDa set gives codice = P1 AND data_open &gt;= that date.
        /// </summary>
        public List<SOVP> GetDescrizioniByPatient(string codicePaziente, DateTime? dataAggiornamento,
            string codiceProblema, DateTime? dataEffettuazioneDa, DateTime? dataEffetuazioneA)
        {
            try
            {
                List<SOVP> descrizioniMappate = new List<SOVP>();
                IList<ICriterion> criteri = new List<ICriterion>();

                if (!String.IsNullOrEmpty(codicePaziente))
                {
                    criteri.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                }
                if (dataAggiornamento != null)
                {
                    criteri.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
                }
                if (!String.IsNullOrEmpty(codiceProblema))
                {
                    criteri.Add(Restrictions.Eq("pb_code", DbType.String, codiceProblema));
                }
                if (dataEffettuazioneDa.HasValue)
                {
                    criteri.Add(Restrictions.Ge("data_open", DbType.Date, dataEffettuazioneDa.Value));
                }
                if (dataEffetuazioneA.HasValue)
                {
                    criteri.Add(Restrictions.Le("data_open", DbType.Date, dataEffetuazioneA.Value));
                }

                ICriterion criterio = null;
                // A single filter is used as it is instead of being wrapped in And. With no
                // filters, criterio stays null and is passed to LoadData that way.
                if (criteri.Count > 0)
                {
                    if (criteri.Count > 1)
                    {
                        criterio = Restrictions.And(criteri.ToArray());
                    }
                    else
                    {
                        criterio = criteri[0];
                    }
                }

                IList<cart_descriz> descrizioni = Storage.LoadData<cart_descriz>(criterio);
                if (descrizioni.Count > 0)
                {
                    foreach (cart_descriz cd in descrizioni)
                    {
                        // The null check keeps null entries out of the returned list.
                        SOVP mappedSovp = MappaDescrizione(cd);
                        if (mappedSovp != null)
                        {
                            descrizioniMappate.Add(mappedSovp);
                        }
                    }
                }
                return descrizioniMappate;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }

        }

        /// <summary>
        /// Loads the descriptions of every patient and problem, filtered only by update date when
        /// one is given; the empty strings turn off the code filters.
        /// </summary>
        public List<SOVP> GetDescrizioni(DateTime? dataAggiornamento)
        {
            return GetDescrizioniByPatient(String.Empty, dataAggiornamento, String.Empty);
        }

        /// <summary>
        /// Builds a SOVP from a row. When the IdMwPatient or IdMwUser constructor throws for a
        /// code, the code is kept as an IdMwGeneric instead, so one malformed id does not stop the
        /// mapping.
        /// </summary>
        private SOVP MappaDescrizione(cart_descriz cd)
        {
            try
            {
                SOVP sovp = new SOVP();

                //Id paziente
                try
                {
                    sovp.IdPazienteMw = new IdMwPatient(cd.codice);
                }
                catch
                {
                    sovp.IdPazienteMw = new IdMwGeneric(cd.codice);
                }

                //data e orario di open
                sovp.DataOpen = cd.data_open;
                sovp.DataAggiornamento = cd.data_upd;

                //id descrizione
                sovp.Id = cd.rowid;

                //composizione orario come stringa HH:mm
                int index = -1;

                // The ora field holds the time of day as text. When it parses as hours:minutes,
                // that time is added to data_open. Example: data_open on some day at 00:00 with
                // ora "09:30" gives 09:30 on that day. A missing colon, non-numeric parts or a
                // null data_open leave DataOpen as it was loaded.
                if (!String.IsNullOrEmpty(cd.ora))
                {
                    //aggiorno l'ora con il contenuto del campo time
                    if (sovp.DataOpen.HasValue)
                    {
                        //Parse Time from Field time "HH:mm"
                        if ((index = cd.ora.IndexOf(":")) != -1)
                        {
                            String hours = cd.ora.Substring(0, index);
                            // The minutes are everything after the first colon. So "9:30:15" fails
                            // TryParse on "30:15", and no time is added.
                            String minutes = cd.ora.Substring(cd.ora.IndexOf(":") + 1);
                            int hourInt;
                            int minutesInt;
                            if (int.TryParse(hours, out hourInt) && int.TryParse(minutes, out minutesInt))
                            {
                                sovp.DataOpen = sovp.DataOpen.Value.AddHours(hourInt);
                                sovp.DataOpen = sovp.DataOpen.Value.AddMinutes(minutesInt);
                            }
                        }
                    }
                }


                //id medico
                try
                {
                    sovp.IdMedico = new IdMwUser(cd.userid);
                }
                catch
                {
                    sovp.IdMedico = new IdMwGeneric(cd.userid);
                }

                //codice descrizione stampa
                sovp.CodiceProblema = cd.pb_code;

                //descrizione
                sovp.Descrizione = cd.de_descr;

                //tipo
                if (!String.IsNullOrEmpty(cd.de_flag))
                {
                    // Tipo is set only from a non-empty flag; otherwise it keeps the SOVP default.
                    sovp.Tipo = Utils.StringToSovpType(cd.de_flag);
                }

                //info aggiuntive
                sovp.InfoAggiuntive = cd.de_code;

                return sovp;

            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds a row from a bean, for writing or for deleting. Any exception is logged and null
        /// is returned instead of rethrowing; Delete and GetDbModel skip null results.
        /// </summary>
        private cart_descriz MappaDescrizione(SOVP sovp)
        {
            try
            {
                cart_descriz descrizione = new cart_descriz();

                //Codice paziente
                if (sovp.IdPazienteMw != null)
                {
                    descrizione.codice = sovp.IdPazienteMw.IdStr;
                }

                //Data di open e data aggiornamento
                if (sovp.DataOpen != null)
                {
                    // data_open falls back from DataOpen to DataAggiornamento and then to the
                    // current time, so the row always has an opening date. ora is later written
                    // from this same value as HH:mm.
                    descrizione.data_open = sovp.DataOpen.Value;
                }
                else if (sovp.DataAggiornamento != null)
                {
                    descrizione.data_open = sovp.DataAggiornamento.Value;
                }
                else
                {
                    descrizione.data_open = DateTime.Now;
                }

                // data_upd and time_last both take the update time, or copy data_open when no
                // update time is given.
                if (sovp.DataAggiornamento != null)
                {
                    descrizione.data_upd = sovp.DataAggiornamento.Value;
                    descrizione.time_last = sovp.DataAggiornamento.Value;
                }
                else
                {
                    descrizione.data_upd = descrizione.data_open;
                    descrizione.time_last = descrizione.data_open;
                }

                //Info aggiuntive
                descrizione.de_code = sovp.InfoAggiuntive;

                //Descrizione
                descrizione.de_descr = sovp.Descrizione;

                //Tipo
                if (sovp.Tipo != null)
                {
                    descrizione.de_flag = Utils.SOVPTypeToString(sovp.Tipo.Value);
                }

                //orario Open
                descrizione.ora = descrizione.data_open.ToString("HH:mm");

                //Problema
                descrizione.pb_code = sovp.CodiceProblema;

                //Id dlela descrizione
                descrizione.rowid = sovp.Id;

                //id medico
                if (sovp.IdMedico != null)
                {
                    descrizione.userid = sovp.IdMedico.IdStr;
                }


                return descrizione;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                return null;
            }
        }

        /// <summary>
        /// Maps every non-null bean, trims it through LenghtChecker and saves the whole batch in
        /// one SaveOnDb call. The result is true only when SaveOnDb reports exactly as many rows as
        /// the input list has entries. A null list returns false, and an empty list stores nothing
        /// and returns false.
        /// </summary>
        public bool Store(List<SOVP> descrizioni, bool forceInsert)
        {
            try
            {
                //check parametri
                if (descrizioni == null)
                {
                    return false;
                }

                bool storeResult = false;
                List<cart_descriz> tmpList = new List<cart_descriz>();
                List<object> toBeInserted = new List<object>();

                foreach (SOVP s in descrizioni)
                {
                    if (s != null)
                    {
                        cart_descriz descrizione = MappaDescrizione(s);
                        cart_descriz mappedDescrizione = LenghtChecker.GetInsertableObject<cart_descriz>(descrizione);
                        tmpList.Add(mappedDescrizione);
                    }
                }

                //chiamata dao
                if (tmpList.Count > 0)
                {
                    // The rows go in as a single nested list, the same shape Insert passes to
                    // SaveOnDb.
                    toBeInserted.Add(tmpList);
                    if (SaveOnDb(toBeInserted, forceInsert) == descrizioni.Count)
                    {
                        storeResult = true;
                    }
                }

                return storeResult;

            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Saves the cart_descriz rows gathered by GetDbModel and ignores any other types in the
        /// dictionary. True means SaveOnDb reported at least one row. Errors are logged and return
        /// false rather than raising an exception.
        /// </summary>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            bool storeResult = false;
            List<object> toBeInserted = null;
            try
            {
                toBeInserted = new List<object>();
                if (dizDbModel.ContainsKey(typeof(cart_descriz)))
                {
                    toBeInserted.Add(dizDbModel[typeof(cart_descriz)]);
                }

                if ((toBeInserted.Count > 0) && (SaveOnDb(toBeInserted, forceInsert) > 0))
                {
                    storeResult = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return storeResult;
        }

        /// <summary>
        /// Collects one bean for a later Insert. The row is mapped, passed to LenghtChecker with
        /// the extra flag set, and added through AddToDictionary; Insert then reads it back under
        /// typeof(cart_descriz). A bean that fails to map is left out without notice.
        /// </summary>
        public void GetDbModel(SOVP objDescrizione, Dictionary<Type, IList> dizDbModel)
        {
            cart_descriz insertCD = MappaDescrizione(objDescrizione);
            if (insertCD != null)
            {
                insertCD = LenghtChecker.GetInsertableObject<cart_descriz>(insertCD, true);
                AddToDictionary(dizDbModel, insertCD);
            }
        }

        /// <summary>
        /// Deletes descriptions by patient code and row id and returns the number of rows Storage
        /// reports deleted, or -1 for a null list. An exception while collecting ends the
        /// collecting loop, but rows already collected are still deleted. Each delete has its own
        /// try, so one failure is logged and the rest continue.
        /// </summary>
        public int Delete(List<SOVP> descrizioni, IIdMw userId, bool inserisciInDelStory)
        {
            if (descrizioni == null)
            {
                return -1;
            }

            int deletedItems = 0;
            IList<cart_descriz> rowTobeDeleted = new List<cart_descriz>();

            try
            {
                foreach (SOVP s in descrizioni)
                {
                    if (s != null)
                    {
                        cart_descriz descrizione = MappaDescrizione(s);
                        if (descrizione != null)
                        {
                            rowTobeDeleted.Add(descrizione);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            //eliminazione    
            foreach (cart_descriz cd in rowTobeDeleted)
            {
                try
                {
                    IList<ICriterion> criteri = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(cd.codice))
                    {
                        criteri.Add(Restrictions.Eq("codice", DbType.String, cd.codice));
                    }
                    if (!String.IsNullOrEmpty(cd.rowid))
                    {
                        criteri.Add(Restrictions.Eq("rowid", DbType.String, cd.rowid));
                    }
                    // Both patient code and row id are required. A row missing either one is
                    // skipped rather than deleted by a looser filter.
                    if (criteri.Count > 1)
                    {
                        ICriterion criterio = Restrictions.And(criteri.ToArray());
                        delstory delSt = null;
                        // When requested, a delstory record is passed to DeleteData along with the
                        // filter. It holds the table name, patient, row id, current time and the
                        // caller's user id, so userId must not be null in this case.
                        if (inserisciInDelStory)
                        {
                            delSt = new delstory();
                            delSt.codice = cd.codice;
                            delSt.data_upd = DateTime.Now;
                            delSt.ds_id = GetDelStoryUniqueId();
                            delSt.riga_id = cd.rowid;
                            delSt.tabella = "cart_descriz";
                            delSt.time_last = delSt.data_upd;
                            delSt.userid = userId.IdStr;
                        }
                        deletedItems += Storage.DeleteData<cart_descriz>(criterio, delSt);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
            return deletedItems;
        }

        #endregion
    }
}
