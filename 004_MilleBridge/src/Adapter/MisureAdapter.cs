/*
 * Reads and writes patient Altezza, Peso, BMI and Glicemia readings kept as rows of cart_accert,
 * converting between those rows and the corresponding bean objects. Each kind is told apart by its
 * ac_code: "1935" for Altezza, "1946" for Peso, "2609" for BMI, and a caller-chosen code for
 * Glicemia. Every query builds a list of ICriterion restrictions, ANDs them and passes them with a
 * sort clause to Storage.LoadData. The rows come back through the MappaAltezza, MappaPeso and
 * MappaBMI methods, or through MappaAccertamento for Glicemia. Writes first map each object back
 * to a row and run it through LenghtChecker, then hand it to SaveOnDb, AddToDictionary or
 * DeleteAbstract.
 */
using Beans;
using Beans.Interface;
using log4net;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Holds no instance state of its own, and the static logger is its only field. Every read goes
    /// to the database through Storage on each call, with nothing cached between calls.
    /// </summary>
    public class MisureAdapter : AbstractAccertamentoAdapter, IMisureAdapter
    {
        /// <summary>
        /// The connection parameters are handed to the base class. They are read back later as
        /// BackEnd when Store opens a separate AccertamentoAdapter on the same back end.
        /// </summary>
        public MisureAdapter(DBConnectionParams BackEnd)
            : base(BackEnd)
        {
        
        }



        /// <summary>
        /// Returns null when either argument is null or empty. It also returns null when the query
        /// finds no row, or finds more than one row for this id and patient.
        /// </summary>
        public Altezza GetAltezzaByID(string id, string codicePaziente)
        {
            try
            {
                Altezza retVal = null;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    // This ac_code is the one Mappa(Altezza) writes, so only Altezza rows can
                    // match, even if the rowid belongs to some other kind of row.
                    criteria.Add(Restrictions.Eq("ac_code", DbType.String, "1935"));
                    if (!string.IsNullOrEmpty(id)) criteria.Add(Restrictions.Eq("rowid", DbType.String, id));
                    if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    // The ac_code restriction is always present, so the list is never empty. Here
                    // it holds three entries once both guards pass, and they are combined with
                    // And.
                    ICriterion crit = null;
                    if (criteria.Count > 0)
                    {
                        if (criteria.Count > 1)
                        {
                            crit = Restrictions.And(criteria.ToArray());
                        }
                        else
                            crit = criteria[0];
                    }

                    // No sort order is passed, since only a result of exactly one row is used.
                    List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, null);
                    if (ar.Count == 1)
                    {
                        // Requiring exactly one row means a duplicated rowid for the same patient
                        // yields null rather than an arbitrary match.
                        retVal = MappaAltezza(ar[0]);
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                // The exception is logged with this adapter as context and then rethrown, so
                // callers still see the failure.
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// A null or empty patient code drops the patient filter, so readings for all patients are
        /// returned. A given dataAggiornamento keeps only rows whose data_upd is strictly later
        /// than it.
        /// </summary>
        public List<Altezza> GetAltezzeByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, bool soloNumerici)
        {
            try
            {
                List<Altezza> listAltezze = new List<Altezza>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, "1935"));
                if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                if (dataAggiornamento.HasValue) criteria.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
                if (soloNumerici)
                {
                    // Together with the next line, this keeps rows whose trimmed ac_val is
                    // non-empty and sorts below "A" as a string. For example, "172" passes the
                    // filter, while an empty or blank value fails the first test and "ND" fails
                    // the second.
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty));
                    criteria.Add(Restrictions.Lt("trim(coalesce( ac_val, '' ))", DbType.String, "A"));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                // Sorts newest first by data_open, so the first element of the result is the most
                // recent reading.
                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        // Each row is mapped in turn. A null result is left out, so the list can
                        // be shorter than the number of rows loaded.
                        var res = MappaAltezza(item);
                        if (res != null)
                            listAltezze.Add(res);
                    }
                }
                return listAltezze;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// data_open must equal dataMisurazione exactly, time included. A date at midnight
        /// therefore matches only rows stored at midnight.
        /// </summary>
        public List<Altezza> GetAltezzeInDataForPatient(string codicePaziente, DateTime dataMisurazione, bool soloNumerici)
        {
            try
            {
                List<Altezza> listAltezze = new List<Altezza>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, "1935"));
                if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                // Unlike the Glicemia overload, this date is not truncated to midnight before the
                // comparison.
                criteria.Add(Restrictions.Eq("data_open", DbType.DateTime, dataMisurazione));
                if (soloNumerici)
                {
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty));
                    criteria.Add(Restrictions.Lt("trim(coalesce( ac_val, '' ))", DbType.String, "A"));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        var res = MappaAltezza(item);
                        if (res != null)
                            listAltezze.Add(res);
                    }
                }
                return listAltezze;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns Altezza readings for every patient, with no numeric filter, updated after the
        /// given moment, or all of them when it is null.
        /// </summary>
        public List<Altezza> GetAltezze(Nullable<DateTime> dataAggiornamento)
        {
            return GetAltezzeByPatient(null, dataAggiornamento, false);
        }

        /// <summary>
        /// Returns false for a null list, and also when nothing survives mapping, because SaveOnDb
        /// is then never called. Null items and items whose Mappa returns null are skipped.
        /// </summary>
        public bool Store(List<Altezza> altezze, bool forceInsert)
        {
            try
            {
                if (altezze == null)
                    return false;

                bool success = false;

                //Map W.E. to EHM
                List<cart_accert> aggiornaList = new List<cart_accert>();
                List<object> insertDBList = new List<object>();
                foreach (Altezza item in altezze)
                {
                    if (item != null)
                    {
                        var carEHM = Mappa(item);
                        if (carEHM == null) continue;
                        // Each mapped row passes through LenghtChecker before it is collected, and
                        // the checked object is what gets saved.
                        cart_accert retCheck = LenghtChecker.GetInsertableObject<cart_accert>(carEHM, false);
                        aggiornaList.Add(retCheck);
                    }
                }
                if (aggiornaList.Count > 0)
                {
                    // The whole row list is added as a single element, so SaveOnDb receives a list
                    // whose one entry is the list of rows.
                    insertDBList.Add(aggiornaList);
                    // Success needs SaveOnDb to return the full input count, altezze.Count, which
                    // includes skipped null items. For example, three items with one null entry
                    // need a result of 3 even though only two rows were sent.
                    if (SaveOnDb(insertDBList,forceInsert) == altezze.Count)
                    {
                        success = true;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Writes nothing to the database. The mapped and length-checked row is appended to
        /// dizDbModel for the caller to persist. If mapping fails, nothing is added.
        /// </summary>
        public void GetDbModel(Altezza objAltezza, Dictionary<Type, IList> dizDbModel)
        {
            cart_accert clEntity = Mappa(objAltezza);
            if (clEntity != null)
            {
                clEntity = LenghtChecker.GetInsertableObject<cart_accert>(clEntity, true);
                AddToDictionary(dizDbModel, clEntity);
            }

        }

        /// <summary>
        /// Returns -1 for a null list. Otherwise it returns what DeleteAbstract returns, and no
        /// extra cart_mlocal rows are passed to it.
        /// </summary>
        public int Delete(List<Altezza> altezze, IIdMw userId, bool inserisciInDelStory)
        {
            if (altezze == null)
                return -1;

            List<cart_accert> listCart_accert = new List<cart_accert>();

            try
            {
                foreach (Altezza item in altezze)
                {
                    if (item != null)
                    {
                        var carEHM = Mappa(item);
                        // Only rows that carry both a patient code and a rowid are sent for
                        // deletion. Items without them are dropped silently.
                        if (carEHM != null && !string.IsNullOrEmpty(carEHM.codice) && !string.IsNullOrEmpty(carEHM.rowid))
                        {
                            listCart_accert.Add(carEHM);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while mapping is logged and not rethrown, so the rows collected before
                // it are still passed to DeleteAbstract.
                logger.Error(e);
            }

            //Delete From DB
            return DeleteAbstract(listCart_accert, new List<cart_mlocal>(),userId, inserisciInDelStory);

        }

        /// <summary>
        /// Peso counterpart of GetAltezzaByID. It returns null on an empty argument and on any row
        /// count other than exactly one.
        /// </summary>
        public Peso GetMisurePesoById(string id, string codicePaziente)
        {
            try
            {
                Peso retVal = null;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    // "1946" is the ac_code that Mappa(Peso) writes, so only Peso rows match.
                    criteria.Add(Restrictions.Eq("ac_code", DbType.String, "1946"));
                    if (!string.IsNullOrEmpty(id)) criteria.Add(Restrictions.Eq("rowid", DbType.String, id));
                    if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    ICriterion crit = null;
                    if (criteria.Count > 0)
                    {
                        if (criteria.Count > 1)
                        {
                            crit = Restrictions.And(criteria.ToArray());
                        }
                        else
                            crit = criteria[0];
                    }

                    List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, null);
                    if (ar.Count == 1)
                    {
                        // MappaPeso rethrows on failure rather than returning null, so a mapping
                        // error surfaces to the caller.
                        retVal = MappaPeso(ar[0]);
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// With an empty patient code it lists Peso readings for all patients, newest first.
        /// dataAggiornamento is a strict lower bound on data_upd.
        /// </summary>
        public List<Peso> GetMisurePesoByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, bool soloNumerici)
        {
            try
            {
                List<Peso> listPesi = new List<Peso>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, "1946"));
                if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                if (dataAggiornamento.HasValue) criteria.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
                if (soloNumerici)
                {
                    // Same numeric-looking filter as for Altezza: the trimmed ac_val must be
                    // non-empty and lower than "A" in string order.
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty));
                    criteria.Add(Restrictions.Lt("trim(coalesce( ac_val, '' ))", DbType.String, "A"));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        var res = MappaPeso(item);
                        if (res != null)
                            listPesi.Add(res);
                    }
                }
                return listPesi;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Matches data_open exactly against dataMisurazione, including its time part, and returns
        /// the results newest first.
        /// </summary>
        public List<Peso> GetPesiInDataForPatient(string codicePaziente, DateTime dataMisurazione, bool soloNumerici)
        {
            try
            {
                List<Peso> listPesi = new List<Peso>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, "1946"));
                if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                criteria.Add(Restrictions.Eq("data_open", DbType.DateTime, dataMisurazione));
                if (soloNumerici)
                {
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty));
                    criteria.Add(Restrictions.Lt("trim(coalesce( ac_val, '' ))", DbType.String, "A"));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        var res = MappaPeso(item);
                        if (res != null)
                            listPesi.Add(res);
                    }
                }
                return listPesi;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns Peso readings for every patient, without the numeric filter.
        /// </summary>
        public List<Peso> GetMisurePeso(Nullable<DateTime> dataAggiornamento)
        {
            return GetMisurePesoByPatient(null, dataAggiornamento, false);
        }

        /// <summary>
        /// Follows the same rules as the Altezza Store. Success means SaveOnDb reported a count
        /// equal to pesi.Count, null entries included.
        /// </summary>
        public bool Store(List<Peso> pesi, bool forceInsert)
        {
            try
            {
                if (pesi == null)
                    return false;

                bool success = false;

                //Map W.E. to EHM
                List<cart_accert> aggiornaList = new List<cart_accert>();
                List<object> insertDBList = new List<object>();
                foreach (Peso item in pesi)
                {
                    if (item != null)
                    {
                        var carEHM = Mappa(item);
                        if (carEHM == null) continue;
                        cart_accert retCheck = LenghtChecker.GetInsertableObject<cart_accert>(carEHM, false);
                        aggiornaList.Add(retCheck);
                    }
                }
                if (aggiornaList.Count > 0)
                {
                    insertDBList.Add(aggiornaList);
                    // Nothing is saved when no item maps. In that case the method returns false
                    // without calling SaveOnDb.
                    if (SaveOnDb(insertDBList, forceInsert) == pesi.Count)
                    {
                        success = true;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Appends the mapped, length-checked Peso row to dizDbModel instead of saving it.
        /// </summary>
        public void GetDbModel(Peso objPeso, Dictionary<Type, IList> dizDbModel)
        {
            cart_accert clEntity = Mappa(objPeso);
            if (clEntity != null)
            {
                clEntity = LenghtChecker.GetInsertableObject<cart_accert>(clEntity, true);
                AddToDictionary(dizDbModel, clEntity);
            }
        }

        /// <summary>
        /// Returns -1 for null. Mapping errors are logged and swallowed, and only rows with both
        /// codice and rowid reach DeleteAbstract.
        /// </summary>
        public int Delete(List<Peso> pesi, IIdMw userId, bool inserisciInDelStory)
        {
            if (pesi == null)
                return -1;

            List<cart_accert> listCart_accert = new List<cart_accert>();

            try
            {
                foreach (Peso item in pesi)
                {
                    if (item != null)
                    {
                        var carEHM = Mappa(item);
                        if (carEHM != null && !string.IsNullOrEmpty(carEHM.codice) && !string.IsNullOrEmpty(carEHM.rowid))
                        {
                            listCart_accert.Add(carEHM);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            //Delete From DB
            return DeleteAbstract(listCart_accert, new List<cart_mlocal>(),userId, inserisciInDelStory);
        }

        /// <summary>
        /// Unlike the Altezza and Peso lookups, this one accepts any non-zero row count and maps
        /// the first row. The query has no sort order, so when several rows match, which one is
        /// first depends on the database.
        /// </summary>
        public BMI GetBmiById(string id, string codicePaziente)
        {
            try
            {
                BMI retVal = null;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    // "2609" is the ac_code that Mappa(BMI) writes.
                    criteria.Add(Restrictions.Eq("ac_code", DbType.String, "2609"));
                    if (!string.IsNullOrEmpty(id)) criteria.Add(Restrictions.Eq("rowid", DbType.String, id));
                    if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    ICriterion crit = null;
                    if (criteria.Count > 0)
                    {
                        if (criteria.Count > 1)
                        {
                            crit = Restrictions.And(criteria.ToArray());
                        }
                        else
                            crit = criteria[0];
                    }

                    List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, null);
                    if (ar.Count > 0)
                    {
                        retVal = MappaBMI(ar[0]);
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Lists BMI rows for one patient, or for all patients when the code is empty. It can
        /// optionally restrict to rows updated after dataAggiornamento and to numeric-looking
        /// values.
        /// </summary>
        public List<BMI> GetBmiByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, bool soloNumerici)
        {
            try
            {
                List<BMI> listBmi = new List<BMI>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, "2609"));
                if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                if (dataAggiornamento.HasValue) criteria.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
                if (soloNumerici)
                {
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty));
                    criteria.Add(Restrictions.Lt("trim(coalesce( ac_val, '' ))", DbType.String, "A"));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        var res = MappaBMI(item);
                        if (res != null)
                            listBmi.Add(res);
                    }
                }

                return listBmi;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Selects BMI rows by the doctor stored in userid instead of by patient. It can optionally
        /// bound the range by data_open.
        /// </summary>
        public List<BMI> GetBmi(string codiceMedico, Nullable<DateTime> dataInizioEstrazione, Nullable<DateTime> dataFineEstrazione, bool soloNumerici)
        {
            try
            {
                List<BMI> listBmi = new List<BMI>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, "2609"));
                // The userid restriction is always added, whatever value codiceMedico has.
                criteria.Add(Restrictions.Eq("userid", DbType.String, codiceMedico));
                // The start and end bounds use Ge and Le, so both ends are inclusive, and they are
                // passed as DbType.Date. Either bound can be omitted to leave that side open.
                if (dataInizioEstrazione.HasValue) criteria.Add(Restrictions.Ge("data_open", DbType.Date, dataInizioEstrazione.Value));
                if (dataFineEstrazione.HasValue) criteria.Add(Restrictions.Le("data_open", DbType.Date, dataFineEstrazione.Value));
                if (soloNumerici)
                {
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty));
                    criteria.Add(Restrictions.Lt("trim(coalesce( ac_val, '' ))", DbType.String, "A"));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        var res = MappaBMI(item);
                        if (res != null)
                            listBmi.Add(res);
                    }
                }

                return listBmi;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns BMI rows for all patients updated after the given moment, or all of them for
        /// null, with no numeric filter.
        /// </summary>
        public List<BMI> GetBmi(Nullable<DateTime> dataAggiornamento)
        {
            return GetBmiByPatient(null, dataAggiornamento, false);
        }

        /// <summary>
        /// Same save rules as the other Store overloads. Null items and unmappable items are
        /// skipped, yet they still count toward bmis.Count in the success test.
        /// </summary>
        public bool Store(List<BMI> bmis, bool forceInsert)
        {
            try
            {
                if (bmis == null)
                    return false;

                bool success = false;

                //Map W.E. to EHM
                List<cart_accert> aggiornaList = new List<cart_accert>();
                List<object> insertDBList = new List<object>();
                foreach (BMI item in bmis)
                {
                    if (item != null)
                    {
                        var carEHM = Mappa(item);
                        if (carEHM == null) continue;
                        cart_accert retCheck = LenghtChecker.GetInsertableObject<cart_accert>(carEHM, false);
                        aggiornaList.Add(retCheck);
                    }
                }
                if (aggiornaList.Count > 0)
                {
                    insertDBList.Add(aggiornaList);
                    if (SaveOnDb(insertDBList, forceInsert) == bmis.Count)
                    {
                        success = true;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Appends the mapped, length-checked BMI row to dizDbModel for the caller to persist.
        /// </summary>
        public void GetDbModel(BMI objBMI, Dictionary<Type, IList> dizDbModel)
        {
            cart_accert clEntity = Mappa(objBMI);
            if (clEntity != null)
            {
                clEntity = LenghtChecker.GetInsertableObject<cart_accert>(clEntity, true);
                AddToDictionary(dizDbModel, clEntity);
            }
        }

        /// <summary>
        /// Returns -1 for null. It deletes only rows with both a patient code and a rowid, and
        /// mapping errors are logged and not rethrown.
        /// </summary>
        public int Delete(List<BMI> misureBmi, IIdMw userId, bool inserisciInDelStory)
        {
            if (misureBmi == null)
                return -1;

            List<cart_accert> listCart_accert = new List<cart_accert>();

            try
            {
                foreach (BMI item in misureBmi)
                {
                    if (item != null)
                    {
                        var carEHM = Mappa(item);
                        if (carEHM != null && !string.IsNullOrEmpty(carEHM.codice) && !string.IsNullOrEmpty(carEHM.rowid))
                        {
                            listCart_accert.Add(carEHM);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            //Delete From DB
            return DeleteAbstract(listCart_accert, new List<cart_mlocal>(), userId,inserisciInDelStory);
        }
        
        /// <summary>
        /// Unlike the other lookups, there is no ac_code restriction here. Any cart_accert row with
        /// this rowid and patient is mapped, as long as exactly one matches.
        /// </summary>
        public Glicemia GetGlicemiaById(string id, string codicePaziente)
        {
            try
            {
                Glicemia retVal = null;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(codicePaziente))
                {
                    List<ICriterion> criteria = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(id)) criteria.Add(Restrictions.Eq("rowid", DbType.String, id));
                    if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));

                    ICriterion crit = null;
                    if (criteria.Count > 0)
                    {
                        if (criteria.Count > 1)
                        {
                            crit = Restrictions.And(criteria.ToArray());
                        }
                        else
                            crit = criteria[0];
                    }

                    List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, null);
                    if (ar.Count == 1)
                    {
                        // Mapping goes through MappaAccertamento with Storage and true, and the
                        // result is cast to Glicemia with as. A result of another type therefore
                        // gives null.
                        retVal = MappaAccertamento<Glicemia>(Storage, ar[0], true) as Glicemia;
                    }
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Uses the fixed code shown as ac_code and applies no execution-date filter.
        /// </summary>
        public List<Glicemia> GetGlicemieByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, bool soloConRisultato)
        {
            return GetGlicemieByPatient(codicePaziente, dataAggiornamento, soloConRisultato, " 697", null);
        }

        /// <summary>
        /// The code value is compared with Eq exactly as passed, so any spaces in it are part of
        /// the match.
        /// </summary>
        public List<Glicemia> GetGlicemieByPatient(string codicePaziente, Nullable<DateTime> dataAggiornamento, bool soloConRisultato, string code, Nullable<DateTime> dataEsecuzione)
        {
            try
            {
                List<Glicemia> listGlicemie = new List<Glicemia>();

                List<ICriterion> criteria = new List<ICriterion>();
                criteria.Add(Restrictions.Eq("ac_code", DbType.String, code));
                if (!string.IsNullOrEmpty(codicePaziente)) criteria.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                if (dataAggiornamento.HasValue) criteria.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
                // The execution date is truncated to midnight before an exact comparison. For
                // example, a value at 14:30 matches only rows whose data_open is 00:00 of that
                // same day.
                if (dataEsecuzione.HasValue) criteria.Add(Restrictions.Eq("data_open", DbType.DateTime, new DateTime(dataEsecuzione.Value.Year, dataEsecuzione.Value.Month, dataEsecuzione.Value.Day, 0, 0, 0)));
                if (soloConRisultato)
                {
                    // With soloConRisultato, a row passes if its trimmed ac_val is non-empty or
                    // its ac_mem is not null. This is looser than the numeric filter used for the
                    // other kinds of reading.
                    criteria.Add(Restrictions.Gt("trim(coalesce( ac_val, '' ))", DbType.String, String.Empty).Or(Restrictions.IsNotNull("ac_mem")));
                }

                ICriterion crit = null;
                if (criteria.Count > 0)
                {
                    if (criteria.Count > 1)
                    {
                        crit = Restrictions.And(criteria.ToArray());
                    }
                    else
                        crit = criteria[0];
                }

                string sortOrder = " order by data_open DESC ";
                // Tentativo di caricamento dal database eHM
                List<cart_accert> ar = Storage.LoadData<cart_accert>(crit, sortOrder);
                if (ar.Count > 0)
                {
                    foreach (var item in ar)
                    {
                        // Mapping is delegated to MappaAccertamento, and a null from the cast
                        // simply skips the row.
                        var res = MappaAccertamento<Glicemia>(Storage, item, true) as Glicemia;
                        if (res != null)
                        {
                            // DataEsecuzione is set from data_open unless ac_mem is null and
                            // ac_val is null, empty or only blanks; such a row is left without a
                            // date.
                            if (item.ac_mem != null || (!string.IsNullOrEmpty(item.ac_val) && !string.IsNullOrEmpty(item.ac_val.Trim())))
                                res.DataEsecuzione = item.data_open; // solo se diverso da vuoto per poter rioffrire la prenotazione in radsi nei percorsi green corridor
                            // The row is added whether or not DataEsecuzione was set, so with
                            // soloConRisultato false, rows without a result appear with no date.
                            listGlicemie.Add(res);
                        }
                    }
                }
                return listGlicemie;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Returns Glicemia rows for all patients under the default code, updated after
        /// dataAggiornamento, or all of them for null.
        /// </summary>
        public List<Glicemia> GetGlicemie(Nullable<DateTime> dataAggiornamento)
        {
            return GetGlicemieByPatient(null, dataAggiornamento, false);
        }

        /// <summary>
        /// The &amp;&amp; short-circuits: after the first item whose base Store returns false, the
        /// remaining items are not stored at all, and the method returns false.
        /// </summary>
        public bool Store(List<Glicemia> glicemie, bool forceInsert)
        {
            bool success = true;

            foreach (IAccertamento item in glicemie)
            {
                success = success && base.Store(item, forceInsert);
            }

            return success;
        }

        /// <summary>
        /// Before saving, each Glicemia is enriched with the fields of the Accertamento looked up
        /// by idAccertamento. For one specific Accertamento id it also replaces earlier readings in
        /// the same time band.
        /// </summary>
        public bool Store(List<Glicemia> glicemie, bool forceInsert, string idAccertamento)
        {
            bool success = true;
            Accertamento accert = null;

            // The lookup adapter is disposed before the loop, so only the loaded Accertamento
            // object is used afterwards.
            using (AccertamentoAdapter adapt = new AccertamentoAdapter(BackEnd))
            {
                accert = adapt.GetAccertamentoByID(idAccertamento);
            }

            foreach (IAccertamento glicemia in glicemie)
            {
                // When no Accertamento is found for idAccertamento, items are stored unchanged.
                if (accert != null)
                {
                    glicemia.CodiceAccertamento = accert.Id;
                    // A Nome already set on the reading is kept. Only an empty one is filled from
                    // the Accertamento.
                    if(string.IsNullOrEmpty(glicemia.Nome))
                        glicemia.Nome = accert.Nome;
                    glicemia.CodiceAccertamentoNomenclatore = accert.CodiceAccertamentoNomenclatore;
                    glicemia.Prezzo = accert.Prezzo;
                    glicemia.FonteNomenclatore = accert.FonteNomenclatore;
                    glicemia.BrancaIniziale = accert.BrancaIniziale;

                    // This branch runs only for the Accertamento with id "4249". It requires
                    // DataEsecuzione to have a value, because .Value throws
                    // InvalidOperationException otherwise.
                    if (accert.Id == "4249")
                    {
                        ((Glicemia)glicemia).Codificato = GetFasciaOrariaGlicemia(glicemia.DataEsecuzione.Value.Hour);
                        // Loads that patient's readings with code "4249" for the same day,
                        // truncated to midnight, keeping only rows with a result.
                        var glicemieList = GetGlicemieByPatient(glicemia.IdPazienteMw.IdStr, null, true, "4249", glicemia.DataEsecuzione.Value);

                        // Keeps only the loaded readings whose doctor id is "MILBOOK" and whose
                        // Codificato equals the new reading's band.
                        glicemieList = glicemieList.FindAll(item => item.IdMedico != null && item.IdMedico.IdStr == "MILBOOK" && item.Codificato == ((Glicemia)glicemia).Codificato);

                        // Those readings are deleted with the new reading's doctor as the user and
                        // with inserisciInDelStory true. This happens before the new reading is
                        // stored.
                        Delete(glicemieList, glicemia.IdMedico, true);
                    }
                }

                // Short-circuits like the simpler overload. Once one store fails, later items are
                // neither enriched nor stored, and their deletions are skipped as well.
                success = success && base.Store(glicemia, forceInsert);
            }

            return success;
        }

        /// <summary>
        /// Maps an hour to one of six band codes: below 9 gives "1", 9–10 gives "2", 11–12 gives
        /// "3", 13–15 gives "4", 16–19 gives "5". The checks run in ascending order, so each test
        /// applies only to hours that failed the earlier ones.
        /// </summary>
        private static string GetFasciaOrariaGlicemia(int ora)
        {
            if (ora < 9)
            {
                return "1";
            }

            if (ora < 11)
            {
                return "2";
            }

            if (ora < 13)
            {
                return "3";
            }

            if (ora < 16)
            {
                return "4";
            }

            if (ora < 20)
            {
                return "5";
            }

            // Hours of 20 and above, up to 23, fall into band "6".
            return "6";
        }

        /// <summary>
        /// Besides the main row, mapping a Glicemia can fill listCart_mlocal with extra cart_mlocal
        /// rows. Each of them is also added to dizDbModel.
        /// </summary>
        public void GetDbModel(Glicemia objGlicemia, Dictionary<Type, IList> dizDbModel)
        {
            List<cart_mlocal> listCart_mlocal = new List<cart_mlocal>();
            cart_accert clEntity = Mappa(objGlicemia, listCart_mlocal);
            if (clEntity != null)
            {
                clEntity = LenghtChecker.GetInsertableObject<cart_accert>(clEntity, true);
                AddToDictionary(dizDbModel, clEntity);
            }
            if (listCart_mlocal != null)
            {
                foreach (var accMlocal in listCart_mlocal)
                {
                    LenghtChecker.GetInsertableObject<cart_mlocal>(accMlocal, true);
                    AddToDictionary(dizDbModel, accMlocal);
                }
            }
        }

        /// <summary>
        /// Returns -1 for null. Unlike the other Delete overloads, the Glicemia items are not
        /// mapped or filtered here; the list is copied as IAccertamento and passed to the other
        /// DeleteAbstract overload.
        /// </summary>
        public int Delete(List<Glicemia> glicemie, IIdMw userId, bool inserisciInDelStory)
        {
            if (glicemie == null)
                return -1;

            List<IAccertamento> listAccertamenti = new List<IAccertamento>(glicemie);

            //Delete From DB
            return DeleteAbstract(listAccertamenti, userId, inserisciInDelStory);

        }

        /// <summary>
        /// Builds an Altezza from a cart_accert row. DataEsecuzione starts from data_open and is
        /// then advanced by the hours and minutes parsed from ora.
        /// </summary>
        private Altezza MappaAltezza(cart_accert ca)
        {
            try
            {
                Altezza retVal = new Altezza();
                retVal.Id = ca.rowid;
                retVal.Valore = ca.ac_val;
                retVal.DataEsecuzione = ca.data_open;
                if (!string.IsNullOrEmpty(ca.ora))
                {
                    // The time is applied only when data_open has a value and ora contains a
                    // colon. Otherwise DataEsecuzione stays exactly data_open.
                    if (retVal.DataEsecuzione.HasValue && ca.ora.Contains(":"))
                    {
                        // Splits at the first colon. For example, "08:30" gives ore "8" and minuti
                        // "30" once parsed. "08:30:15" leaves minuti as "30:15", which fails
                        // TryParse, so no time is added.
                        string ore = ca.ora.Substring(0, ca.ora.IndexOf(":"));
                        string minuti = ca.ora.Substring(ca.ora.IndexOf(":") + 1);
                        int oreInt, minutiInt;
                        if (int.TryParse(ore, out oreInt) && int.TryParse(minuti, out minutiInt))
                        {
                            // Hours and minutes are added only when both parse. For example, a
                            // data_open at midnight with ora "08:30" becomes 08:30 of that day.
                            retVal.DataEsecuzione = retVal.DataEsecuzione.Value.AddHours(oreInt);
                            retVal.DataEsecuzione = retVal.DataEsecuzione.Value.AddMinutes(minutiInt);
                        }
                    }
                }
                try
                {
                    // If building an IdMwPatient from codice throws, the catch falls back to a
                    // generic id wrapping the same string.
                    retVal.IdPazienteMw = new IdMwPatient(ca.codice);
                }
                catch
                {
                    retVal.IdPazienteMw = new IdMwGeneric(ca.codice);
                }
                retVal.DataAggiornamento = ca.data_upd;
                // A null userid (a reading stored without a doctor) leaves IdMedico null.
                try
                {
                    retVal.IdMedico = new IdMwUser(ca.userid);
                }
                catch
                {
                    retVal.IdMedico = ca.userid != null ? new IdMwGeneric(ca.userid) : null;
                }
                // The remaining fields copy straight across: pb_code goes to IdProblema, ac_mem to
                // Nota and ac_um to UnitaMisura.
                retVal.IdProblema = ca.pb_code;
                retVal.Nota = ca.ac_mem;
                retVal.UnitaMisura = ca.ac_um;
                return retVal;
            }
            catch (Exception e)
            {
                // Unlike the Mappa methods further down, which log and return null, a failure here
                // is logged and rethrown.
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Peso counterpart of MappaAltezza. It uses the same ora parsing and the same id
        /// fallbacks, and a null userid gives a null IdMedico.
        /// </summary>
        private Peso MappaPeso(cart_accert ca)
        {
            try
            {
                Peso retVal = new Peso();
                retVal.Id = ca.rowid;
                retVal.DataEsecuzione = ca.data_open;
                if (!string.IsNullOrEmpty(ca.ora))
                {
                    if (retVal.DataEsecuzione.HasValue && ca.ora.Contains(":"))
                    {
                        string ore = ca.ora.Substring(0, ca.ora.IndexOf(":"));
                        string minuti = ca.ora.Substring(ca.ora.IndexOf(":") + 1);
                        int oreInt, minutiInt;
                        if (int.TryParse(ore, out oreInt) && int.TryParse(minuti, out minutiInt))
                        {
                            retVal.DataEsecuzione = retVal.DataEsecuzione.Value.AddHours(oreInt);
                            retVal.DataEsecuzione = retVal.DataEsecuzione.Value.AddMinutes(minutiInt);
                        }
                    }
                }
                retVal.Valore = ca.ac_val;
                try
                {
                    retVal.IdPazienteMw = new IdMwPatient(ca.codice);
                }
                catch
                {
                    retVal.IdPazienteMw = new IdMwGeneric(ca.codice);
                }
                retVal.DataAggiornamento = ca.data_upd;
                try
                {
                    retVal.IdMedico = new IdMwUser(ca.userid);
                }
                catch
                {
                    retVal.IdMedico = ca.userid != null ? new IdMwGeneric(ca.userid) : null;
                }
                retVal.IdProblema = ca.pb_code;
                retVal.Nota = ca.ac_mem;
                retVal.UnitaMisura = ca.ac_um;
                return retVal;
            }
            catch (Exception e)
            {
                // A mapping failure is logged and rethrown, so the calling query fails instead of
                // skipping the row.
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// BMI counterpart of MappaAltezza, with identical handling of ora, patient id, doctor id
        /// and the plain field copies.
        /// </summary>
        private BMI MappaBMI(cart_accert ca)
        {
            try
            {
                BMI retVal = new BMI();
                retVal.Id = ca.rowid;
                retVal.DataEsecuzione = ca.data_open;
                if (!string.IsNullOrEmpty(ca.ora))
                {
                    if (retVal.DataEsecuzione.HasValue && ca.ora.Contains(":"))
                    {
                        string ore = ca.ora.Substring(0, ca.ora.IndexOf(":"));
                        string minuti = ca.ora.Substring(ca.ora.IndexOf(":") + 1);
                        int oreInt, minutiInt;
                        if (int.TryParse(ore, out oreInt) && int.TryParse(minuti, out minutiInt))
                        {
                            retVal.DataEsecuzione = retVal.DataEsecuzione.Value.AddHours(oreInt);
                            retVal.DataEsecuzione = retVal.DataEsecuzione.Value.AddMinutes(minutiInt);
                        }
                    }
                }
                retVal.Valore = ca.ac_val;
                try
                {
                    retVal.IdPazienteMw = new IdMwPatient(ca.codice);
                }
                catch
                {
                    retVal.IdPazienteMw = new IdMwGeneric(ca.codice);
                }
                retVal.DataAggiornamento = ca.data_upd;
                try
                {
                    retVal.IdMedico = new IdMwUser(ca.userid);
                }
                catch
                {
                    retVal.IdMedico = ca.userid != null ? new IdMwGeneric(ca.userid) : null;
                }
                retVal.IdProblema = ca.pb_code;
                retVal.Nota = ca.ac_mem;
                retVal.UnitaMisura = ca.ac_um;
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Builds the cart_accert row for an Altezza, the reverse of MappaAltezza, and fills in the
        /// fixed fields that mark it as an Altezza row.
        /// </summary>
        private cart_accert Mappa(Altezza alt)
        {
            try
            {
                cart_accert retVal = new cart_accert();
                retVal.rowid = alt.Id;
                retVal.ac_val = alt.Valore;
                // A reading without DataEsecuzione is dated with the current local time.
                if (alt.DataEsecuzione.HasValue)
                    retVal.data_open = alt.DataEsecuzione.Value;
                else
                    retVal.data_open = DateTime.Now;
                // ora is derived from data_open in 24-hour format. For example, 14:05:37 becomes
                // "14:05", and the seconds are dropped.
                retVal.ora = retVal.data_open.ToString("HH:mm");
                if (alt.IdPazienteMw != null) retVal.codice = alt.IdPazienteMw.IdStr;
                // data_upd and time_last are both set to the same value: DataAggiornamento when
                // present, otherwise the current time.
                if (alt.DataAggiornamento.HasValue)
                {
                    retVal.data_upd = alt.DataAggiornamento.Value;
                    retVal.time_last = alt.DataAggiornamento.Value;
                }
                else
                {
                    retVal.data_upd = DateTime.Now;
                    retVal.time_last = retVal.data_upd;
                }
                // A null IdMedico leaves userid null.
                retVal.userid = alt.IdMedico != null ? alt.IdMedico.IdStr : null;
                retVal.pb_code = alt.IdProblema;
                retVal.ac_mem = alt.Nota;
                retVal.ac_um = alt.UnitaMisura;
                // These fixed values mark the row as an Altezza reading. The same ac_code is what
                // every Altezza query filters on.
                retVal.ac_des = "ALTEZZA";
                retVal.ac_tipo = "EO";
                retVal.ac_prn = "N";
                retVal.stampato = "1";
                retVal.ac_code = "1935";
                // ac_nt_code is "MW_" followed by the ac_code.
                retVal.ac_nt_code = "MW_1935";
                retVal.euro = 0; // Patch imposta i soldi a 0
                return retVal;
            }
            catch (Exception e)
            {
                // A failure is logged and null is returned. Store and Delete both treat null as a
                // signal to skip that item.
                logger.Error(this, e);
                return null;
            }
        }
        /// <summary>
        /// Same mapping as Mappa(Altezza), except that ac_des, ac_code "2609" and ac_nt_code
        /// "MW_2609" identify the row as BMI.
        /// </summary>
        private cart_accert Mappa(BMI alt)
        {
            try
            {
                cart_accert retVal = new cart_accert();
                retVal.rowid = alt.Id;
                retVal.ac_val = alt.Valore;
                if (alt.DataEsecuzione.HasValue)
                    retVal.data_open = alt.DataEsecuzione.Value;
                else
                    retVal.data_open = DateTime.Now;
                retVal.ora = retVal.data_open.ToString("HH:mm");
                if (alt.IdPazienteMw != null) retVal.codice = alt.IdPazienteMw.IdStr;
                if (alt.DataAggiornamento.HasValue)
                {
                    retVal.data_upd = alt.DataAggiornamento.Value;
                    retVal.time_last = alt.DataAggiornamento.Value;
                }
                else
                {
                    retVal.data_upd = DateTime.Now;
                    retVal.time_last = retVal.data_upd;
                }
                retVal.userid = alt.IdMedico != null ? alt.IdMedico.IdStr : null;
                retVal.pb_code = alt.IdProblema;
                retVal.ac_mem = alt.Nota;
                retVal.ac_um = alt.UnitaMisura;
                retVal.ac_des = "BMI<BODY MASS INDEX>";
                retVal.ac_tipo = "EO";
                retVal.ac_prn = "N";
                retVal.stampato = "1";
                retVal.ac_code = "2609";
                retVal.ac_nt_code = "MW_2609";
                retVal.euro = 0; // Patch imposta i soldi a 0
                return retVal;
            }
            catch (Exception e)
            {
                // Returns null after logging, and callers skip the item.
                logger.Error(this, e);
                return null;
            }
        }
        /// <summary>
        /// Same mapping as Mappa(Altezza), except that ac_des, ac_code "1946" and ac_nt_code
        /// "MW_1946" identify the row as Peso.
        /// </summary>
        private cart_accert Mappa(Peso p)
        {
            try
            {
                cart_accert retVal = new cart_accert();
                retVal.rowid = p.Id;
                retVal.ac_val = p.Valore;
                if (p.DataEsecuzione.HasValue)
                    retVal.data_open = p.DataEsecuzione.Value;
                else
                    retVal.data_open = DateTime.Now;
                retVal.ora = retVal.data_open.ToString("HH:mm");
                if (p.IdPazienteMw != null) retVal.codice = p.IdPazienteMw.IdStr;
                if (p.DataAggiornamento.HasValue)
                {
                    retVal.data_upd = p.DataAggiornamento.Value;
                    retVal.time_last = p.DataAggiornamento.Value;
                }
                else
                {
                    retVal.data_upd = DateTime.Now;
                    retVal.time_last = retVal.data_upd;
                }
                retVal.userid = p.IdMedico != null ? p.IdMedico.IdStr : null;
                retVal.pb_code = p.IdProblema;
                retVal.ac_mem = p.Nota;
                retVal.ac_um = p.UnitaMisura;
                retVal.ac_des = "PESO";
                retVal.ac_tipo = "EO";
                retVal.ac_prn = "N";
                retVal.stampato = "1";
                retVal.ac_code = "1946";
                retVal.ac_nt_code = "MW_1946";
                retVal.euro = 0; // Patch imposta i soldi a 0
                return retVal;
            }
            catch (Exception e)
            {
                // Returns null after logging, so that item is skipped by Store and Delete.
                logger.Error(this, e);
                return null;
            }
        }

        /// <summary>
        /// A single static logger shared by all instances, used by every catch block in the class.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(MisureAdapter));
    }
}
