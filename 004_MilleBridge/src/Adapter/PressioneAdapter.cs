/*
 * Reads and writes blood-pressure measurements stored as cart_press rows, converting each row to
 * and from the MisurePressione model through the two Mappa overloads. Reads build ICriterion
 * filters and pass them to Storage.LoadData. GetPressioneByPatient, the one-argument GetPressioni
 * and GetPressInPeriodo all end up in the full GetPressioni. Store maps the models, length-checks
 * them with LenghtChecker and saves them through SaveOnDb. GetDbModel only adds mapped rows to a
 * dictionary the caller owns, which Insert can later save. Delete maps each model back to a row
 * and removes it by patient code and rowid, and can also record a delstory entry.
 */
using Beans;
using Beans.Interface;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Adapter delle pressioni
    /// </summary>
    public class PressioneAdapter : AbstractAdapter, IPressioneAdapter<MisurePressione>
    {

        public PressioneAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// legge le pressioni di un paziente, identificate da un rowid (idPressione)
        /// </summary>
        /// <param name="idPressione">ROWID</param>
        /// <param name="codicePaziente"></param>
        /// <returns></returns>
        public MisurePressione GetPressioneByID(string idPressione, string codicePaziente)
        {
            try
            {
                MisurePressione pressione = null;
                // An empty id returns null without querying. The filter needs both the rowid and
                // the patient code to match, so a rowid that belongs to another patient also
                // yields null.
                if (!string.IsNullOrEmpty(idPressione))
                {
                    ICriterion criterion = Elvetia.SqlFilter.Criterion.Restrictions.And(
                        Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid", System.Data.DbType.String, idPressione),
                        Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente));

                    List<cart_press> lPressioni = Storage.LoadData<cart_press>(criterion);
                    if (lPressioni.Count > 0)
                    {
                        // Only the first matching row is mapped; any further matches are ignored.
                        pressione = Mappa(lPressioni[0]);
                    }
                }
                return pressione;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                // Errors are logged here and then passed on to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// legge le pressioni di un paziente con le scelte eseguite
        /// </summary>
        /// <param name="codicePaziente"></param>
        /// <param name="dataAggiornamento"> Data dell'ultimo aggiornamento dell'esame</param>
        /// <param name="soloConRisultato">rende solo le pressioni si valori pressori non vuoti</param>
        /// <returns></returns>
        public List<MisurePressione> GetPressioneByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloConRisultato)
        {
            List<IIdMw> lIdPaziente = null;
            // A null or empty code leaves the list null, which GetPressioni treats as no patient
            // filter, so measurements of every patient are read.
            if (!string.IsNullOrEmpty(codicePaziente))
            {
                lIdPaziente = new List<IIdMw>();
                lIdPaziente.Add(new IdMwGeneric( codicePaziente));
            }
            bool minimaValorizzata = false;
            bool massimaValorizzata = false;
            // soloConRisultato requires both p_min and p_max to be non-blank; this overload cannot
            // ask for only one of them.
            if (soloConRisultato)
            {
                minimaValorizzata = true;
                massimaValorizzata = true;
            }
            // This path applies no extraction-date range and no heart-rate filter.
            return GetPressioni(lIdPaziente, dataAggiornamento, null,null, minimaValorizzata,
                                              massimaValorizzata, false);
        }


        /// <summary>
        /// legge le pressioni dei pazienti secondo i filtri indicati
        /// </summary>
        /// <param name="codiciPaziente"></param>
        /// <param name="dataAggiornamento"> Data dell'ultimo aggiornamento dell'esame</param>
        /// <param name="minimaValorizzata">rende solo le pressioni con minima non vuota</param>
        /// <param name="massimaValorizzata">rende solo le pressioni con massima non vuota</param>
        /// <returns></returns>
        public List<MisurePressione> GetPressioni(List<IIdMw> codiciPaziente, DateTime? dataAggiornamento,
                                                  DateTime? dataInizioEstrazione, DateTime? dataFineEstrazione,
                                                  bool minimaValorizzata, bool massimaValorizzata, bool frequenzaValorizzata)
        {
            try
            {
                List<MisurePressione> lDatiClinici = new List<MisurePressione>();

                List<ICriterion> lCriteri = new List<ICriterion>();

                // An empty but non-null list gives an empty result. That differs from passing
                // null, which means "all patients".
                if (codiciPaziente != null)
                {
                    if (codiciPaziente.Count == 0) return lDatiClinici;
                    List<object> lParamCodiciPaziente = new List<object>();
                    foreach (IIdMw id in codiciPaziente)
                    {
                        // Only the IdStr of each id reaches the query, as one IN list on codice.
                        lParamCodiciPaziente.Add(id.IdStr);
                    }
                    
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.In("codice", System.Data.DbType.String, lParamCodiciPaziente));
                }

                if (dataAggiornamento.HasValue)
                {
                    // data_upd must be strictly later than the given time, so a row updated
                    // exactly at dataAggiornamento is left out.
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("data_upd", System.Data.DbType.DateTime, dataAggiornamento.Value));
                }

                if (minimaValorizzata)
                {
                    // coalesce turns a null into '' and trim removes surrounding blanks. Comparing
                    // the result as greater than '' therefore keeps only rows whose p_min has at
                    // least one non-space character; a value made only of spaces counts as empty.
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("trim(coalesce( p_min, '' ))", System.Data.DbType.String, string.Empty));

                }

                if (massimaValorizzata)
                {
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("trim(coalesce( p_max, '' ))", System.Data.DbType.String, string.Empty));
                }

                if (dataInizioEstrazione.HasValue)
                {
                    // The extraction bounds are inclusive at both ends. They are passed as
                    // DbType.Date, while data_upd above uses DbType.DateTime.
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.Ge("data_open", System.Data.DbType.Date, dataInizioEstrazione.Value));
                }

                if (dataFineEstrazione.HasValue)
                {
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.Le("data_open", System.Data.DbType.Date, dataFineEstrazione.Value));
                }

                if (frequenzaValorizzata)
                {
                    // Keeps rows whose frequenza is greater than zero. Under SQL comparison rules
                    // this drops rows where frequenza is null as well as rows where it is 0.
                    lCriteri.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("frequenza", System.Data.DbType.Int32, 0));

                }

                ICriterion criterion = null;

                // With no filters, criterion stays null and is passed to LoadData that way. A
                // single filter is used on its own, and two or more are joined with And.
                if (lCriteri.Count != 0)
                {
                    if (lCriteri.Count > 1)
                    {
                        criterion = Elvetia.SqlFilter.Criterion.Restrictions.And(lCriteri.ToArray());
                    }
                    else
                    {
                        criterion = lCriteri[0];
                    }
                }

                List<cart_press> lPressioni = Storage.LoadData<cart_press>(criterion);
                if (lPressioni.Count > 0)
                {
                    foreach (cart_press p in lPressioni)
                    {
                        // Mappa logs and rethrows on error instead of returning null, so one bad
                        // row aborts the whole read.
                        MisurePressione pressione = Mappa(p);
                        if (pressione != null)
                        {
                            lDatiClinici.Add(pressione)
                                ;
                        }

                    }
                }
                return lDatiClinici;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public List<MisurePressione> GetPressioni(DateTime? dataAggiornamento)
        {
            // Reads all patients, filters only on update time and sets no requirement on the
            // values.
            return GetPressioneByPatient(null, dataAggiornamento, false);
        }

        /// <summary>
        /// Groups the filtered measurements by patient id. Here massima comes before minima, the
        /// reverse of GetPressioni; the call below matches each flag by its name. Grouping depends
        /// on how IIdMw instances compare as dictionary keys.
        /// </summary>
        public Dictionary<IIdMw,List<MisurePressione>> GetPressInPeriodo(List<IIdMw> codiciPaziente, DateTime? dataInizioEstrazione, DateTime? dataFineEstrazione,
                                                  bool massimaValorizzata, bool minimaValorizzata, bool frequenzaValorizzata, bool soloUltima)
        {
            Dictionary<IIdMw, List<MisurePressione>> dizPressioni = new Dictionary<IIdMw, List<MisurePressione>>();
            List<MisurePressione> lPressioni= GetPressioni(codiciPaziente, null, dataInizioEstrazione, dataFineEstrazione,minimaValorizzata,massimaValorizzata,frequenzaValorizzata);
            if (lPressioni != null)
            {
                foreach (MisurePressione mis in lPressioni)
                {
                    if (dizPressioni.ContainsKey(mis.IdPazienteMw))
                    {
                        // With soloUltima, the list is cut back to one element after each
                        // addition: the new item is appended, the list is sorted newest first, and
                        // everything after index 0 is removed. Example: a list holding 10:00 plus
                        // a new 12:00 becomes [12:00, 10:00] and then [12:00].
                        if (soloUltima)
                        {
                            dizPressioni[mis.IdPazienteMw].Add(mis);
                            try
                            {
                                // Nullable.Compare ranks null below any value. Negating it puts
                                // the newest DataEsecuzione first and null dates last, so a dated
                                // measurement is kept over an undated one.
                                dizPressioni[mis.IdPazienteMw].Sort((x, y) =>
                                    -1 * Nullable.Compare(x.DataEsecuzione, y.DataEsecuzione));
                            }
                            catch (Exception e)
                            {
                                // A failed sort is only logged. The RemoveRange below still runs
                                // and keeps whatever item sits at index 0.
                                logger.Warn(e);
                            }
                            dizPressioni[mis.IdPazienteMw].RemoveRange(1, dizPressioni[mis.IdPazienteMw].Count - 1);
                        }
                        else
                        {
                            dizPressioni[mis.IdPazienteMw].Add(mis);
                        }
                    }
                    else
                    {
                        // The first measurement for a patient starts the list without sorting.
                        // With soloUltima, it is compared only once a second measurement arrives.
                        List<MisurePressione> lNuovaMisura = new List<MisurePressione>();
                        lNuovaMisura.Add(mis);
                        dizPressioni.Add(mis.IdPazienteMw,lNuovaMisura);
                    }
                }
            }
            return dizPressioni;
        }

        /// <summary>
        /// Effettua la mappatura tra il dato di Milleunium sulle pressioni e il dato di ElvetiaClinical gestito da IntegratorAB
        /// </summary>
        /// <param name="cPress"></param>
        /// <returns></returns>
        private MisurePressione Mappa(cart_press cPress)
        {
            try
            {
                // Builds the model field by field from the row. Errors other than the two caught
                // locally are logged and rethrown.
                MisurePressione pressione = new MisurePressione();
                try
                {
                    // If IdMwPatient throws on this code, the code is kept as an IdMwGeneric
                    // instead.
                    pressione.IdPazienteMw = new IdMwPatient(cPress.codice);
                }
                catch
                {
                    pressione.IdPazienteMw = new IdMwGeneric(cPress.codice);
                }
                pressione.DataEsecuzione = cPress.data_open;
                pressione.DataAggiornamento = cPress.data_upd;
                pressione.Id = cPress.rowid;
                // ora holds the time as text and is split at its first colon. Both halves must
                // parse as integers and are added to data_open. For example, "14:30" adds 14 hours
                // and 30 minutes. "14.30" or "9:05:00" fails the split or the parse and leaves
                // DataEsecuzione equal to data_open.
                if (!string.IsNullOrEmpty(cPress.ora))
                {
                    if (pressione.DataEsecuzione!=null && cPress.ora.Contains(":"))
                    {
                        string oreString = cPress.ora.Substring(0, cPress.ora.IndexOf(":"));
                        string minutiString =
                            cPress.ora.Substring(cPress.ora.IndexOf(":") + 1);
                        int ore, minuti;
                        if (Int32.TryParse(oreString, out ore) && Int32.TryParse(minutiString,
                            out minuti))
                        {
                            pressione.DataEsecuzione =
                                pressione.DataEsecuzione.Value.AddHours(ore);
                            pressione.DataEsecuzione = pressione.DataEsecuzione.Value.AddMinutes(minuti);
                        }
                    }

                }
                try
                {
                    // If IdMwUser throws on userid, the error is swallowed and IdMedico stays
                    // unset.
                    pressione.IdMedico = new IdMwUser(cPress.userid);
                }
                catch 
                {
                }
                pressione.IdProblema = cPress.pb_code;
                pressione.Minima = cPress.p_min;
                pressione.Massima = cPress.p_max;
                pressione.Nota = cPress.p_terap;
                // When frequenza is null, FrequenzaCardiaca stays unset. Otherwise the number is
                // stored as text, which the reverse Mappa parses back into an int.
                if (cPress.frequenza != null)
                {
                    pressione.FrequenzaCardiaca = cPress.frequenza.Value.ToString();
                }

                return pressione;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }



        /// <summary>
        /// Effettua la mappatura tra il dato di AdvancedBridge e il dato di Milleunium
        /// </summary>
        /// <param name="pressione"></param>
        /// <returns></returns>
        private cart_press Mappa(MisurePressione pressione)
        {
            try
            {
                // This is the reverse of the read mapping. Any exception is logged and null is
                // returned, and each caller in this class skips a null result.
                cart_press cPressione = new cart_press();
                if (pressione.IdPazienteMw != null)
                {
                    cPressione.codice = pressione.IdPazienteMw.IdStr;
                }
                // A missing execution time becomes the current time. ora is derived from the same
                // value as data_open in HH:mm form, so the read mapping can split it again;
                // seconds are dropped.
                if (pressione.DataEsecuzione != null)
                {
                    cPressione.data_open = pressione.DataEsecuzione.Value;
                    cPressione.ora = pressione.DataEsecuzione.Value.ToString("HH:mm");
                }
                else
                {
                    cPressione.data_open = DateTime.Now; cPressione.ora = cPressione.data_open.ToString("HH:mm");
                }
                // time_last gets the same value as data_upd, taken from the model when present or
                // else from the current time.
                if (pressione.DataAggiornamento != null)
                {
                    cPressione.data_upd = pressione.DataAggiornamento.Value;
                    cPressione.time_last = pressione.DataAggiornamento.Value;
                }                
                else
                {
                    cPressione.data_upd = DateTime.Now;
                    cPressione.time_last = cPressione.data_upd;
                }
                {
                    int freq;
                    // A heart rate that is not a plain integer, such as null, empty or "72 bpm",
                    // leaves frequenza unset.
                    if (Int32.TryParse(pressione.FrequenzaCardiaca, out freq))
                    {
                        cPressione.frequenza = freq;
                    }
                }
                cPressione.p_max = pressione.Massima;
                cPressione.p_min = pressione.Minima;
                cPressione.p_terap = pressione.Nota;
                cPressione.pb_code = pressione.IdProblema;
                cPressione.rowid = pressione.Id;
                // A null IdMedico leaves userid null.
                cPressione.userid = pressione.IdMedico != null ? pressione.IdMedico.IdStr : null;
                return cPressione;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                return null;
            }
        }

        /// <summary>
        /// Maps, length-checks and saves all measurements in one SaveOnDb call. It returns true
        /// only when SaveOnDb reports as many rows as the input list has entries, and that count
        /// includes null entries and entries whose mapping returned null. It returns false for a
        /// null list or when no row was built.
        /// </summary>
        public bool Store(List<MisurePressione> pressioni, bool forceInsert)
        {
            try
            {
                if (pressioni == null) return false;
                bool bRicc = false;
                List<cart_press> cartPressioni = new List<cart_press>();
                List<Object> lClassi = new List<Object>();
                foreach (MisurePressione mis in pressioni)
                {
                    if (mis != null)
                    {
                        cart_press cartPressione = Mappa(mis);
                        if (cartPressione == null) continue;
                        // The object returned by LenghtChecker.GetInsertableObject, not the mapped
                        // row itself, is what gets saved.
                        cart_press cartPressioneI = LenghtChecker.GetInsertableObject(cartPressione);
                        cartPressioni.Add(cartPressioneI);
                    }
                }
                if (cartPressioni.Count > 0)
                {
                    // SaveOnDb receives a list whose single element is the list of rows.
                    lClassi.Add(cartPressioni);
                    if (SaveOnDb(lClassi, forceInsert) == pressioni.Count)
                    {
                        bRicc = true;
                    }
                }
                return bRicc;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Inserimento diretto del modello di Database
        /// </summary>
        /// <param name="dizDbModel"></param>
        /// <param name="forceInsert"></param>
        /// <returns></returns>
        public bool Insert(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            // Only the cart_press entry of the dictionary is saved; entries for other types are
            // ignored. Success means SaveOnDb reported at least one row. Exceptions are logged and
            // returned as false, not thrown.
            bool success = false;
            List<object> dataToStore = null;
            try
            {
                dataToStore = new List<object>();
                if (dizDbModel.ContainsKey(typeof(cart_press)))
                {
                    dataToStore.Add(dizDbModel[typeof(cart_press)]);
                }
                if (dataToStore.Count > 0)
                {
                    if (SaveOnDb(dataToStore, forceInsert) > 0)
                    {
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return success;
        }

        public void GetDbModel(MisurePressione objPressione, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            // Adds the mapped and length-checked row to the caller's dictionary without touching
            // the database; Insert can later save the cart_press entry of that dictionary. A null
            // mapping adds nothing.
            cart_press cartP = Mappa(objPressione);
            if (cartP != null)
            {
                cartP = LenghtChecker.GetInsertableObject(cartP, true);
                AddToDictionary(dizDbModel, cartP);
            }
        }


        /// <summary>
        /// Cancellazione di una pressione
        /// </summary>
        /// <param name="terapie"></param>
        /// <param name="userId"></param>
        /// <param name="inserisciInDelStory"></param>
        /// <returns>Restituisce -1 in caso di errore</returns>
        public int Delete(List<MisurePressione> terapie, IIdMw userId, bool inserisciInDelStory)
        {
            // A null list is the only case that returns -1. Otherwise the result is the sum of the
            // counts returned by DeleteData, which is 0 when nothing matched.
            if (terapie == null)
            {
                return -1;
            }
            int result = 0;
            List<cart_press> lCartPress = new List<cart_press>();
            try
            {

                foreach (MisurePressione pressione in terapie)
                {
                    if (pressione != null)
                    {
                        cart_press cartP = Mappa(pressione);
                        if (cartP != null)
                        {
                            lCartPress.Add(cartP);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            foreach (cart_press cartPress in lCartPress)
            {
                try
                {
                    List<ICriterion> parameters = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(cartPress.codice))
                    {
                        parameters.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", System.Data.DbType.String, cartPress.codice));
                    }
                    if (!string.IsNullOrEmpty(cartPress.rowid))
                    {
                        parameters.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid", System.Data.DbType.String, cartPress.rowid));
                    }
                    // A row is deleted only when both codice and rowid are non-empty, so a delete
                    // never matches on patient code alone. Rows missing either value are skipped
                    // silently.
                    if (parameters.Count > 1)
                    {
                        ICriterion criterion = Elvetia.SqlFilter.Criterion.Restrictions.And(parameters.ToArray());
                        DBModel.delstory delStory = null;
                        if (inserisciInDelStory)
                        {
                            // The delstory record notes which cart_press rowid was removed, for
                            // which patient and by which user. userId is read here, so it must be
                            // non-null whenever inserisciInDelStory is true.
                            delStory = new DBModel.delstory();
                            delStory.codice = cartPress.codice;
                            delStory.data_upd = DateTime.Now;
                            delStory.ds_id = GetDelStoryUniqueId();
                            delStory.riga_id = cartPress.rowid;
                            delStory.tabella = "cart_press";
                            delStory.time_last = delStory.data_upd;
                            delStory.userid = userId.IdStr;
                        }
                        result += Storage.DeleteData<cart_press>(criterion, delStory);
                    }
                }
                catch (Exception e)
                {
                    // An error on one row is logged and the loop moves on. Earlier deletions stay
                    // in place and later rows are still tried.
                    logger.Error(e);
                }
            }
            return result;
        }

        /// <summary>
        /// Static logger shared by all instances of the class; every caught error is written here.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(PressioneAdapter));
    }
}
