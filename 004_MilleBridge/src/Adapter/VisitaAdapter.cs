/*
 * Reads, writes and deletes medical visits in the CART_VISITE table, converting between
 * cart_visite rows and Visita beans. Reads build ICriterion filters and load rows through
 * Storage.LoadData. Each row then goes through Mappa(storage, row), which rebuilds the visit time
 * from the ora text and fetches the ICD9 diagnosis with a separate query on cart_virtual. Writes
 * go the other way through Mappa(visita), are length-checked by LenghtChecker and saved with
 * SaveOnDb; GetDbModel and Insert let a caller collect rows in a dictionary keyed by type and save
 * them later. Delete matches rows on codice plus rowid and can record each removal in delstory.
 */
using Beans;
using Beans.Interface;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Gestisce le visite mediche di un medico
    /// </summary>
    public class VisitaAdapter : Abstract.AbstractAdapter, Interface.IVisitaAdapter<Visita>
    {
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(VisitaAdapter));

        public VisitaAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        #region Get

        /// <summary>
        /// Cerca una visita a partire da ID valorizzato
        /// </summary>
        /// <param name="idVisita">id univoco di questa visita</param>
        /// <param name="codicePaziente"></param>
        /// <returns>null if not found</returns>
        public Visita GetVisitaByID(String idVisita, string codicePaziente)
        {
            try
            {
                Visita visita = null;
                // Both the visit id and the patient code must be non-empty; otherwise the method
                // returns null without querying.
                if (!String.IsNullOrEmpty(idVisita) && !String.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> lstCriterion = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(idVisita))
                    {
                        lstCriterion.Add(Restrictions.Eq("rowid", DbType.String, idVisita));
                    }
                    if (!String.IsNullOrEmpty(codicePaziente))
                    {
                        lstCriterion.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                    }

                    ICriterion c = null;
                    // The two equalities are combined with And, so a row matches only when both
                    // rowid and codice agree.
                    c = Restrictions.And(lstCriterion.ToArray());
                    string SQLStatement = "select * from  CART_VISITE ";
                    List<cart_visite> lstCartVisite = Storage.LoadData<cart_visite>(SQLStatement, c, null);
                    // If several rows match, only the first is mapped.
                    if (lstCartVisite.Count > 0)
                    {
                        visita = this.Mappa(Storage, lstCartVisite[0]);
                    }
                }
                return visita;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Torna la lista di visite recuperate in base ai parametri passati in input, se non trova niente tornerà una lista vuota non null
        /// </summary>
        /// <param name="codicePaziente">codice fiscale del paziente</param>
        /// <param name="dataAggiornamento">minima data di aggiornamento</param>
        /// <param name="dataEffettuazioneDa">minima data effettuazione</param>
        /// <param name="dataEffettuazioneA">massima data effettuazione</param>
        /// <returns></returns>
        public List<Visita> GetVisiteByPatient(string idUser, string codicePaziente, DateTime? dataAggiornamento, DateTime? dataEffettuazioneDa, DateTime? dataEffettuazioneA)
        {
            try
            {
                List<Visita> lstVisite = new List<Visita>();
                List<ICriterion> lstCriterion = new List<ICriterion>();
                if (!String.IsNullOrEmpty(idUser))
                {
                    // Filters on pa_medi of the joined NOS_002 row, not on the visit's own userid
                    // column.
                    lstCriterion.Add(Restrictions.Eq("n.pa_medi", DbType.String, idUser));
                }
                if (!String.IsNullOrEmpty(codicePaziente))
                {
                    lstCriterion.Add(Restrictions.Eq("cv.codice", DbType.String, codicePaziente));
                }
                if (dataAggiornamento.HasValue)
                {
                    // Gt is strict, so only visits updated after the given moment are returned.
                    lstCriterion.Add(Restrictions.Gt("cv.data_upd", DbType.DateTime, dataAggiornamento.Value));
                }
                if (dataEffettuazioneDa.HasValue)
                {
                    // Compared as DbType.Date; together with the Le below, both ends of the date
                    // range are inclusive.
                    lstCriterion.Add(Restrictions.Ge("cv.data_open", DbType.Date, dataEffettuazioneDa.Value));
                }
                if (dataEffettuazioneA.HasValue)
                {
                    lstCriterion.Add(Restrictions.Le("cv.data_open", DbType.Date, dataEffettuazioneA.Value));
                }
                ICriterion c = null;
                // With no criteria, c stays null and the whole join is loaded; a single criterion
                // is used as it is, without an And wrapper.
                if (lstCriterion.Count != 0)
                {
                    if (lstCriterion.Count > 1)
                    {
                        c = Restrictions.And(lstCriterion.ToArray());
                    }
                    else
                    {
                        c = lstCriterion[0];
                    }
                }

                // The inner join returns only visits whose patient code has a NOS_002 row. A visit
                // is repeated once for each NOS_002 row that shares its codice.
                string SQLStatement = "select cv.* from  CART_VISITE cv join NOS_002 n on n.codice = cv.codice";
                // Results are sorted by data_open in ascending order.
                List<cart_visite> lstCartVisite = Storage.LoadData<cart_visite>(SQLStatement, c, "order by cv.data_open");
                if (lstCartVisite.Count > 0)
                {
                    foreach (cart_visite tacc in lstCartVisite)
                    {
                        Visita v = Mappa(Storage, tacc);
                        if (v != null)
                        {
                            lstVisite.Add(v);
                        }
                    }
                }
                return lstVisite;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Mappa il DBModel.cart_visite su Beans.Visita
        /// </summary>
        /// <param name="tacc"></param>
        private Visita Mappa(MilleDbStorage storage, cart_visite tacc)
        {
            try
            {
                Visita visita = new Visita();
                // The table's rowid becomes the bean's Id; GetDiagnosiFromCartVirtual uses it
                // below as virtual_sub_id.
                visita.Id = tacc.rowid;
                visita.DataAggiornamento = tacc.data_upd;
                visita.DataEffettuazione = tacc.data_open;
                // The ora text holds hours and minutes that are added to data_open. For example,
                // "09:30" adds 9 h and 30 min. Text without a colon, or with parts that fail
                // int.TryParse, leaves data_open as loaded.
                if (!String.IsNullOrEmpty(tacc.ora) && tacc.ora.Contains(":"))
                {
                    string oreStr = tacc.ora.Substring(0, tacc.ora.IndexOf(":"));
                    string minuteStr = tacc.ora.Substring(tacc.ora.IndexOf(":") + 1);
                    if (int.TryParse(oreStr, out var ore) && int.TryParse(minuteStr, out var minuti))
                    {
                        visita.DataEffettuazione = visita.DataEffettuazione.AddHours(ore);
                        visita.DataEffettuazione = visita.DataEffettuazione.AddMinutes(minuti);
                    }
                }

                try
                {
                    try
                    {
                        // If the IdMwUser constructor throws, a non-empty userid falls back to
                        // IdMwGeneric. An empty userid leaves IdMedico unset.
                        visita.IdMedico = new IdMwUser(tacc.userid);
                    }
                    catch (Exception)
                    {
                        if (!String.IsNullOrEmpty(tacc.userid))
                        {
                            visita.IdMedico = new IdMwGeneric(tacc.userid);
                        }
                    }
                    try
                    {
                        // Same fallback for the patient: IdMwGeneric is used when IdMwPatient
                        // throws and codice is non-empty.
                        visita.IdPaziente = new IdMwPatient(tacc.codice);
                    }
                    catch (Exception)
                    {
                        if (!String.IsNullOrEmpty(tacc.codice))
                        {
                            visita.IdPaziente = new IdMwGeneric(tacc.codice);
                        }
                    }
                }
                catch (Exception exu)
                {
                    // A failure while building the ids is only logged as a warning, and mapping
                    // carries on.
                    logger.Warn(this, exu);
                }

                visita.IdPrestazioneOvisita = tacc.tipo;

                // Runs one extra query per visit, keyed by the patient id string and the visit id.
                visita.Icd9Diagnosi = GetDiagnosiFromCartVirtual(storage, visita.IdPaziente.IdStr, visita.Id);

                return visita;

            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }


        /// <summary>
        /// Torna la Diagnosi a partire dalla tabella CART_VIRTUALS
        /// </summary>
        /// <param name="storage"></param>
        /// <param name="codicePaziente"></param>
        /// <param name="rowid"></param>
        /// <returns>null se non trovata</returns>
        private string GetDiagnosiFromCartVirtual(MilleDbStorage storage, string codicePaziente, string rowid)
        {
            try
            {
                // We must use a direct select in this case cCan not load with parameters (in ldoading the object is different and we need an exact correspondence with DB)
                string SQLStatement = "SELECT valore from cart_virtual where codice = @codice AND virtual_id = 'cart_visite' AND "
                    + "virtual_sub_id = @rowid  AND item_id = 'icd9'";
                // Opens its own connection for each lookup, separate from the connection LoadData
                // uses.
                using (DbConnection conn = storage.CreateConnection())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = SQLStatement;
                        DbParameter codiceparam = cmd.CreateParameter();
                        codiceparam.DbType = DbType.String;
                        codiceparam.ParameterName = "@codice";
                        codiceparam.Value = codicePaziente;
                        cmd.Parameters.Add(codiceparam);

                        DbParameter rowidparam = cmd.CreateParameter();
                        rowidparam.DbType = DbType.String;
                        rowidparam.ParameterName = "@rowid";
                        rowidparam.Value = rowid;
                        cmd.Parameters.Add(rowidparam);


                        using (DbDataReader rdr = cmd.ExecuteReader())
                        {
                            // Only the first matching row is read; with no row the method falls
                            // through and returns null.
                            if (rdr.Read())
                            {
                                return rdr.GetString(rdr.GetOrdinal("valore"));
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }

        }

        #endregion

        #region DB Insert

        /// <summary>
        /// Mappa il bean Visita su DBModel.cart_visita
        /// </summary>
        /// <param name="visita"></param>
        /// <returns>null se il bean passato in input non è valido</returns>
        private cart_visite Mappa(Visita visita)
        {
            try
            {
                cart_visite tacc = new cart_visite();

                //obbligatorio
                if (visita.IdPaziente != null)
                {
                    tacc.codice = visita.IdPaziente.IdStr;
                }
                // A year up to 1970 is treated as unset; this includes default(DateTime), year 1.
                // In that case the current time is used.
                if (visita.DataEffettuazione.Year > 1970)
                {
                    tacc.data_open = visita.DataEffettuazione;
                }
                else
                {
                    tacc.data_open = DateTime.Now;
                }

                //obbligatorio
                if (visita.DataAggiornamento.Year > 1970)
                {
                    tacc.data_upd = visita.DataAggiornamento;
                    // time_last is given the same value as data_upd.
                    tacc.time_last = visita.DataAggiornamento;
                }
                else
                {
                    tacc.data_upd = DateTime.Now;
                    tacc.time_last = DateTime.Now;
                }
                //obbligatorio
                tacc.rowid = visita.Id;
                // ora is derived from data_open in the "HH:mm" form that the reading Mappa parses
                // back; for example, 14:05 gives "14:05".
                tacc.ora = tacc.data_open.ToString("HH:mm");

                //obbligatorio
                if (visita.IdMedico != null)
                {
                    tacc.userid = visita.IdMedico.IdStr;
                }
                tacc.tipo = visita.IdPrestazioneOvisita;
                //In Documenta il campo diagnosi della visita viene trattato come dato virtuale
                return tacc;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                // Any mapping failure is logged and turned into a null result instead of an
                // exception.
                return null; ;
            }
        }

        /// <summary>
        /// Maps one visit, length-checks it and adds it under the cart_visite key of the caller's
        /// dictionary. A null mapping adds nothing.
        /// </summary>
        public void GetDbModel(Visita objVisita, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            cart_visite tacc = this.Mappa(objVisita);
            if (tacc != null)
            {
                // Passes true as the second argument, whereas Store passes false.
                tacc = LenghtChecker.GetInsertableObject<cart_visite>(tacc, true);
                AddToDictionary<cart_visite>(dizDbModel, tacc);
            }
        }

        public bool Store(List<Visita> visite, bool forceInsert)
        {

            try
            {
                if (visite == null)
                {
                    // A null list is reported as false without touching the database.
                    return false;
                }
                else
                {
                    bool insert = false;
                    List<cart_visite> lstCart_visite = new List<cart_visite>();
                    List<object> records = new List<object>();

                    foreach (Visita v in visite)
                    {
                        if (v != null)
                        {
                            cart_visite tacc = this.Mappa(v);
                            cart_visite objCheck = LenghtChecker.GetInsertableObject<cart_visite>(tacc, false);
                            lstCart_visite.Add(objCheck);
                        }
                    }
                    if (lstCart_visite.Count > 0)
                    {
                        // The whole list is added as one element of records, not as separate rows.
                        records.Add(lstCart_visite);

                        // Success requires SaveOnDb to report exactly visite.Count. Null entries
                        // are counted in visite.Count but are skipped above, so they make this
                        // comparison fail.
                        if (SaveOnDb(records, forceInsert) == visite.Count)
                        {
                            insert = true;
                        }
                    }
                    return insert;

                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Saves only the cart_visite list from the dictionary and ignores every other type. The
        /// result is true when SaveOnDb reports more than zero; exceptions are logged and give
        /// false.
        /// </summary>
        public bool Insert(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            bool res = false;
            List<object> lst = null;
            try
            {
                lst = new List<object>();

                if (dizDbModel.ContainsKey(typeof(cart_visite)))
                {
                    lst.Add(dizDbModel[typeof(cart_visite)]);
                }
                if (lst.Count > 0)
                {
                    if (SaveOnDb(lst, forceInsert) > 0)
                    {
                        res = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return res;
        }

        #endregion

        #region Delete

        public int Delete(List<Visita> visite, IIdMw userId, bool inserisciInDelStory)
        {
            if (visite == null)
            {
                // -1 marks a null input list, which is distinct from 0 rows deleted.
                return -1;
            }

            int res = 0;

            List<cart_visite> lstVisite = new List<cart_visite>();

            try
            {
                foreach (Visita v in visite)
                {
                    if (v != null)
                    {
                        cart_visite tacc = this.Mappa(v);
                        lstVisite.Add(tacc);
                    }
                }
            }
            catch (Exception ex)
            {
                // If mapping throws, collection stops, but the rows already mapped are still
                // deleted below.
                logger.Error(ex);
            }

            foreach (cart_visite cav in lstVisite)
            {
                try
                {
                    List<ICriterion> lstCriteri = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(cav.codice))
                    {
                        lstCriteri.Add(Restrictions.Eq("codice", DbType.String, cav.codice));
                    }
                    if (!String.IsNullOrEmpty(cav.rowid))
                    {
                        lstCriteri.Add(Restrictions.Eq("rowid", DbType.String, cav.rowid));
                    }
                    // A delete runs only when both codice and rowid are present. A lone criterion
                    // would match more rows than the one visit, for example every visit of that
                    // patient.
                    if (lstCriteri.Count > 1)
                    {
                        ICriterion c = Restrictions.And(lstCriteri.ToArray());
                        delstory deletedItem = null;
                        // When requested, a delstory record is built from the row's codice and
                        // rowid, stamped with the current time and with the acting user's id.
                        if (inserisciInDelStory)
                        {
                            deletedItem = new delstory();
                            deletedItem.codice = cav.codice;
                            deletedItem.data_upd = DateTime.Now;
                            deletedItem.ds_id = GetDelStoryUniqueId();
                            deletedItem.riga_id = cav.rowid;
                            deletedItem.tabella = "cart_visite";
                            deletedItem.time_last = deletedItem.data_upd;
                            deletedItem.userid = userId.IdStr;
                        }
                        // res sums the counts returned by DeleteData. A failure on one row is
                        // logged, that row adds nothing, and the loop continues.
                        res += Storage.DeleteData<cart_visite>(c, deletedItem);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            return res;
        }

        #endregion

    }
}
