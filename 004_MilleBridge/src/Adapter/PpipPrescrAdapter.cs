/*
 * Reads and writes incentive-service records (PPIP) stored as one cart_incent row plus up to two
 * cart_virtual side rows each. Both side rows carry virtual_id 'prestazione_incentivante' and have
 * virtual_sub_id equal to the cart_incent rowid; the one with item_id 'addenda_pip_esterna' holds
 * the status and the one with 'id_esecutore_pipp' holds the executor. Read paths build And-joined
 * criteria, query through the base Storage and convert each row with Mappa(cart_incent). That
 * conversion loads the side rows, falls back to the patient's pa_medi for the executor and adds
 * the concession's authorization date. Write and delete paths run the reverse Mappa(PPIP), which
 * yields a cart_incent and its side rows, and then pass them to SaveOnDb or DeleteData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Globalization;
using Elvetia.SqlFilter.Criterion;
using Beans.Interface;
using Beans;
using Utility;
using log4net;
using MilleBridge.DBModel;
using MilleBridge.Adapter.Interface;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Implements the PPIP adapter contract on top of the base adapter, whose Storage and BackEnd
    /// members are used by every query here and to build ConcessioniAdapter.
    /// </summary>
    public class PpipPrescrAdapter : Abstract.AbstractAdapter, IPpipPrescrAdapter<Beans.PPIP>
    {
        /// <summary>
        /// One logger shared by all instances; depending on the method, errors are logged and then
        /// either rethrown or swallowed.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(PpipPrescrAdapter));

        /// <summary>
        /// BackEnd goes to the base class, and the same connection parameters are later handed to
        /// ConcessioniAdapter in Mappa, so concession lookups use the same database.
        /// </summary>
        public PpipPrescrAdapter(DBConnectionParams BackEnd) : base(BackEnd) { }

        #region IPpipPrescrAdapter Members

        /// <summary>
        /// Returns the record whose rowid is idPpip for the given patient. It returns null when
        /// either argument is missing, or when the query finds zero rows or several rows. Errors
        /// are logged and rethrown.
        /// </summary>
        public PPIP GetPpipByID(IIdMw paziente, string idPpip)
        {
            try
            {
                PPIP pp = null;
                // Both arguments are required; without them no query runs and null is returned.
                if (!String.IsNullOrEmpty(idPpip) && paziente != null)
                {
                    List<ICriterion> lstCriteri = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(idPpip))
                    {
                        lstCriteri.Add(Restrictions.Eq("rowid", DbType.String, idPpip));
                    }
                    // When the patient's IdStr is empty, the rowid condition is the only filter
                    // applied.
                    if (!String.IsNullOrEmpty(paziente.IdStr))
                    {
                        lstCriteri.Add(Restrictions.Eq("codice", DbType.String, paziente.IdStr));
                    }

                    // Two conditions are joined with And; a single condition is used as it is
                    // rather than wrapped in a one-element conjunction.
                    ICriterion crit = null;
                    if (lstCriteri.Count != 0)
                    {
                        if (lstCriteri.Count > 1)
                        {
                            crit = Restrictions.And(lstCriteri.ToArray());
                        }
                        else
                        {
                            crit = lstCriteri[0];
                        }
                    }


                    List<cart_incent> lstPrestazioni = Storage.LoadData<cart_incent>(crit);
                    // Zero matches and multiple matches both give null; no row is picked
                    // arbitrarily.
                    if (lstPrestazioni.Count == 1)
                    {
                        pp = Mappa(lstPrestazioni[0]);
                    }
                }

                return pp;

            }
            catch (Exception ex)
            {
                // The exception is logged with this instance as the message and passed on to the
                // caller.
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Wraps a single patient code in a list. A null or empty code leaves the list null, so
        /// GetPpip applies no patient filter and returns records for every patient. No user filter
        /// is passed.
        /// </summary>
        public List<PPIP> GetPpipByPatient(string codicePaziente, DateTime? dataAggiornamento, DateTime? dataInizio, DateTime? dataFine, List<string> codiciPpip, string tipo)
        {
            List<String> lstPazienti = null;
            if (!string.IsNullOrEmpty(codicePaziente))
            {
                lstPazienti = new List<string>();
                lstPazienti.Add(codicePaziente);
            }
            return GetPpip(lstPazienti, null, dataAggiornamento, dataInizio, dataFine, codiciPpip, tipo);
        }

        /// <summary>
        /// Builds a filtered query over cart_incent. Each supplied argument adds one condition and
        /// all conditions are And-joined, so with every argument empty the whole table is returned.
        /// Rows that Mappa turns into null are dropped. Errors are logged and rethrown.
        /// </summary>
        public List<PPIP> GetPpip(List<string> codiciPaziente, string idUser, DateTime? dataAggiornamento, DateTime? dataInizio, DateTime? dataFine, List<string> codiciPpip, string tipo)
        {
            try
            {
                List<PPIP> lstPpip = new List<PPIP>();

                // descriz prefers the tab_acc description whose rowid is 'PIP' followed by
                // incent_code and whose acc_flag is 'P', else the row's own text. euro keeps the
                // row price unless it is null or 0, in which case the tab_inc price for the same
                // incent_code is used: n.euro 0 with i.euro 25 gives 25, while n.euro 30 gives 30.
                string query = "SELECT coalesce(a.acc_descr, n.descriz) as descriz, n.codice, n.rowid, n.ora, n.userid, n.tipo, n.descriz, n.diagnosi, n.incent_code, n.data_open, n.data_upd, n.time_last, COALESCE(NULLIF(n.euro, 0), i.euro) as euro, n.id_concessione FROM cart_incent n LEFT OUTER JOIN tab_acc a ON a.rowid = 'PIP' || n.incent_code AND a.acc_flag = 'P' LEFT JOIN tab_inc i ON i.rowid = n.incent_code ";

                List<ICriterion> lstCriteri = new List<ICriterion>();
                #region lstCriteri.Add()
                // An empty patient list is treated like null, so no patient condition is added.
                if (codiciPaziente != null && codiciPaziente.Count > 0)
                {
                    // Restrictions.In takes a list of objects, so the codes are copied into one.
                    List<object> lstCodici = new List<object>();
                    foreach (var s in codiciPaziente)
                    {
                        lstCodici.Add(s);
                    }

                    lstCriteri.Add(Restrictions.In("n.codice", DbType.String, lstCodici));
                }
                // Filtering by user appends a join on nos_002 to the query text and keeps only
                // patients whose pa_medi equals idUser; patients without a nos_002 row then drop
                // out.
                if (!String.IsNullOrEmpty(idUser))
                {
                    query += " JOIN nos_002 nos ON nos.codice = n.codice ";
                    lstCriteri.Add(Restrictions.Eq("nos.pa_medi", DbType.String, idUser));
                }
                // The update timestamp is compared as DateTime, while the start and end bounds
                // below compare data_open as Date.
                if (dataAggiornamento.HasValue)
                    lstCriteri.Add(Restrictions.Gt("n.data_upd", DbType.DateTime, dataAggiornamento.Value));
                if (dataInizio.HasValue)
                {
                    lstCriteri.Add(Restrictions.Gt("n.data_open", DbType.Date, dataInizio.Value));
                }
                if (dataFine.HasValue)
                {
                    lstCriteri.Add(Restrictions.Lt("n.data_open", DbType.Date, dataFine.Value));
                }
                // A non-null but empty codiciPpip adds no condition, the same as passing null.
                if (codiciPpip != null)
                {
                    List<object> list = new List<object>();
                    foreach (string id in codiciPpip)
                    {
                        list.Add(id);
                    }
                    if (list.Count > 0)
                        lstCriteri.Add(Restrictions.In("n.incent_code", DbType.String, list));
                }
                if (!String.IsNullOrEmpty(tipo))
                {
                    lstCriteri.Add(Restrictions.Eq("n.tipo", DbType.String, tipo));
                }
                #endregion
                // crit stays null when no argument produced a condition, and it is passed to
                // LoadData that way.
                ICriterion crit = null;
                if (lstCriteri.Count != 0)
                {
                    if (lstCriteri.Count > 1)
                    {
                        crit = Restrictions.And(lstCriteri.ToArray());
                    }
                    else
                    {
                        crit = lstCriteri[0];
                    }
                }

                // The query text and the criteria go to Storage together, so the joins written
                // above and the filters are applied in one statement.
                List<cart_incent> lstPrestazioni = Storage.LoadData<cart_incent>(query, crit);
                if (lstPrestazioni.Count > 0)
                {
                    // Every row costs further queries inside Mappa (side rows, possibly nos_002,
                    // the concession), so large results mean several round trips per record.
                    foreach (cart_incent ci in lstPrestazioni)
                    {
                        PPIP pp = Mappa(ci);
                        if (pp != null)
                            lstPpip.Add(pp);
                    }
                }

                return lstPpip;

            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }

        }

        /// <summary>
        /// Same search as the overload below, with no date range.
        /// </summary>
        public List<PPIP> GetPpipEseguiteDaMeSuPazientiDiAltri(string idUser)
        {
            return GetPpipEseguiteDaMeSuPazientiDiAltri(idUser, null, null);
        }

        /// <summary>
        /// Returns records whose executor side row holds idUser while the patient's pa_medi in
        /// nos_002 is a different user, that is, services idUser performed on other doctors'
        /// patients. An empty idUser returns null. On error the exception is only logged, and the
        /// records mapped so far, or an empty list, are returned.
        /// </summary>
        public List<PPIP> GetPpipEseguiteDaMeSuPazientiDiAltri(string idUser, DateTime? dataInizio, DateTime? dataFine)
        {
            if (String.IsNullOrEmpty(idUser))
                return null;

            List<PPIP> ppips = new List<PPIP>();

            try
            {
                string query = "SELECT coalesce(a.acc_descr, n.descriz) as descriz, n.codice, n.rowid, n.ora, n.userid, n.tipo, n.descriz, n.diagnosi, n.incent_code, n.data_open, n.data_upd, n.time_last, COALESCE(NULLIF(n.euro, 0), i.euro) as euro, n.id_concessione  from cart_incent n join nos_002 nos ON nos.codice = n.codice  left outer join tab_acc a on a.rowid = 'PIP' || n.incent_code and a.acc_flag = 'P'  LEFT JOIN tab_inc i ON i.rowid = n.incent_code ";
                // The inner join on cart_virtual keeps only records that have an executor side row
                // for the same patient and rowid; records without an executor entry never appear
                // here.
                query += "join cart_virtual v ON v.codice = n.codice AND v.virtual_sub_id = n.rowid AND virtual_id = 'prestazione_incentivante' AND item_id = 'id_esecutore_pipp' ";

                List<ICriterion> lstCriteriRicerca = new List<ICriterion>();
                lstCriteriRicerca.Add(Restrictions.Eq("v.valore", DbType.String, idUser));
                // Because nos_002 is joined with an inner join, patients missing from nos_002 are
                // excluded as well.
                lstCriteriRicerca.Add(Restrictions.NotEq("nos.pa_medi", DbType.String, idUser));
                if (dataInizio.HasValue)
                {
                    lstCriteriRicerca.Add(Restrictions.Gt("n.data_open", DbType.Date, dataInizio.Value));
                }
                if (dataFine.HasValue)
                {
                    lstCriteriRicerca.Add(Restrictions.Lt("n.data_open", DbType.Date, dataFine.Value));
                }

                // At least two conditions always exist here, so they are And-joined directly.
                ICriterion crit = Restrictions.And(lstCriteriRicerca.ToArray());
                List<cart_incent> ppipDB = Storage.LoadData<cart_incent>(query, crit);

                if (ppipDB.Count > 0)
                {
                    foreach (cart_incent ci in ppipDB)
                    {
                        PPIP pip = Mappa(ci);
                        if (pip != null)
                            ppips.Add(pip);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike GetPpip, the exception is not rethrown.
                logger.Error(ex);
            }

            return ppips;
        }

        /// <summary>
        /// Returns records of all patients updated after dataAggiornamento; a null value adds no
        /// filter and so returns every record.
        /// </summary>
        public List<PPIP> GetPpip(DateTime? dataAggiornamento)
        {
            return GetPpipByPatient(null, dataAggiornamento, null, null, null, null);
        }

        /// <summary>
        /// Converts a cart_incent row into a PPIP, then enriches it with the status and executor
        /// side rows, the titular doctor as fallback executor, and the concession's authorization
        /// date. Failures in the identity, side-row, titular and concession steps are logged and
        /// skipped; any other failure is logged and rethrown.
        /// </summary>
        private PPIP Mappa(cart_incent ci)
        {
            try
            {
                PPIP pp = new PPIP();
                pp.DataEffettuazione = ci.data_open;
                pp.DataAggiornamento = ci.data_upd;
                pp.Id = ci.rowid;

                // ora: '13:00' (stringa complessiva) 
                if (!String.IsNullOrEmpty(ci.ora))
                {
                    // Non gestico i controlli su mezzogiorno e mezzanotte a 00
                    if (pp.DataEffettuazione.Year > 1900 && ci.ora.Contains(":"))
                    {
                        // Splits at the first colon and only applies when the date's year is after
                        // 1900. For ora '13:05', hours '13' and minutes '05' move a data_open at
                        // midnight to 13:05 of the same day. For '13:05:30', minutes becomes
                        // '05:30', which fails to parse, so no time is added.
                        string hours = ci.ora.Substring(0, ci.ora.IndexOf(":"));
                        string minutes = ci.ora.Substring(ci.ora.IndexOf(":") + 1);

                        int temp;
                        // temp only validates that both parts are numbers; they are converted
                        // again below. They are added to whatever time data_open already holds, so
                        // the result is right only when data_open carries just the date.
                        if (Int32.TryParse(hours, out temp) && Int32.TryParse(minutes, out temp))
                        {
                            pp.DataEffettuazione = pp.DataEffettuazione.AddHours(Convert.ToInt32(hours));
                            pp.DataEffettuazione = pp.DataEffettuazione.AddMinutes(Convert.ToInt32(minutes));
                        }
                    }

                }

                try
                {
                    #region Creo un'istanza della classe IdMow per pp.IdMedico
                    try
                    {
                        // IdMwUser is tried first. If its constructor throws, a non-empty userid
                        // falls back to IdMwGeneric, and an empty userid leaves IdMedico unset.
                        pp.IdMedico = new IdMwUser(ci.userid);
                    }
                    catch
                    {
                        if (!string.IsNullOrEmpty(ci.userid))
                            pp.IdMedico = new IdMwGeneric(ci.userid);
                    }

                    // Same fallback for the patient: IdMwPatient first, then IdMwGeneric for a
                    // non-empty code, otherwise IdPaziente stays unset.
                    try
                    {
                        // decisamente sempre di tipo IdMwPatient
                        pp.IdPaziente = new IdMwPatient(ci.codice);
                    }
                    catch
                    {
                        if (!string.IsNullOrEmpty(ci.codice))
                            pp.IdPaziente = new IdMwGeneric(ci.codice);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Only a warning is logged; mapping goes on with whichever identities were
                    // set.
                    logger.Warn(this, ex);
                }

                // In GetPpip results this is the coalesced description from the query alias.
                pp.Descrizione = ci.descriz;

                // The decimal is formatted with the current culture; Mappa(PPIP) also tries the
                // current culture first when it parses the price back.
                pp.Prezzo = ci.euro.ToString();
                pp.Nota = ci.diagnosi;

                pp.IdPrestazioneOvisita = ci.incent_code;
                // IdConcessione is later used, together with the patient id, to fetch the
                // authorization date.
                pp.IdConcessione = ci.id_concessione;

                pp.TipoContatto = ci.tipo;

                #region STATO E ESECUTORE
                // Runs before the titular fallback, so a stored executor side row takes precedence
                // over nos_002's pa_medi.
                pp = recuperaStatoOEsecutore(ci, pp);

                #endregion

                // The executor falls back to the patient's pa_medi and stays null when nos_002 has
                // zero or several rows for the code.
                if (string.IsNullOrEmpty(pp.Esecutore))
                {
                    pp.Esecutore = RecuperaTitolare(ci.codice);
                }

                try
                {
                    // A new ConcessioniAdapter is created for every mapped record, using the same
                    // BackEnd. Any exception here, including one from an unset IdPaziente, is
                    // logged as a warning and leaves DataAutorizzazione unchanged.
                    IConcessioniAdapter<Concessione> cAdapter = new ConcessioniAdapter(this.BackEnd);
                    Concessione c = cAdapter.GetConcessioneByID(pp.IdConcessione, pp.IdPaziente.IdStr);
                    if (c != null)
                    {
                        if (c.DataAutorizzazione.HasValue)
                        {
                            pp.DataAutorizzazione = c.DataAutorizzazione.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(this, ex);
                }

                return pp;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Reverse mapping from a PPIP to a cart_incent plus the side rows for Stato and Esecutore;
        /// the list is null when both values are empty. Any exception yields a pair of two nulls,
        /// which callers treat as nothing to write for that PPIP.
        /// </summary>
        private KeyValuePair<cart_incent, List<cart_virtual>> Mappa(PPIP visita)
        {
            try
            {
                cart_incent ci = new cart_incent();
                List<cart_virtual> lstCartVirtual = null;

                if (visita.IdPaziente != null)
                    ci.codice = visita.IdPaziente.IdStr;

                // data_open takes the full DateTime, and ora separately stores its time part as
                // 'HH:mm'.
                ci.data_open = visita.DataEffettuazione;
                ci.data_upd = visita.DataAggiornamento;
                // time_last mirrors data_upd, so both always carry the PPIP's update time.
                ci.time_last = visita.DataAggiornamento;
                ci.rowid = visita.Id;
                // The time part is kept in ora, the field the read path adds back to the date: a
                // DataEffettuazione at 14:30 gives '14:30'.
                ci.ora = visita.DataEffettuazione.ToString("HH:mm");
                if (visita.IdMedico != null)
                    ci.userid = visita.IdMedico.IdStr;

                ci.descriz = visita.Descrizione;
                ci.diagnosi = visita.Nota;
                ci.incent_code = visita.IdPrestazioneOvisita;
                ci.id_concessione = visita.IdConcessione;

                ci.tipo = visita.TipoContatto;

                // IMPOSTO nella parte di UPDATE
                decimal dec;
                // The current culture is tried first, with thousands separators disallowed so that
                // a comma cannot be misread as grouping. Under an Italian culture '12,50' parses
                // to 12.50 here; under an English culture it fails and the fallback below turns it
                // into '12.50' and parses it invariantly as 12.50.
                if(decimal.TryParse(visita.Prezzo, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out dec))
                {
                    ci.euro = dec;
                }
                else
                {
                    // This rewrites Prezzo on the caller's PPIP object, not just a local copy.
                    visita.Prezzo = visita.Prezzo.Replace(",", ".");
                    if (decimal.TryParse(visita.Prezzo, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dec))
                    {
                        ci.euro = dec;
                    }
                }

                #region STATO & ESECUTORE
                // A failure while building side rows drops all of them, but the cart_incent is
                // still returned.
                try
                {
                    if (!String.IsNullOrEmpty(visita.Stato))
                    {
                        if (lstCartVirtual == null)
                            lstCartVirtual = new List<cart_virtual>();

                        cart_virtual cv = new cart_virtual();
                        if (visita.IdPaziente != null)
                            cv.codice = visita.IdPaziente.IdStr;
                        cv.data_open = ci.data_open;
                        cv.data_upd = ci.data_upd;
                        // The status side row is identified by item_id 'addenda_pip_esterna',
                        // virtual_id 'prestazione_incentivante' and virtual_sub_id equal to the
                        // cart_incent rowid; these are the keys recuperaStatoOEsecutore reads
                        // back.
                        cv.item_id = "addenda_pip_esterna";
                        cv.ora = ci.data_open.ToString("HH:mm");
                        // Reuses the rowid of an existing status row, so that saves and deletes
                        // address that row; otherwise a new id is generated.
                        cv.rowid = getRowidToppaEsterna(ci.rowid, cv.codice);
                        cv.time_last = cv.data_upd;
                        cv.userid = ci.userid;
                        cv.valore = visita.Stato;
                        cv.virtual_id = "prestazione_incentivante";
                        cv.virtual_sub_id = ci.rowid;

                        lstCartVirtual.Add(cv);
                    }

                    if (!String.IsNullOrEmpty(visita.Esecutore))
                    {
                        if (lstCartVirtual == null)
                            lstCartVirtual = new List<cart_virtual>();

                        cart_virtual cv = new cart_virtual();
                        if (visita.IdPaziente != null)
                            cv.codice = visita.IdPaziente.IdStr;
                        cv.data_open = ci.data_open;
                        cv.data_upd = ci.data_upd;
                        // The executor side row uses the same keys as the status row, with item_id
                        // 'id_esecutore_pipp'.
                        cv.item_id = "id_esecutore_pipp";
                        cv.ora = ci.data_open.ToString("HH:mm");
                        // Reuses an existing executor row's rowid in the same way.
                        cv.rowid = getRowidEsecutore(ci.rowid, cv.codice);
                        cv.time_last = cv.data_upd;
                        cv.userid = ci.userid;
                        cv.valore = visita.Esecutore;
                        cv.virtual_id = "prestazione_incentivante";
                        cv.virtual_sub_id = ci.rowid;

                        lstCartVirtual.Add(cv);
                    }
                }
                catch(Exception ex)
                {
                    logger.Error(this, ex);
                    lstCartVirtual = null;
                }

                #endregion

                return new KeyValuePair<cart_incent, List<cart_virtual>>(ci, lstCartVirtual);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                return new KeyValuePair<cart_incent, List<cart_virtual>>(null, null);
            }

        }

        /// <summary>
        /// Returns the rowid of the first stored status row for this record and patient. When
        /// either key is blank, no such row exists or the lookup fails, it returns a freshly
        /// generated id instead. The new id is generated up front in every case and then replaced
        /// if a row is found.
        /// </summary>
        private string getRowidToppaEsterna(string cartIncentRowid, string codicePaziente)
        {
            string rowid = MilleBridgeUtility.getUid6();

            if (String.IsNullOrWhiteSpace(cartIncentRowid) || String.IsNullOrWhiteSpace(codicePaziente))
                return rowid;

            try
            {
                ICriterion crit = Restrictions.And(new List<ICriterion>()
                {
                    Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                    Restrictions.Eq("virtual_sub_id", DbType.String, cartIncentRowid),
                    Restrictions.Eq("item_id", DbType.String, "addenda_pip_esterna"),
                    Restrictions.Eq("codice", DbType.String, codicePaziente)
                }.ToArray());

                List<cart_virtual> lstCv = Storage.LoadData<cart_virtual>(crit);
                if (lstCv != null && lstCv.Count > 0)
                {
                    // If several rows exist, the first one returned is used.
                    rowid = lstCv[0].rowid;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return rowid;
        }

        /// <summary>
        /// Executor counterpart of getRowidToppaEsterna: returns the stored row's rowid when found,
        /// otherwise a new id.
        /// </summary>
        private string getRowidEsecutore(string cartIncentRowid, string codicePaziente)
        {
            string rowid = MilleBridgeUtility.getUid6();

            if (String.IsNullOrWhiteSpace(cartIncentRowid) || String.IsNullOrWhiteSpace(codicePaziente))
                return rowid;

            try
            {
                ICriterion crit = Restrictions.And(new List<ICriterion>()
                {
                    Restrictions.Eq("item_id", DbType.String, "id_esecutore_pipp"),
                    Restrictions.Eq("virtual_sub_id", DbType.String, cartIncentRowid),
                    Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                    Restrictions.Eq("codice", DbType.String, codicePaziente)
                }.ToArray());

                List<cart_virtual> lstCv = Storage.LoadData<cart_virtual>(crit);
                if (lstCv != null && lstCv.Count > 0)
                {
                    rowid = lstCv[0].rowid;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return rowid;
        }

        /// <summary>
        /// Returns the status value only when exactly one matching side row exists; zero rows,
        /// several rows or a failed query give null.
        /// </summary>
        private string RecuperaStato(cart_incent ci)
        {
            string stato = null;
            try
            {
                ICriterion crit = Restrictions.And(new List<ICriterion>()
                {
                    Restrictions.Eq("codice", DbType.String, ci.codice),
                    Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                    Restrictions.Eq("virtual_sub_id", DbType.String, ci.rowid),
                    Restrictions.Eq("item_id", DbType.String, "addenda_pip_esterna")
                }.ToArray());

                List<cart_virtual> lst = Storage.LoadData<cart_virtual>(crit);
                // Several matching rows count as ambiguous and give null.
                if (lst.Count == 1)
                {
                    stato = lst[0].valore;
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return stato;
        }

        /// <summary>
        /// Executor counterpart of RecuperaStato, with the same single-row rule.
        /// </summary>
        private string RecuperaEsecutore(cart_incent ci)
        {
            string esecutore = null;
            try
            {
                ICriterion crit = Restrictions.And(new List<ICriterion>()
                {
                    Restrictions.Eq("codice", DbType.String, ci.codice),
                    Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                    Restrictions.Eq("virtual_sub_id", DbType.String, ci.rowid),
                    Restrictions.Eq("item_id", DbType.String, "id_esecutore_pipp")
                }.ToArray());

                List<cart_virtual> lst = Storage.LoadData<cart_virtual>(crit);
                if (lst.Count == 1)
                {
                    esecutore = lst[0].valore;
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return esecutore;
        }

        /// <summary>
        /// Loads both side rows with one query, where item_id may be either of the two values, and
        /// copies each value into p. If more than two rows match, neither field is set, so
        /// ambiguous data is ignored rather than half-applied. Errors are logged and p is returned
        /// unchanged.
        /// </summary>
        private PPIP recuperaStatoOEsecutore(cart_incent ci, PPIP p)
        {
            try
            {
                ICriterion crit = Restrictions.And(new List<ICriterion>()
                {
                    Restrictions.Eq("codice", DbType.String, ci.codice),
                    Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                    Restrictions.Eq("virtual_sub_id", DbType.String, ci.rowid),
                    Restrictions.Eq("item_id", DbType.String, "addenda_pip_esterna").Or(Restrictions.Eq("item_id", DbType.String, "id_esecutore_pipp"))
                }.ToArray());

                List<cart_virtual> lst = Storage.LoadData<cart_virtual>(crit);
                // With up to two rows, a missing row simply leaves the matching field as it was.
                if (lst.Count <= 2)
                {
                    foreach (cart_virtual cv in lst)
                    {
                        if (cv.item_id == "id_esecutore_pipp")
                            p.Esecutore = cv.valore;
                        else if (cv.item_id == "addenda_pip_esterna")
                            p.Stato = cv.valore;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }

            return p;
        }

        /// <summary>
        /// Recupera il medico titolare
        /// </summary>
        /// <param name="codicePaziente"></param>
        /// <returns></returns>
        private string RecuperaTitolare(string codicePaziente)
        {
            // Returns the pa_medi of the patient's nos_002 row; it is null when there are zero or
            // several rows or the query fails.
            string titolare = null;
            try
            {
                ICriterion crit = Restrictions.Eq("codice", DbType.String, codicePaziente);
                List<nos_002> lst = Storage.LoadData<nos_002>(crit);
                if (lst.Count == 1)
                {
                    titolare = lst[0].pa_medi;
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }

            return titolare;
        }

        /// <summary>
        /// forceInsert chooses the plain insert path; otherwise the update path reconciles the
        /// records with side rows already stored.
        /// </summary>
        public bool Insert(List<PPIP> pips, bool forceInsert)
        {
            if (forceInsert)
                return Insert(pips);
            else
                return Update(pips);
        }

        #region Insert/Update/Delete
        /// <summary>
        /// Maps each non-null PPIP, adjusts its rows through LenghtChecker and saves the
        /// cart_incent and cart_virtual lists in one SaveOnDb call in insert mode. A null list
        /// returns false, and a list that yields no cart_incent rows returns false without saving.
        /// </summary>
        private bool Insert(List<PPIP> pippe)
        {
            try
            {
                if (pippe == null)
                    return false;

                bool ret = false;

                List<cart_incent> lstCartIncent = new List<cart_incent>();
                List<cart_virtual> lstCartVirtual = new List<cart_virtual>();

                foreach (PPIP pp in pippe)
                {
                    // Null entries are skipped but still count in pippe.Count, which the saved
                    // total is compared against below.
                    if (pp == null)
                        continue;

                    var pair = Mappa(pp);

                    // A failed mapping gives a null key, and that PPIP then contributes no rows.
                    if (pair.Key != null)
                    {
                        cart_incent ci = LenghtChecker.GetInsertableObject(pair.Key);
                        lstCartIncent.Add(ci);
                    }

                    if (pair.Value != null)
                    {
                        foreach (cart_virtual cv in pair.Value)
                        {
                            cart_virtual ins = LenghtChecker.GetInsertableObject(cv);
                            lstCartVirtual.Add(ins);
                        }
                    }
                }

                if (lstCartIncent.Count > 0)
                {
                    List<object> objects = new List<object>();
                    // The cart_incent list goes first and the side rows follow, in the order
                    // passed to SaveOnDb.
                    objects.Add(lstCartIncent);

                    if (lstCartVirtual.Count > 0)
                        objects.Add(lstCartVirtual);

                    // The result is true only when SaveOnDb reports at least as many as the number
                    // of entries passed in.
                    if (SaveOnDb(objects, true) >= pippe.Count)
                    {
                        ret = true;
                    }

                }

                return ret;

            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Works like Insert, but reconciles each record's side rows with the database first. A
        /// stored row is changed only when its value differs. A missing row is created from Mappa's
        /// output when the new value is non-empty. More than one stored row aborts the whole batch
        /// with an exception, which is logged and rethrown. Everything is then saved with SaveOnDb
        /// in update mode.
        /// </summary>
        private bool Update(List<PPIP> pippe)
        {
            try
            {
                if (pippe == null)
                    return false;

                bool ret = false;

                List<cart_incent> lstCartIncent = new List<cart_incent>();
                List<cart_virtual> lstCartVirtual = new List<cart_virtual>();

                foreach (PPIP pp in pippe)
                {
                    if (pp == null)
                        continue;

                    var pair = Mappa(pp);

                    if (pair.Key != null)
                    {
                        // The main row is always resubmitted; only the side rows are filtered by
                        // change.
                        cart_incent ci = LenghtChecker.GetInsertableObject(pair.Key);
                        lstCartIncent.Add(ci);

                        #region prestazione_incentivante (addenda_pip_esterna)
                        ICriterion crit = Restrictions.And(new List<ICriterion>()
                        {
                            Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                            Restrictions.Eq("virtual_sub_id", DbType.String, ci.rowid),
                            Restrictions.Eq("item_id", DbType.String, "addenda_pip_esterna"),
                            Restrictions.Eq("codice", DbType.String, ci.codice)
                        }.ToArray());

                        List<cart_virtual> lstCartVirtualToUpdate = Storage.LoadData<cart_virtual>(crit);

                        // With exactly one stored status row, its value, timestamps and, when
                        // known, userid are updated only if the status changed; an unchanged row
                        // is not resubmitted. An empty or null Stato overwrites the stored value
                        // with that empty value.
                        if (lstCartVirtualToUpdate != null && lstCartVirtualToUpdate.Count == 1)
                        {
                            cart_virtual cv = lstCartVirtualToUpdate[0];
                            if (cv.valore != pp.Stato)
                            {
                                cv.valore = pp.Stato;
                                cv.data_upd = DateTime.Now;
                                cv.time_last = cv.data_upd;
                                if (pp.IdMedico != null)
                                    cv.userid = pp.IdMedico.IdStr;
                                lstCartVirtual.Add(cv);
                            }
                        }
                        else if (lstCartVirtualToUpdate == null || lstCartVirtualToUpdate.Count == 0)
                        {
                            // With no stored row, the side row Mappa built is reused. It already
                            // carries Stato and a fresh rowid, because getRowidToppaEsterna found
                            // nothing, and here it gets current timestamps, with data_open also
                            // set to now.
                            if (pair.Value != null && !String.IsNullOrEmpty(pp.Stato))
                            {
                                foreach (cart_virtual cv in pair.Value)
                                {
                                    if (cv.item_id == "addenda_pip_esterna" && cv.virtual_sub_id == ci.rowid && cv.virtual_id == "prestazione_incentivante"
                                        && cv.codice == ci.codice)
                                    {
                                        cv.data_upd = DateTime.Now;
                                        cv.time_last = cv.data_upd;
                                        cv.data_open = cv.data_upd;
                                        lstCartVirtual.Add(cv);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Two or more stored rows abort the batch before anything is saved.
                            throw new Exception("Impossibile aggiornare: esistono troppi Stato associati alla PPIP");
                        }
                        #endregion

                        #region prestazione_incentivante (id_esecutore_pipp)
                        ICriterion crit2 = Restrictions.And(new List<ICriterion>()
                        {
                            Restrictions.Eq("virtual_id", DbType.String, "prestazione_incentivante"),
                            Restrictions.Eq("virtual_sub_id", DbType.String, ci.rowid),
                            Restrictions.Eq("item_id", DbType.String, "id_esecutore_pipp"),
                            Restrictions.Eq("codice", DbType.String, ci.codice)
                        }.ToArray());

                        List<cart_virtual> lstCartVirtualToUpdate2 = Storage.LoadData<cart_virtual>(crit2);

                        // With exactly one stored executor row, it is updated only when the
                        // executor changed, in the same way as the status row.
                        if (lstCartVirtualToUpdate2 != null && lstCartVirtualToUpdate2.Count == 1)
                        {
                            cart_virtual cv = lstCartVirtualToUpdate2[0];
                            if (cv.valore != pp.Esecutore)
                            {
                                cv.valore = pp.Esecutore;
                                cv.data_upd = DateTime.Now;
                                cv.time_last = cv.data_upd;
                                if (pp.IdMedico != null)
                                    cv.userid = pp.IdMedico.IdStr;
                                lstCartVirtual.Add(cv);
                            }
                        }
                        else if (lstCartVirtualToUpdate2 == null || lstCartVirtualToUpdate2.Count == 0)
                        {
                            // With no stored executor row, the row built by Mappa is reused, given
                            // the executor value and stamped with the current time.
                            if (pair.Value != null && !String.IsNullOrEmpty(pp.Esecutore))
                            {
                                foreach (cart_virtual cv in pair.Value)
                                {
                                    if (cv.item_id == "id_esecutore_pipp" && cv.virtual_sub_id == ci.rowid && cv.virtual_id == "prestazione_incentivante"
                                        && cv.codice == ci.codice)
                                    {
                                        cv.valore = pp.Esecutore;
                                        cv.data_upd = DateTime.Now;
                                        cv.time_last = cv.data_upd;
                                        cv.data_open = cv.data_upd;
                                        lstCartVirtual.Add(cv);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Duplicate executor rows abort the batch the same way; the message
                            // text is shared with the status case.
                            throw new Exception("Impossibile aggiornare: esistono troppi Stato associati alla PPIP");
                        }
                        #endregion
                    }
                }

                if (lstCartIncent.Count > 0)
                {
                    List<object> objects = new List<object>();
                    objects.Add(lstCartIncent);

                    if (lstCartVirtual.Count > 0)
                        objects.Add(lstCartVirtual);

                    // Update mode is passed as false, and success uses the same count comparison
                    // as Insert.
                    if (SaveOnDb(objects, false) >= pippe.Count)
                    {
                        ret = true;
                    }

                }

                return ret;

            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Adds this PPIP's rows, adjusted by LenghtChecker with the extra true flag, to a
        /// dictionary keyed by entity type, which the caller owns. Rows for several records can be
        /// collected this way and saved together with Insert(Dictionary, bool). Nothing is added
        /// when Mappa fails.
        /// </summary>
        public void GetDbModel(PPIP objPPIP, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            var pair = Mappa(objPPIP);

            if (pair.Key != null)
            {
                cart_incent ci = LenghtChecker.GetInsertableObject(pair.Key, true);
                this.AddToDictionary(dizDbModel, ci);
            }

            if (pair.Value != null)
            {
                foreach (cart_virtual cv in pair.Value)
                {
                    cart_virtual ins = LenghtChecker.GetInsertableObject(cv, true);
                    this.AddToDictionary(dizDbModel, ins);
                }
            }
        }

        /// <summary>
        /// Saves the collected lists, cart_incent before cart_virtual, and returns true when
        /// SaveOnDb reports more than zero. Unlike the list-based Insert, errors are only logged
        /// and false is returned.
        /// </summary>
        public bool Insert(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            bool result = false;
            List<object> lst = null;
            try
            {
                lst = new List<object>();

                if (dizDbModel.ContainsKey(typeof(cart_incent)))
                {
                    lst.Add(dizDbModel[typeof(cart_incent)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_virtual)))
                {
                    lst.Add(dizDbModel[typeof(cart_virtual)]);
                }

                // An empty or unrelated dictionary adds no lists, so nothing is saved and false is
                // returned.
                if (lst.Count > 0)
                    if (SaveOnDb(lst, forceInsert) > 0)
                        result = true;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }

            return result;
        }

        /// <summary>
        /// Returns -1 for a null list, otherwise the sum of the counts returned by DeleteData. Rows
        /// are rebuilt with Mappa(PPIP), so side rows are included only for PPIPs with Stato or
        /// Esecutore set, and their rowids come from the stored-row lookup. Each row is deleted on
        /// its own, so a failure is logged and the others still run.
        /// </summary>
        public int Delete(List<PPIP> pippe, IIdMw userId, bool inserisciInDelStory)
        {
            if (pippe == null)
                return -1;

            int deletedItems = 0;
            List<cart_incent> lstCartIncent = new List<cart_incent>();
            List<cart_virtual> lstCartVirtual = new List<cart_virtual>();

            try
            {
                foreach (PPIP pp in pippe)
                {
                    if (pp == null)
                        continue;

                    var pair = Mappa(pp);

                    if (pair.Key != null)
                    {
                        lstCartIncent.Add(pair.Key);
                    }

                    if (pair.Value != null)
                    {
                        // A mapping failure in this loop stops collection at that point, but rows
                        // gathered so far are still deleted below.
                        lstCartVirtual.AddRange(pair.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            // Main rows are deleted first, then the side rows.
            foreach (cart_incent ci in lstCartIncent)
            {
                try
                {
                    List<ICriterion> lst = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(ci.codice))
                        lst.Add(Restrictions.Eq("codice", DbType.String, ci.codice));

                    if (!String.IsNullOrEmpty(ci.rowid))
                        lst.Add(Restrictions.Eq("rowid", DbType.String, ci.rowid));

                    // Both codice and rowid are required. A row missing either is skipped, because
                    // a delete keyed on codice alone would match every row of that patient.
                    if (lst.Count > 1)
                    {
                        ICriterion criterioCancella = Restrictions.And(lst.ToArray());

                        delstory delstory = null;
                        // The delstory entry records the table, the row id, the patient and the
                        // deleting user, and DeleteData receives it together with the delete
                        // criteria.
                        if (inserisciInDelStory)
                        {
                            delstory = new delstory();
                            delstory.codice = ci.codice;
                            delstory.data_upd = DateTime.Now;
                            // Each delstory entry gets its own unique id from the base class.
                            delstory.ds_id = GetDelStoryUniqueId();
                            delstory.riga_id = ci.rowid;
                            delstory.tabella = "cart_incent";
                            delstory.time_last = delstory.data_upd;
                            delstory.userid = userId.IdStr;
                        }

                        deletedItems += Storage.DeleteData<cart_incent>(criterioCancella, delstory);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }

            // Side rows follow the same rule: both codice and rowid must be present for a delete
            // to run.
            foreach (cart_virtual cv in lstCartVirtual)
            {
                try
                {
                    List<ICriterion> lst = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(cv.codice))
                        lst.Add(Restrictions.Eq("codice", DbType.String, cv.codice));

                    if (!String.IsNullOrEmpty(cv.rowid))
                        lst.Add(Restrictions.Eq("rowid", DbType.String, cv.rowid));

                    if (lst.Count > 1)
                    {
                        ICriterion criterioCancella = Restrictions.And(lst.ToArray());

                        delstory delstory = null;
                        if (inserisciInDelStory)
                        {
                            delstory = new delstory();
                            delstory.codice = cv.codice;
                            delstory.data_upd = DateTime.Now;
                            delstory.ds_id = GetDelStoryUniqueId();
                            delstory.riga_id = cv.rowid;
                            delstory.tabella = "cart_virtual";
                            delstory.time_last = delstory.data_upd;
                            delstory.userid = userId.IdStr;
                        }

                        deletedItems += Storage.DeleteData<cart_virtual>(criterioCancella, delstory);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }

            return deletedItems;
        }

        #region Metodi aggiunti per la gestione della condiserribilità o meno di un PPIP inserito al vecchio modo (Fast2Sys)
        /// <summary>
        /// Loads the record, replaces its Stato with commento and saves it through the update path,
        /// which creates or changes the 'addenda_pip_esterna' side row. Errors are only logged.
        /// </summary>
        public void UpdateCommentoPPIP(IIdMw idPaziente, string IdprestazioneStr, string commento)
        {
            try
            {
                PPIP prestazione = GetPpipByID(idPaziente, IdprestazioneStr);

                prestazione.Stato = commento;
                List<PPIP> list = new List<PPIP>() { prestazione };
                // forceInsert is false, so Update reconciles the status side row instead of
                // inserting a duplicate.
                Insert(list, false);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        #endregion

        #endregion


    }
}
