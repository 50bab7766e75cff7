/*
 * Translates geriatric assessment records between the cart_gero_camp table model and the
 * SchedaGerontologica bean, and reads, stores and deletes them through the Storage and SaveOnDb
 * facilities inherited from AbstractAdapter. Reads build criteria from the patient code, row id or
 * dates, load the matching rows and turn each row into a bean with the private
 * Mappa(cart_gero_camp) overload. Writes go the other way through Mappa(SchedaGerontologica), pass
 * each row through LenghtChecker and then either add it to a shared per-type dictionary or save
 * the rows directly. Yes/no answers are stored as single-letter codes. Some score items are stored
 * inverted.
 */
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using MilleBridge.Exceptions;

using MilleBridge.DBModel;
using System.Data;
using Beans.Interface;
using Beans.Schede;



namespace MilleBridge.Adapter
{
    /// <summary>
    /// Adapter for one legacy table, cart_gero_camp, built on AbstractAdapter, which supplies
    /// Storage, SaveOnDb, AddToDictionary and GetDelStoryUniqueId. The two private Mappa overloads
    /// hold every field rule, so any new column must be added to both to survive a read followed by
    /// a write.
    /// </summary>
    public class SchedaGerontologicaAdapter : Abstract.AbstractAdapter
    {
        /// <summary>
        /// One static log4net logger is shared by every instance. Errors from all the public
        /// methods are written here whether they are rethrown or swallowed.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SchedaGerontologicaAdapter));

        /// <summary>
        /// Only forwards the connection parameters to the base adapter. This class keeps no state
        /// of its own beyond what the base class holds.
        /// </summary>
        public SchedaGerontologicaAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        {
        }


        /// <summary>
        /// Metodo che ricerca una specifica scheda gerontologica per codice scheda e codice paziente.
        /// </summary>
        /// <param name="idScheda">codice identificativo della scheda gerontologica.</param>
        /// <param name="patientId">oggetto id del paziente.</param>
        /// <returns>scheda gerontologica corrispondente ai parametri passati.</returns>
        public SchedaGerontologica GetSchedaGerontologicaByID(string idScheda, IIdMw patientId)
        {
            // Stays null when the inputs are missing or no row matches, so callers must expect a
            // null result as well as an exception.
            SchedaGerontologica targetScheda = null;
            try
            {
                // All three checks must pass before any query runs. An empty scheda id, a null
                // patient object or a blank patient IdStr returns null without touching the
                // database.
                if (!string.IsNullOrEmpty(idScheda) && patientId != null && !string.IsNullOrWhiteSpace(patientId.IdStr))
                {
                    // Both the patient code and the row id must match, so a row id that belongs to
                    // another patient gives no result.
                    ICriterion restriction = Restrictions.And(
                        Restrictions.Eq("codice", DbType.String, patientId.IdStr),
                        Restrictions.Eq("rowid", DbType.String, idScheda)
                    );
                    // The second argument is passed as null here and in every other LoadData call
                    // in this class.
                    List<cart_gero_camp> tabs = Storage.LoadData<cart_gero_camp>(restriction, null);
                    if (tabs.Count > 0)
                    {
                        // Every matching row is mapped but each one overwrites targetScheda, so if
                        // several rows match, the bean built from the last row in the loaded list
                        // is the one returned.
                        foreach (cart_gero_camp tab in tabs)
                        {
                            targetScheda = Mappa(tab);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before it is rethrown, so the caller still sees the
                // failure and the log keeps a record of it.
                logger.Error(ex);
                throw ex;
            }
            return targetScheda;
        }

        /// <summary>
        /// Metodo che ricerca le schede gerontologiche per paziente e per data.
        /// </summary>                
        /// <param name="codicePaziente">oggetto id del paziente.</param>
        /// <param name="dataAggiornamento">data oltre la quale la scheda deve essere stata aggiornata.</param>
        /// <param name="dataCreazione">data minima di compilazione della scheda.</param>
        /// <returns>schede gerontologiche corrispondenti ai parametri passati.</returns>
        public List<SchedaGerontologica> GetSchedaGerontologicaByPatient(IIdMw codicePaziente, DateTime? dataAggiornamento, DateTime? dataCreazione)
        {
            try
            {
                // The result starts as an empty list, so a query with no matches returns an empty
                // list and never null.
                List<SchedaGerontologica> result = new List<SchedaGerontologica>();
                // Each filter is optional. A condition is added only for the arguments that were
                // supplied, and the conditions are joined with AND below.
                List<ICriterion> andConditions = new List<ICriterion>();
                if (codicePaziente != null && !string.IsNullOrEmpty(codicePaziente.IdStr))
                {
                    andConditions.Add(
                        Restrictions.Eq("codice", DbType.String, codicePaziente.IdStr)
                    );
                }
                // Strictly greater than: a row whose data_upd equals dataAggiornamento exactly is
                // excluded.
                if (dataAggiornamento.HasValue)
                {
                    andConditions.Add(
                        Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value)
                    );
                }
                // Greater than or equal: a row opened exactly at dataCreazione is included. This
                // asymmetry with the update filter matters when callers pass the same instant to
                // both.
                if (dataCreazione.HasValue)
                {
                    andConditions.Add(
                        Restrictions.Ge("data_open", DbType.DateTime, dataCreazione.Value)
                    );
                }
                // Example: with only a patient code, the single Eq criterion is used as is. With a
                // patient code and dataAggiornamento, the two are wrapped in Restrictions.And.
                // With no arguments at all, restriction stays null.
                ICriterion restriction = null;
                if (andConditions.Count > 0)
                {
                    if (andConditions.Count > 1)
                    {
                        restriction = Restrictions.And(andConditions.ToArray());
                    }
                    else
                    {
                        restriction = andConditions[0];
                    }
                }
                // The null or combined restriction goes to the same LoadData call used by the
                // single-record lookup.
                List<cart_gero_camp> tabs = Storage.LoadData<cart_gero_camp>(restriction, null);
                if (tabs.Count > 0)
                {
                    foreach (cart_gero_camp tab in tabs)
                    {
                        SchedaGerontologica targetScheda = Mappa(tab);
                        // Mappa(cart_gero_camp) always builds a new bean, so this check does not
                        // change which rows reach the result.
                        if (targetScheda != null)
                        {
                            result.Add(targetScheda);
                        }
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
        /// Metodo che restituisce il db model di una specifica scheda gerontologica.
        /// </summary>
        /// <param name="objScheda">scheda gerontologica da inserire.</param>
        /// <param name="dizDbModel">dizionario contenente le liste dei db model da inserire su db legacy per tipologia.</param>
        public void GetDbModel(SchedaGerontologica objScheda, Dictionary<Type, IList> dizDbModel)
        {
            // Converts the bean to a row first. Date defaults, the ora string and the letter codes
            // are all set inside Mappa(SchedaGerontologica).
            cart_gero_camp tabScheda = Mappa(objScheda);
            if (tabScheda != null)
            {
                // Passes true to LenghtChecker here, while Store passes false for the same row
                // type. The flag is kept distinct between the two write paths.
                tabScheda = LenghtChecker.GetInsertableObject<cart_gero_camp>(tabScheda, true);
                // Does not write to the database. The prepared row is collected in dizDbModel,
                // keyed by type, so a later Insert call can save it together with others.
                AddToDictionary(dizDbModel, tabScheda);
            }
        }

        /// <summary>
        /// Metodo che effettua l'inserimento su db legacy delle schede gerontologiche.
        /// </summary>
        /// <param name="dizDbModel">dizionario contenente le liste dei db model da inserire su db legacy per tipologia.</param>
        /// <param name="forceInsert">indica se l'inserimento va forzato (salto controllo esistenza).</param>
        /// <returns>True se i dati sono stati inseriti correttamente su db legacy, altrimenti false.</returns>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            // Starts false, so an exception, a missing key or zero saved rows all report failure.
            bool inserted = false;
            List<Object> objectList = null;
            try
            {
                objectList = new List<object>();
                // Only the cart_gero_camp entry of the dictionary is used. Rows of other types
                // placed there by other adapters are ignored by this method.
                if (dizDbModel.ContainsKey(typeof(cart_gero_camp)))
                {
                    // The whole IList for the type is added as one element, so objectList holds a
                    // list of lists, the same shape that Store builds.
                    objectList.Add(dizDbModel[typeof(cart_gero_camp)]);
                }
                // The && short-circuits, so SaveOnDb is not called when the dictionary has no
                // cart_gero_camp entry. Any positive count counts as success, even if fewer rows
                // were saved than were collected.
                if (objectList.Count > 0 && SaveOnDb(objectList, forceInsert) > 0)
                {
                    inserted = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. Unlike Store and the read methods, Insert
                // reports a failure only through its false return value.
                logger.Error(this, ex);
            }
            return inserted;
        }

        /// <summary>
        /// Metodo che effettua l'inserimento degli elementi specificati su db legacy.
        /// </summary>
        /// <param name="schede">lista delle schede da inserire.</param>
        /// <param name="forceInsert">indica se effettuare inserimento forzato.</param>
        /// <returns>True se le schede sono state inserite correttamente su db legacy, altrimenti false.</returns>
        public bool Store(List<SchedaGerontologica> schede, bool forceInsert)
        {
            try
            {
                // A null list returns false without logging. An empty list also returns false,
                // because tabSchede stays empty and no save is attempted.
                if (schede == null)
                {
                    return false;
                }
                bool result = false;
                List<cart_gero_camp> tabSchede = new List<cart_gero_camp>();
                List<Object> objectList = new List<object>();
                // Null entries in the input list are skipped and produce no row.
                foreach (SchedaGerontologica objScheda in schede)
                {
                    if (objScheda != null)
                    {
                        // Creo il db model della scheda gerontologica
                        cart_gero_camp tabScheda = Mappa(objScheda);
                        // LenghtChecker receives false here, unlike the true used by GetDbModel.
                        tabScheda = LenghtChecker.GetInsertableObject<cart_gero_camp>(tabScheda, false);
                        tabSchede.Add(tabScheda);
                    }
                }

                // Effettuo l'inserimento clinico su db
                if (tabSchede.Count > 0)
                {
                    // The row list is wrapped in an outer list to match the list-of-lists shape
                    // that Insert passes to SaveOnDb.
                    objectList.Add(tabSchede);
                    int inserted = SaveOnDb(objectList, forceInsert);
                    // Compared against the size of the input list, null entries included. Example:
                    // three schede with one null give two rows; if SaveOnDb returns 2, then 2 != 3
                    // and the method returns false.
                    if (inserted == schede.Count)
                    {
                        result = true;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Logged with this instance as the message and then rethrown, so Store reports
                // failures both by exception and by a false result.
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Metodo che cancella le schede gerontologiche passate.
        /// </summary>
        /// <param name="schede">lista delle schede gerontologiche da cancellare.</param>
        /// <param name="userId">codice identificativo dell'utente.</param>
        /// <param name="inserisciInDelStory">indica se il record cancellato va inserito nella tabella delstory del db legacy.</param>
        /// <returns>numero di schede effettivamente cancellate.</returns>
        public int Delete(List<SchedaGerontologica> schede, IIdMw userId, bool inserisciInDelStory)
        {
            // A null list returns -1, which callers can tell apart from 0, meaning no rows were
            // deleted.
            if (schede == null)
            {
                return -1;
            }
            int totDeleted = 0;
            List<cart_gero_camp> tabSchede = new List<cart_gero_camp>();
            try
            {
                // First pass: every non-null bean is mapped to a row. Only the codice and rowid of
                // these rows are used later to build the delete criteria.
                foreach (SchedaGerontologica objScheda in schede)
                {
                    if (objScheda != null)
                    {
                        // Ricerco i db model delle schede gerontologiche da cancellare
                        cart_gero_camp tabScheda = Mappa(objScheda);
                        if (tabScheda != null)
                        {
                            tabSchede.Add(tabScheda);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A mapping failure is logged and not rethrown. The rows mapped before the failure
                // are still deleted by the second loop.
                logger.Error(ex);
            }

            // Second pass: each row is deleted on its own, with its own try block, so one failing
            // delete does not stop the others.
            foreach (cart_gero_camp tab in tabSchede)
            {
                try
                {
                    // A condition is added only for each key value that is present, so a row
                    // missing its patient code or row id yields fewer than two conditions.
                    List<ICriterion> ConditionsAND = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(tab.codice))
                    {
                        ConditionsAND.Add(
                            Restrictions.Eq("codice", DbType.String, tab.codice)
                        );
                    }
                    if (!string.IsNullOrEmpty(tab.rowid))
                    {
                        ConditionsAND.Add(
                            Restrictions.Eq("rowid", DbType.String, tab.rowid)
                        );
                    }
                    // Both the patient code and the row id must be present before a delete runs.
                    // Rows with only one of them are skipped silently and do not count toward the
                    // total.
                    if (ConditionsAND.Count > 1)
                    {
                        // Effettuo la query di delete
                        ICriterion restriction = Restrictions.And(ConditionsAND.ToArray());
                        delstory delstory = null;
                        // A delstory record is built only when requested. Otherwise null is passed
                        // to DeleteData.
                        if (inserisciInDelStory)
                        {
                            delstory = new delstory();
                            delstory.codice = tab.codice;
                            // time_last is later copied from data_upd, so the two fields hold the
                            // same DateTime.Now value.
                            delstory.data_upd = DateTime.Now;
                            // The delstory id is taken from the base adapter's GetDelStoryUniqueId
                            // for each deleted row.
                            delstory.ds_id = GetDelStoryUniqueId();
                            delstory.riga_id = tab.rowid;
                            delstory.tabella = "cart_gero_camp";
                            delstory.time_last = delstory.data_upd;
                            // userId is read only on this path. When inserisciInDelStory is false,
                            // it is never used.
                            delstory.userid = userId.IdStr;
                        }
                        // Adds the count that DeleteData returns for each row, so the total is the
                        // sum of the per-row results.
                        totDeleted += Storage.DeleteData<cart_gero_camp>(restriction, delstory);
                    }
                }
                catch (Exception ex)
                {
                    // A failed delete for one row is logged and the loop moves on. That row adds
                    // nothing to totDeleted.
                    logger.Error(ex);
                }
            }
            // The total may be lower than the number of schede passed, because of skipped nulls,
            // rows missing a key or failed deletes.
            return totDeleted;
        }

        /// <summary>
        /// Metodo che mappa i db model di una singola scheda gerontologica in un bean.
        /// </summary>
        /// <param name="tab">db model da mappare in un bean.</param>
        /// <returns>bean corrispondente al db model.</returns>
        private SchedaGerontologica Mappa(cart_gero_camp tab)
        {
            // Always returns a new bean. Fields whose codes are blank or unrecognised are left at
            // the bean's defaults rather than being set to false.
            SchedaGerontologica targetScheda = new SchedaGerontologica();
            // Patient and doctor ids are built through MilleBridgeUtility from the raw codice and
            // userid strings.
            targetScheda.CodicePaziente = MilleBridgeUtility.GetIdPatient(tab.codice);
            targetScheda.DataCompilazione = tab.data_open;
            targetScheda.DataAggiornamento = tab.data_upd;
            targetScheda.Id = tab.rowid;

            // Gestione dell'ora di compilazione
            if (!string.IsNullOrEmpty(tab.ora))
            {
                // The time is added onto data_open only when a date exists and ora contains a
                // colon. Example: data_open at midnight with ora "09:30" gives hours "09" and
                // minutes "30", so the result is 09:30 on that day.
                if (targetScheda.DataCompilazione.HasValue && tab.ora.Contains(":"))
                {
                    string oreStr = tab.ora.Substring(0, tab.ora.IndexOf(":"));
                    string minutiStr = tab.ora.Substring(tab.ora.IndexOf(":") + 1);
                    int ore = 0;
                    int minuti = 0;
                    // Both parts must parse as integers. "09:30:15" leaves "30:15" as the minutes
                    // part, which fails TryParse, so the date stays as it was.
                    if (int.TryParse(oreStr, out ore) && int.TryParse(minutiStr, out minuti))
                    {
                        targetScheda.DataCompilazione = targetScheda.DataCompilazione.Value.AddHours(ore);
                        targetScheda.DataCompilazione = targetScheda.DataCompilazione.Value.AddMinutes(minuti);
                    }
                }
            }
            
            targetScheda.IdMedico = MilleBridgeUtility.GetIdUser(tab.userid);
            // Yes/no columns use "S" for true and "N" for false, compared case-insensitively. Any
            // other non-blank value leaves the property unset.
            if (!string.IsNullOrWhiteSpace(tab.ris_ipo_orto))
            {
                if (tab.ris_ipo_orto.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.RischioIpotensione = true;
                }
                else if (tab.ris_ipo_orto.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.RischioIpotensione = false;
                }
            }
            targetScheda.Peso = tab.peso;
            targetScheda.Altezza = tab.statura;
            targetScheda.Dentatura = tab.dentatura;
            targetScheda.CavoOrale = tab.cavo_orale;
            if (!string.IsNullOrWhiteSpace(tab.vista_deficit))
            {
                if (tab.vista_deficit.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Vista = true;
                }
                else if (tab.vista_deficit.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Vista = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.udito_deficit))
            {
                if (tab.udito_deficit.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Udito = true;
                }
                else if (tab.udito_deficit.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Udito = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.mobilita))
            {
                // Coded values are turned into typed values by the static converters on
                // SchedaGerontologica. The write side calls the overload that goes the other way.
                targetScheda.Mobilita = SchedaGerontologica.ConvertTipiMobilita(tab.mobilita);
            }
            targetScheda.NoteMobilita = tab.mobil_altro;
            if (!string.IsNullOrWhiteSpace(tab.ulc_decubito))
            {
                if (tab.ulc_decubito.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Decubito = true;
                }
                else if (tab.ulc_decubito.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Decubito = false;
                }
            }
            targetScheda.SedeUlcerazioniDecubito = tab.ulc_decub_sede;
            // Unlike mobilita, incontinenza and stato_mentale go to their converters without a
            // blank check, so blank or null input is handled by the converter itself.
            targetScheda.Incontinenza = SchedaGerontologica.ConvertIncontinenza(tab.incontinenza);
            targetScheda.StatoMentale = SchedaGerontologica.ConvertStatoMentale(tab.stato_mentale);
            if (!string.IsNullOrWhiteSpace(tab.vacc_tetanica))
            {
                if (tab.vacc_tetanica.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Antitetanica = true;
                }
                else if (tab.vacc_tetanica.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Antitetanica = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.vacc_influenza))
            {
                if (tab.vacc_influenza.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Antinfluenzale = true;
                }
                else if (tab.vacc_influenza.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Antinfluenzale = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.vacc_pneumococco))
            {
                if (tab.vacc_pneumococco.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Antipneumococcica = true;
                }
                else if (tab.vacc_pneumococco.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Antipneumococcica = false;
                }
            }
            // ADL items use three converter groups: Bagno and Vestirsi share
            // ConvertTipiAssistenza; Servizi, Spostamenti and Continenza share
            // ConvertTipiAssistenzaServizi; Alimentazione has its own converter.
            targetScheda.Bagno = SchedaGerontologica.ConvertTipiAssistenza(tab.adl_bagno);
            targetScheda.Vestirsi = SchedaGerontologica.ConvertTipiAssistenza(tab.adl_vestirsi);
            targetScheda.Servizi = SchedaGerontologica.ConvertTipiAssistenzaServizi(tab.adl_servizi);
            targetScheda.Spostamenti = SchedaGerontologica.ConvertTipiAssistenzaServizi(tab.adl_spostamenti);
            targetScheda.Continenza = SchedaGerontologica.ConvertTipiAssistenzaServizi(tab.adl_continenza);
            targetScheda.Alimentazione = SchedaGerontologica.ConvertTipiAssistenzaAlimentazione(tab.adl_alimentazione);
            targetScheda.RiepilogoAdl = tab.adl_val_str;
            targetScheda.ValutazioneAdl = tab.adl_valutazione;
            targetScheda.Telefono = SchedaGerontologica.ConvertTipiTelefono(tab.iadl_telefono);
            targetScheda.Acquisti = SchedaGerontologica.ConvertTipiAcquisti(tab.iadl_acquisti);
            targetScheda.Trasporto = SchedaGerontologica.ConvertTipiTrasporto(tab.iadl_mezzi);
            targetScheda.Farmaci = SchedaGerontologica.ConvertTipiFarmaci(tab.iadl_farmaci);
            targetScheda.Denaro = SchedaGerontologica.ConvertTipiDenaro(tab.iadl_denaro);
            targetScheda.RiepilogoIadl = tab.iadl_somma;
            targetScheda.ValutazioneIadl = tab.iadl_val_str;
            // Depression items store "1" and "0", but the meaning flips by item. For items 1, 7,
            // 9, 15 and 21, "1" maps to false. For the other items, "1" maps to true.
            if (!string.IsNullOrWhiteSpace(tab.depr_1))
            {
                // Example: depr_1 = "1" gives SoddisfattoVita = false, while depr_2 = "1" gives
                // AbbandonatoInteressi = true.
                if (tab.depr_1.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SoddisfattoVita = false;
                }
                else if (tab.depr_1.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SoddisfattoVita = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_2))
            {
                if (tab.depr_2.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.AbbandonatoInteressi = true;
                }
                else if (tab.depr_2.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.AbbandonatoInteressi = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_3))
            {
                if (tab.depr_3.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.VitaVuota = true;
                }
                else if (tab.depr_3.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.VitaVuota = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_4))
            {
                if (tab.depr_4.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Annoiato = true;
                }
                else if (tab.depr_4.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Annoiato = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_7))
            {
                if (tab.depr_7.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.BuonUmore = false;
                }
                else if (tab.depr_7.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.BuonUmore = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_8))
            {
                if (tab.depr_8.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.QualcosaDiBrutto = true;
                }
                else if (tab.depr_8.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.QualcosaDiBrutto = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_9))
            {
                if (tab.depr_9.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Felice = false;
                }
                else if (tab.depr_9.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Felice = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_10))
            {
                if (tab.depr_10.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Disorientato = true;
                }
                else if (tab.depr_10.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Disorientato = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_12))
            {
                if (tab.depr_12.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.ChiusoInCasa = true;
                }
                else if (tab.depr_12.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.ChiusoInCasa = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_14))
            {
                if (tab.depr_14.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SmemoratoPiuDiAltri = true;
                }
                else if (tab.depr_14.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SmemoratoPiuDiAltri = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_15))
            {
                if (tab.depr_15.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.BelloVivere = false;
                }
                else if (tab.depr_15.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.BelloVivere = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_17))
            {
                if (tab.depr_17.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.PrivoDiValore = true;
                }
                else if (tab.depr_17.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.PrivoDiValore = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_21))
            {
                if (tab.depr_21.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.PienoDiEnergia = false;
                }
                else if (tab.depr_21.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.PienoDiEnergia = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_22))
            {
                if (tab.depr_22.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SenzaSperanza = true;
                }
                else if (tab.depr_22.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SenzaSperanza = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_23))
            {
                if (tab.depr_23.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.InferioreAAltri = true;
                }
                else if (tab.depr_23.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.InferioreAAltri = false;
                }
            }
            // The score and its text assessment are copied as stored. They are not recomputed from
            // the individual depr_ answers.
            targetScheda.PunteggioDepressione = tab.depr_punteggio;
            targetScheda.ValutazioneDepressione = tab.depr_val_str;
            // All ten spmsq items use the same rule: "1" maps to false and "0" maps to true.
            // Example: spmsq_1 = "1" gives SaGiornoOggi = false.
            if (!string.IsNullOrWhiteSpace(tab.spmsq_1))
            {
                if (tab.spmsq_1.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaGiornoOggi = false;
                }
                else if (tab.spmsq_1.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaGiornoOggi = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_2))
            {
                if (tab.spmsq_2.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaGiornoSettimana = false;
                }
                else if (tab.spmsq_2.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaGiornoSettimana = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_3))
            {
                if (tab.spmsq_3.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaPostoAttuale = false;
                }
                else if (tab.spmsq_3.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaPostoAttuale = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_4))
            {
                if (tab.spmsq_4.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaNumeroTelefono = false;
                }
                else if (tab.spmsq_4.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaNumeroTelefono = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_5))
            {
                if (tab.spmsq_5.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaHanni = false;
                }
                else if (tab.spmsq_5.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaHanni = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_6))
            {
                if (tab.spmsq_6.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaDataNascita = false;
                }
                else if (tab.spmsq_6.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaDataNascita = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_7))
            {
                if (tab.spmsq_7.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaPapa = false;
                }
                else if (tab.spmsq_7.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaPapa = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_8))
            {
                if (tab.spmsq_8.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaPapaPrecedente = false;
                }
                else if (tab.spmsq_8.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaPapaPrecedente = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_9))
            {
                if (tab.spmsq_9.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaCognomeMadre = false;
                }
                else if (tab.spmsq_9.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaCognomeMadre = true;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_10))
            {
                if (tab.spmsq_10.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaContareIndietro = false;
                }
                else if (tab.spmsq_10.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SaContareIndietro = true;
                }
            }
            // The stored spmsq_num_errori count becomes PunteggioStatoMentale unchanged. It is not
            // derived from the spmsq answers above.
            targetScheda.PunteggioStatoMentale = tab.spmsq_num_errori;
            targetScheda.ValutazioneStatoMentale = tab.spmsq_val_str;
            targetScheda.Istruzione = SchedaGerontologica.ConvertTipoIstruzione(tab.spmsq_istruzione);
            targetScheda.IndicazioniProgrammaAssistenziale = tab.riass_ind_prog_ass;
            // Same S/N rule as the other yes/no fields. The write side, however, always writes a
            // value for this column.
            if (!string.IsNullOrWhiteSpace(tab.anamn_cadute))
            {
                if (tab.anamn_cadute.Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Cadute = true;
                }
                else if (tab.anamn_cadute.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.Cadute = false;
                }
            }
            // The four siteco columns use "I" for true and "N" for false, not the "S" code used
            // elsewhere.
            if (!string.IsNullOrWhiteSpace(tab.siteco_abitativa))
            {
                if (tab.siteco_abitativa.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneAbitativaIdonea = true;
                }
                else if (tab.siteco_abitativa.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneAbitativaIdonea = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.siteco_familiare))
            {
                if (tab.siteco_familiare.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneFamiliareIdonea = true;
                }
                else if (tab.siteco_familiare.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneFamiliareIdonea = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.siteco_sociale))
            {
                if (tab.siteco_sociale.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneSocialeIdonea = true;
                }
                else if (tab.siteco_sociale.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneSocialeIdonea = false;
                }
            }
            if (!string.IsNullOrWhiteSpace(tab.siteco_economica))
            {
                if (tab.siteco_economica.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneEconomicaIdonea = true;
                }
                else if (tab.siteco_economica.Equals("N", StringComparison.OrdinalIgnoreCase))
                {
                    targetScheda.SituazioneEconomicaIdonea = false;
                }
            }
            targetScheda.Problema1 = tab.problema_1;
            targetScheda.Problema2 = tab.problema_2;
            targetScheda.Problema3 = tab.problema_3;
            targetScheda.Terapia1InAtto = tab.terapia_1;
            targetScheda.Terapia2InAtto = tab.terapia_2;
            targetScheda.Terapia3InAtto = tab.terapia_3;
            // All completeness flags are reset to false first, so only an explicit "S" in a column
            // can turn a flag on.
            targetScheda.AdlCompleta = false;
            targetScheda.IadlCompleta = false;
            targetScheda.DepressioneCompleta = false;
            targetScheda.StatoMentaleCompleta = false;
            targetScheda.SituazioneEconomicaCompleta = false;
            targetScheda.CondizioneFisicaCompleta = false;
            targetScheda.SchedaCompleta = false;
            // Any value other than "S" (case-insensitive), including the "N" that the write side
            // may store, leaves the flag false.
            if (!string.IsNullOrWhiteSpace(tab.adl_completa) && tab.adl_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.AdlCompleta = true;
            }
            if (!string.IsNullOrWhiteSpace(tab.iadl_completa) && tab.iadl_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.IadlCompleta = true;
            }
            if (!string.IsNullOrWhiteSpace(tab.depr_completa) && tab.depr_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.DepressioneCompleta = true;
            }
            if (!string.IsNullOrWhiteSpace(tab.spmsq_completa) && tab.spmsq_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.StatoMentaleCompleta = true;
            }
            if (!string.IsNullOrWhiteSpace(tab.siteco_completa) && tab.siteco_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.SituazioneEconomicaCompleta = true;
            }
            if (!string.IsNullOrWhiteSpace(tab.condfisica_completa) && tab.condfisica_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.CondizioneFisicaCompleta = true;
            }
            if (!string.IsNullOrWhiteSpace(tab.scheda_completa) && tab.scheda_completa.Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                targetScheda.SchedaCompleta = true;
            }

            return targetScheda;
        }

        /// <summary>
        /// Metodo che mappa il bean di una singola scheda gerontologica nel db model.
        /// </summary>
        /// <param name="tab">bean da mappare nel db model.</param>
        /// <returns>db model corrispondente al bean.</returns>
        private cart_gero_camp Mappa(SchedaGerontologica tab)
        {
            // Reverse mapping. It fills a new row from the bean, inverting every rule of the read
            // overload, and sets defaults for missing dates.
            cart_gero_camp targetScheda = new cart_gero_camp();
            // With no patient id, codice stays unset. Delete then skips such a row because it
            // needs both codice and rowid.
            if (tab.CodicePaziente != null)
            {
                targetScheda.codice = tab.CodicePaziente.IdStr;
            }
            // A missing compilation date becomes DateTime.Now. The data_upd column below follows
            // the same rule.
            if (tab.DataCompilazione.HasValue)
            {
                targetScheda.data_open = tab.DataCompilazione.Value;
            }
            else
            {
                targetScheda.data_open = DateTime.Now;
            }
            // A missing update date is also replaced by the current time.
            if (tab.DataAggiornamento.HasValue)
            {
                targetScheda.data_upd = tab.DataAggiornamento.Value;
            }
            else
            {
                targetScheda.data_upd = DateTime.Now;
            }
            targetScheda.rowid = tab.Id;
            // ora always comes from data_open. Example: a data_open of 14:05 gives "14:05". When
            // DataCompilazione is null, it is the current time from the line above.
            targetScheda.ora = targetScheda.data_open.ToString("HH:mm");
            if (tab.IdMedico != null)
            {
                targetScheda.userid = tab.IdMedico.IdStr;
            }
            // Nullable yes/no properties are written as "S" or "N" only when set. When they are
            // null, the column keeps the new row's default.
            if (tab.RischioIpotensione.HasValue)
            {
                targetScheda.ris_ipo_orto = tab.RischioIpotensione.Value ? "S" : "N";
            }
            targetScheda.peso = tab.Peso;
            targetScheda.statura = tab.Altezza;
            targetScheda.dentatura = tab.Dentatura;
            targetScheda.cavo_orale = tab.CavoOrale;
            if (tab.Vista.HasValue)
            {
                targetScheda.vista_deficit = tab.Vista.Value ? "S" : "N";
            }
            if (tab.Udito.HasValue)
            {
                targetScheda.udito_deficit = tab.Udito.Value ? "S" : "N";
            }
            if (tab.Mobilita.HasValue)
            {
                targetScheda.mobilita = SchedaGerontologica.ConvertTipiMobilita(tab.Mobilita.Value);
            }
            targetScheda.mobil_altro = tab.NoteMobilita;
            // Decubito is written without a HasValue check, so this column always gets "S" or "N".
            // anamn_cadute is written the same way below.
            targetScheda.ulc_decubito = tab.Decubito ? "S" : "N";
            targetScheda.ulc_decub_sede = tab.SedeUlcerazioniDecubito;
            if (tab.Incontinenza.HasValue)
            {
                targetScheda.incontinenza = SchedaGerontologica.ConvertIncontinenza(tab.Incontinenza.Value);
            }
            if (tab.StatoMentale.HasValue)
            {
                targetScheda.stato_mentale = SchedaGerontologica.ConvertStatoMentale(tab.StatoMentale.Value);
            }
            if (tab.Antitetanica.HasValue)
            {
                targetScheda.vacc_tetanica = tab.Antitetanica.Value ? "S" : "N";
            }
            if (tab.Antinfluenzale.HasValue)
            {
                targetScheda.vacc_influenza = tab.Antinfluenzale.Value ? "S" : "N";
            }
            if (tab.Antipneumococcica.HasValue)
            {
                targetScheda.vacc_pneumococco = tab.Antipneumococcica.Value ? "S" : "N";
            }
            if (tab.Bagno.HasValue)
            {
                targetScheda.adl_bagno = SchedaGerontologica.ConvertTipiAssistenza(tab.Bagno.Value);
            }
            if (tab.Vestirsi.HasValue)
            {
                targetScheda.adl_vestirsi = SchedaGerontologica.ConvertTipiAssistenza(tab.Vestirsi.Value);
            }
            if (tab.Servizi.HasValue)
            {
                targetScheda.adl_servizi = SchedaGerontologica.ConvertTipiAssistenzaServizi(tab.Servizi.Value);
            }
            if (tab.Spostamenti.HasValue)
            {
                targetScheda.adl_spostamenti = SchedaGerontologica.ConvertTipiAssistenzaServizi(tab.Spostamenti.Value);
            }
            if (tab.Continenza.HasValue)
            {
                targetScheda.adl_continenza = SchedaGerontologica.ConvertTipiAssistenzaServizi(tab.Continenza.Value);
            }
            if (tab.Alimentazione.HasValue)
            {
                targetScheda.adl_alimentazione = SchedaGerontologica.ConvertTipiAssistenzaAlimentazione(tab.Alimentazione.Value);
            }
            targetScheda.adl_val_str = tab.RiepilogoAdl;
            targetScheda.adl_valutazione = tab.ValutazioneAdl;
            if (tab.Telefono.HasValue)
            {
                targetScheda.iadl_telefono = SchedaGerontologica.ConvertTipiTelefono(tab.Telefono.Value);
            }
            if (tab.Acquisti.HasValue)
            {
                targetScheda.iadl_acquisti = SchedaGerontologica.ConvertTipiAcquisti(tab.Acquisti.Value);
            }
            if (tab.Trasporto.HasValue)
            {
                targetScheda.iadl_mezzi = SchedaGerontologica.ConvertTipiTrasporto(tab.Trasporto.Value);
            }
            if (tab.Farmaci.HasValue)
            {
                targetScheda.iadl_farmaci = SchedaGerontologica.ConvertTipiFarmaci(tab.Farmaci.Value);
            }
            if (tab.Denaro.HasValue)
            {
                targetScheda.iadl_denaro = SchedaGerontologica.ConvertTipiDenaro(tab.Denaro.Value);
            }
            targetScheda.iadl_somma = tab.RiepilogoIadl;
            targetScheda.iadl_val_str = tab.ValutazioneIadl;
            // Depression items are written back with the same inversion used when reading. For
            // items 1, 7, 9, 15 and 21, true is written as "0". Example: SoddisfattoVita true
            // gives depr_1 = "0".
            if (tab.SoddisfattoVita.HasValue)
            {
                targetScheda.depr_1 = tab.SoddisfattoVita.Value ? "0" : "1";
            }
            if (tab.AbbandonatoInteressi.HasValue)
            {
                targetScheda.depr_2 = tab.AbbandonatoInteressi.Value ? "1" : "0";
            }
            if (tab.VitaVuota.HasValue)
            {
                targetScheda.depr_3 = tab.VitaVuota.Value ? "1" : "0";
            }
            if (tab.Annoiato.HasValue)
            {
                targetScheda.depr_4 = tab.Annoiato.Value ? "1" : "0";
            }
            if (tab.BuonUmore.HasValue)
            {
                targetScheda.depr_7 = tab.BuonUmore.Value ? "0" : "1";
            }
            if (tab.QualcosaDiBrutto.HasValue)
            {
                targetScheda.depr_8 = tab.QualcosaDiBrutto.Value ? "1" : "0";
            }
            if (tab.Felice.HasValue)
            {
                targetScheda.depr_9 = tab.Felice.Value ? "0" : "1";
            }
            if (tab.Disorientato.HasValue)
            {
                targetScheda.depr_10 = tab.Disorientato.Value ? "1" : "0";
            }
            if (tab.ChiusoInCasa.HasValue)
            {
                targetScheda.depr_12 = tab.ChiusoInCasa.Value ? "1" : "0";
            }
            if (tab.SmemoratoPiuDiAltri.HasValue)
            {
                targetScheda.depr_14 = tab.SmemoratoPiuDiAltri.Value ? "1" : "0";
            }
            if (tab.BelloVivere.HasValue)
            {
                targetScheda.depr_15 = tab.BelloVivere.Value ? "0" : "1";
            }
            if (tab.PrivoDiValore.HasValue)
            {
                targetScheda.depr_17 = tab.PrivoDiValore.Value ? "1" : "0";
            }
            if (tab.PienoDiEnergia.HasValue)
            {
                targetScheda.depr_21 = tab.PienoDiEnergia.Value ? "0" : "1";
            }
            if (tab.SenzaSperanza.HasValue)
            {
                targetScheda.depr_22 = tab.SenzaSperanza.Value ? "1" : "0";
            }
            if (tab.InferioreAAltri.HasValue)
            {
                targetScheda.depr_23 = tab.InferioreAAltri.Value ? "1" : "0";
            }
            targetScheda.depr_punteggio = tab.PunteggioDepressione;
            targetScheda.depr_val_str = tab.ValutazioneDepressione;
            // Each spmsq item stores true as "0" and false as "1", the inverse of the read rule,
            // so a value survives a round trip.
            if (tab.SaGiornoOggi.HasValue)
            {
                targetScheda.spmsq_1 = tab.SaGiornoOggi.Value ? "0" : "1";
            }
            if (tab.SaGiornoSettimana.HasValue)
            {
                targetScheda.spmsq_2 = tab.SaGiornoSettimana.Value ? "0" : "1";
            }
            if (tab.SaPostoAttuale.HasValue)
            {
                targetScheda.spmsq_3 = tab.SaPostoAttuale.Value ? "0" : "1";
            }
            if (tab.SaNumeroTelefono.HasValue)
            {
                targetScheda.spmsq_4 = tab.SaNumeroTelefono.Value ? "0" : "1";
            }
            if (tab.SaHanni.HasValue)
            {
                targetScheda.spmsq_5 = tab.SaHanni.Value ? "0" : "1";
            }
            if (tab.SaDataNascita.HasValue)
            {
                targetScheda.spmsq_6 = tab.SaDataNascita.Value ? "0" : "1";
            }
            if (tab.SaPapa.HasValue)
            {
                targetScheda.spmsq_7 = tab.SaPapa.Value ? "0" : "1";
            }
            if (tab.SaPapaPrecedente.HasValue)
            {
                targetScheda.spmsq_8 = tab.SaPapaPrecedente.Value ? "0" : "1";
            }
            if (tab.SaCognomeMadre.HasValue)
            {
                targetScheda.spmsq_9 = tab.SaCognomeMadre.Value ? "0" : "1";
            }
            if (tab.SaContareIndietro.HasValue)
            {
                targetScheda.spmsq_10 = tab.SaContareIndietro.Value ? "0" : "1";
            }
            targetScheda.spmsq_num_errori = tab.PunteggioStatoMentale;
            targetScheda.spmsq_val_str = tab.ValutazioneStatoMentale;
            if (tab.Istruzione.HasValue)
            {
                targetScheda.spmsq_istruzione = SchedaGerontologica.ConvertTipoIstruzione(tab.Istruzione.Value);
            }
            targetScheda.riass_ind_prog_ass = tab.IndicazioniProgrammaAssistenziale;
            // Written from a non-nullable value, so anamn_cadute is always "S" or "N".
            targetScheda.anamn_cadute = tab.Cadute ? "S" : "N";
            if (tab.SituazioneAbitativaIdonea.HasValue)
            {
                // Situation flags are written as "I" or "N", matching the codes the read side
                // expects.
                targetScheda.siteco_abitativa = tab.SituazioneAbitativaIdonea.Value ? "I" : "N";
            }
            if (tab.SituazioneFamiliareIdonea.HasValue)
            {
                targetScheda.siteco_familiare = tab.SituazioneFamiliareIdonea.Value ? "I" : "N";
            }
            if (tab.SituazioneSocialeIdonea.HasValue)
            {
                targetScheda.siteco_sociale = tab.SituazioneSocialeIdonea.Value ? "I" : "N";
            }
            if (tab.SituazioneEconomicaIdonea.HasValue)
            {
                targetScheda.siteco_economica = tab.SituazioneEconomicaIdonea.Value ? "I" : "N";
            }
            targetScheda.problema_1 = tab.Problema1;
            targetScheda.problema_2 = tab.Problema2;
            targetScheda.problema_3 = tab.Problema3;
            targetScheda.terapia_1 = tab.Terapia1InAtto;
            targetScheda.terapia_2 = tab.Terapia2InAtto;
            targetScheda.terapia_3 = tab.Terapia3InAtto;
            // A false completeness flag is written as an empty string, not "N". The read side
            // treats both as false.
            targetScheda.adl_completa = tab.AdlCompleta ? "S" : "";
            targetScheda.iadl_completa = tab.IadlCompleta ? "S" : "";
            targetScheda.depr_completa = tab.DepressioneCompleta ? "S" : "";
            targetScheda.spmsq_completa = tab.StatoMentaleCompleta ? "S" : "";
            targetScheda.siteco_completa = tab.SituazioneEconomicaCompleta ? "S" : "";
            targetScheda.condfisica_completa = tab.CondizioneFisicaCompleta ? "S" : "";
            // scheda_completa is the one completeness column written as "S" or "N". The other
            // completeness columns get "S" or an empty string.
            targetScheda.scheda_completa = tab.SchedaCompleta ? "S" : "N";

            return targetScheda;
        }
    }
}
