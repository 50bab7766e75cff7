/*
 * Reads and writes rehabilitation requests, moving data between rows of the cart_riabil table and
 * Richiesta beans through the Storage, SaveOnDb, AddToDictionary and GetDelStoryUniqueId members
 * inherited from AbstractAdapter. The read methods build an ICriterion filter from the patient
 * code, the update date and optional rules on type and code, load the matching rows, and turn each
 * row into a Richiesta with the row-to-bean Mappa. The write methods map beans back with the other
 * Mappa, pass each row through LenghtChecker and save them, either straight away (Store) or after
 * collecting them in a dictionary keyed by type (GetDbModel, then Insert). Delete matches each row
 * on codice plus rowid and can also record a delstory entry. Most methods log and rethrow errors,
 * but Insert and Delete log them and go on.
 */
#define TRACE

using System;
using System.Collections;
using System.Data;
using System.Collections.Generic;

using Beans;
using Beans.Interface;

using log4net;

using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;

using Elvetia.SqlFilter.Criterion;

using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Holds no state of its own beyond what the base class keeps, so every query and save goes
    /// through the inherited Storage and SaveOnDb.
    /// </summary>
    public class RiabilitazioneAdapter : AbstractAdapter, IRiabilitazioneAdapter<Richiesta>
    {
        private static ILog logger = LogManager.GetLogger(typeof(RiabilitazioneAdapter));

        /// <summary>
        /// BackEnd is handed unchanged to the base constructor.
        /// </summary>
        public RiabilitazioneAdapter(DBConnectionParams BackEnd) :
        base(BackEnd)
        {
        }

        /// <summary>
        /// Returns the first row that GetRiabilitazioneByIDS finds for this patient and id. Returns
        /// null when the id is null or empty, or when nothing matches.
        /// </summary>
        public Richiesta GetRiabilitazioneByID(string idRiabilitazione, string PatientId)
        {
            try
            {
                Richiesta richRet = null;
                if (!String.IsNullOrEmpty(idRiabilitazione))
                {
                    // The id is wrapped in a one-item list so the same patient-plus-rowid filter
                    // is reused.
                    List<Richiesta> listRiabil = GetRiabilitazioneByIDS(new List<String>() { idRiabilitazione }, PatientId);
                    if (listRiabil!=null && listRiabil.Count>0)
                    {
                        return listRiabil[0];
                    }
                }
                return richRet;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }

            
        }

        /// <summary>
        /// Returns null rather than an empty list both when no ids are given and when no row
        /// matches, so callers must check for null. Each loaded row is mapped one to one, with no
        /// null filtering.
        /// </summary>
        public List<Richiesta> GetRiabilitazioneByIDS(List<string> listId, string PatientId)
        {
            try
            {
                //se non ho id, ritorno nulla
                if (listId == null || listId.Count <= 0)
                {
                    return null;
                }

                List<Richiesta> listRiabilRet = null;
                // Restrictions.In is given a List<object>, so the string ids are copied into one.
                List<object> listObjId = new List<object>(listId.Count);

                foreach (string key in listId)
                {
                    listObjId.Add(key);
                }

                // Example: ids ["A","B"] and PatientId "P1" select the rows where codice = 'P1'
                // and rowid is 'A' or 'B'.
                ICriterion critwhere = Restrictions.And(Restrictions.Eq("codice",DbType.String, PatientId), Restrictions.In("rowid", DbType.String, listObjId));

                List<cart_riabil> listRiabil = Storage.LoadData<cart_riabil>(critwhere, null);
                if (listRiabil.Count > 0)
                {
                    // The list is created only when at least one row was loaded, which is why an
                    // empty result comes back as null.
                    listRiabilRet = new List<Richiesta>(listRiabil.Count); ;
                    foreach (cart_riabil riabilitazione in listRiabil)
                    {
                        listRiabilRet.Add(Mappa(riabilitazione));
                    }
                    
                }
                return listRiabilRet;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }
        
        /// <summary>
        /// Recupero solo le riabilitazioni con tipo PRE, MED, -ME oppure con tipo T, V, R, OR, -T, -V, -R, -OR e codice che inizia per M o C
        /// </summary>
        private ICriterion GetRiabilitazioniMilleweb()
        {
            // The filter built here reads as: ri_tipo IN (PRE, MED, -ME) OR (ri_tipo IN (T, V, R,
            // OR, -T, -V, -R, -OR) AND (ri_nt_code LIKE 'M%' OR ri_nt_code LIKE 'C%')).
            List<object> listIDs = new List<object> { "T", "V", "R", "OR", "-T", "-V", "-R", "-OR" };
            ICriterion crit = Restrictions.Like("ri_nt_code", "M%").Or(Restrictions.Like("ri_nt_code", "C%"));
            ICriterion toWhere = Restrictions.In("ri_tipo", DbType.String, listIDs).And(crit);

            List<object> listIDs2 = new List<object> { "PRE", "MED", "-ME" }; ;
            // The PRE/MED/-ME list is OR-ed with the combined clause, so for those types the code
            // prefix doesn't matter. Example: type MED with code X1 passes, type T with code X1
            // fails, and type R with code C05 passes.
            toWhere = Restrictions.In("ri_tipo", DbType.String, listIDs2).Or(toWhere);
            
            return toWhere;
        }

        /// <summary>
        /// Ritorna tutti i record tabella "cart_riabil" per codice paziente e data di aggiornamento
        /// </summary>
        public List<Richiesta> GetRiabilitazioniByPatient(string codicePaziente, DateTime? dataAggiornamento)
        {
            // Both flags are false, so no filter on type or code is added.
            return this.GetRiabilitazioni(codicePaziente, dataAggiornamento,false,false);
        }

        /// <summary>
        /// esclude i codici che iniziano per MW o MILLE
        /// </summary>
        private ICriterion getRiabilitazioniDaCatalogo()
        {
            // Codes starting with MW also match the M% rule in GetRiabilitazioniMilleweb. When
            // both flags are set, a type T row with code MW01 is therefore dropped, while one with
            // M01 is kept.
            return Restrictions.And
                (
                    Restrictions.NotLike("ri_nt_code", "MW%"),
                    Restrictions.NotLike("ri_nt_code", "MILLE%")
                ); 
        }

        /// <summary>
        /// Each supplied argument adds one criterion, and all of them are AND-ed together. If no
        /// argument adds a criterion, null is passed as the filter. Rows whose mapping yields null
        /// are left out, so the result is never null but may be empty.
        /// </summary>
        public List<Richiesta> GetRiabilitazioni(string codicePaziente, DateTime? dataAggiornamento, bool soloEsportabiliDaMilleweb, bool escludiCodiciInterniMillewin = false)
        {
            try
            {
                List<Richiesta> listObjRet = new List<Richiesta>();

                List<ICriterion> critList = new List<ICriterion>();

                //inserisce il codice del paziente nel where
                if (!String.IsNullOrEmpty(codicePaziente))
                {
                    critList.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                }

                //inserisce la data di aggiornamento nel where
                if (dataAggiornamento != null)
                {
                    // The comparison is strictly greater than, so a row whose data_upd equals
                    // dataAggiornamento exactly is not returned.
                    critList.Add(Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
                }

                if (soloEsportabiliDaMilleweb)
                {
                    critList.Add(GetRiabilitazioniMilleweb());
                }

                if (escludiCodiciInterniMillewin)
                {
                    critList.Add(getRiabilitazioniDaCatalogo());
                }

                ICriterion critwhere = null;
                if (critList.Count > 0)
                {
                    // A single criterion is used as it is, and only two or more are wrapped in an
                    // And.
                    if (critList.Count > 1)
                    {
                        critwhere = Restrictions.And(critList.ToArray());
                    }
                    else
                    {
                        critwhere = critList[0];
                    }
                }

                List<cart_riabil> listRiabil = Storage.LoadData<cart_riabil>(critwhere, null);
                if (listRiabil.Count>0)
                { 
                    foreach (cart_riabil riabilitazione in listRiabil)
                    {
                        Richiesta richiesta = Mappa(riabilitazione);
                        if (richiesta != null)
                        {
                            listObjRet.Add(richiesta);
                        }
                    }
                }
                return listObjRet;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Passes a null patient code, so no codice criterion is added and rows for all patients
        /// updated after the date are returned.
        /// </summary>
        public List<Richiesta> GetRiabilitazioni(DateTime? dataAggiornamento)
        {
            return this.GetRiabilitazioniByPatient(null, dataAggiornamento);
        }

        /// <summary>
        /// Mappatura del il db model nel bean
        /// </summary>
        /// <param name="riabil"></param>
        private Richiesta Mappa(cart_riabil riabil)
        {
            try
            {
                Richiesta richRet = new Richiesta();
                // If IdMwPatient throws for this code, the same code is wrapped in an IdMwGeneric
                // instead, so a patient id is still set.
                try
                {
                    richRet.IdPazienteMw = new IdMwPatient(riabil.codice);
                }
                catch
                {
                    richRet.IdPazienteMw = new IdMwGeneric(riabil.codice);
                }
                richRet.DataRichiesta = riabil.data_open;
                richRet.DataAggiornamento = riabil.data_upd;
                richRet.Id = riabil.rowid;
                
                // Example: ora "10:30" splits into "10" and "30", which adds 10 hours and 30
                // minutes to data_open. With "10:30:15" the minutes part "30:15" fails to parse,
                // so no time is added. The values are added to data_open as read, so any time it
                // already holds is shifted further.
                if (!String.IsNullOrEmpty(riabil.ora))
                {
                    if (richRet.DataRichiesta != null && riabil.ora.Contains(":"))
                    {
                        string ore = riabil.ora.Substring(0, riabil.ora.IndexOf(":"));
                        string minutiSecondi = riabil.ora.Substring(riabil.ora.IndexOf(":") + 1);

                        int oreInt;
                        int minutiSecondiInt;
                        if (Int32.TryParse(ore, out oreInt) && Int32.TryParse(minutiSecondi, out minutiSecondiInt))
                        {
                            richRet.DataRichiesta = richRet.DataRichiesta.Value.AddHours(oreInt);
                            richRet.DataRichiesta = richRet.DataRichiesta.Value.AddMinutes(minutiSecondiInt);
                        }
                    }
                }
                try
                {
                    // If IdMwUser throws, IdMedico is simply left unset.
                    richRet.IdMedico = new IdMwUser(riabil.userid);
                }
                catch { }

                richRet.IdProblema = riabil.pb_code;
                richRet.Descrizione = riabil.ri_des;
                Int32 quantità;
                // A ri_qta that is not an integer, such as an empty value, leaves Quantita at its
                // default.
                if (Int32.TryParse(riabil.ri_qta, out quantità))
                {
                    richRet.Quantita = quantità;
                }
                richRet.Nota = riabil.ri_sede;
                // The exemption object is created here so that Nome, Numero and Codice can be set
                // on it further down.
                if (richRet.EsenzioneApplicata == null)
                {
                    richRet.EsenzioneApplicata = new EsenzioneBase();
                }
                richRet.EsenzioneApplicata.Nome = riabil.ri_ese;
                richRet.Tipo = riabil.ri_tipo;
                richRet.EsenzioneApplicata.Numero = riabil.num_ese;
                richRet.Stato = riabil.ri_prn;

                // Any non-empty ri_query counts as highlighted. The reverse mapping writes "1" for
                // true.
                if (String.IsNullOrEmpty(riabil.ri_query))
                {
                    richRet.Evidenza = false;
                }
                else
                {
                    richRet.Evidenza = true;
                }

                // Only the exact text "1" sets Stampato, and any other value leaves it at its
                // default.
                if (riabil.stampato == "1")
                {
                    richRet.Stampato = true;
                }

                richRet.CodiceRichiesta = riabil.ri_code;
                richRet.IdNota = riabil.ri_co_sede;
                richRet.CodiceNtRichiesta = riabil.ri_nt_code;
                richRet.Indotto = riabil.indotto;
                richRet.EsenzioneApplicata.Codice = riabil.cod_ese;
                richRet.Costo = riabil.euro;
                richRet.IdProblemaOriginario = riabil.ur_pb_id;


                return richRet;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Mappatura del bean nel db model
        /// </summary>
        /// <param name="richiesta"></param>
        private cart_riabil Mappa(Richiesta richiesta)
        {
            cart_riabil riabilitazione = new cart_riabil();

            if (richiesta.IdPazienteMw != null)
            {
                riabilitazione.codice = richiesta.IdPazienteMw.IdStr;
            }
            if (richiesta.DataRichiesta != null)
            {
                riabilitazione.data_open = richiesta.DataRichiesta.Value;
            }
            else
            {
                riabilitazione.data_open = DateTime.Now;
            }
            if (richiesta.DataAggiornamento != null)
            {
                riabilitazione.data_upd = richiesta.DataAggiornamento.Value;
            }
            else
            {
                riabilitazione.data_upd = DateTime.Now;
            }
            riabilitazione.rowid = richiesta.Id;
            // ora is taken from data_open in 24-hour "HH:mm" form with the seconds dropped.
            // Example: 14:05:30 gives "14:05".
            riabilitazione.ora = riabilitazione.data_open.ToString("HH:mm");
            if (richiesta.IdMedico != null)
            {
                riabilitazione.userid = richiesta.IdMedico.IdStr;
            }
            riabilitazione.pb_code = richiesta.IdProblema;
            riabilitazione.ri_des = richiesta.Descrizione;
            if (richiesta.Quantita != null)
            {
                riabilitazione.ri_qta = richiesta.Quantita.Value.ToString();
            }
            riabilitazione.ri_sede = richiesta.Nota;
            riabilitazione.ri_co_sede = richiesta.IdNota;
            if (richiesta.EsenzioneApplicata != null)
            {
                riabilitazione.ri_ese = richiesta.EsenzioneApplicata.Nome;
                riabilitazione.cod_ese = richiesta.EsenzioneApplicata.Codice;
                riabilitazione.num_ese = richiesta.EsenzioneApplicata.Numero;
            }
            riabilitazione.ri_tipo = richiesta.Tipo;
            riabilitazione.ri_prn = richiesta.Stato;
            // Evidenza false or null leaves ri_query unset, and the same holds for Stampato and
            // stampato below.
            if (richiesta.Evidenza == true)
            {
                riabilitazione.ri_query = "1";
            }
            if (richiesta.Stampato == true)
            {
                riabilitazione.stampato = "1";
            }
            riabilitazione.ri_code = richiesta.CodiceRichiesta;
            riabilitazione.ri_nt_code = richiesta.CodiceNtRichiesta;
            riabilitazione.indotto = richiesta.Indotto;
            riabilitazione.euro = richiesta.Costo;
            riabilitazione.ur_pb_id = richiesta.IdProblemaOriginario;


            return riabilitazione;
        }



        #region Store 

        /// <summary>
        /// Salvo una lista di riabilitazioni nel db
        /// </summary>
        /// <param name="richieste"></param>
        /// <param name="forceInsert"></param>
        public bool Store(List<Richiesta> richieste, Boolean forceInsert)
        {
            try
            {
                if (richieste == null)
                {
                    return false;
                }
                Boolean esito = false;
                List<cart_riabil> listRiabil = new List<cart_riabil>();

                List<Object> ListKVP = new List<Object>();

                foreach (Richiesta riabilitazione in richieste)
                {
                    cart_riabil riabilitazioneDbModel = Mappa(riabilitazione);
                    if (riabilitazioneDbModel != null)
                    {
                        // Each row goes through LenghtChecker with false before it is added to the
                        // batch.
                        LenghtChecker.GetInsertableObject<cart_riabil>(riabilitazioneDbModel, false);
                        listRiabil.Add(riabilitazioneDbModel);
                    }
                }

                if (listRiabil.Count > 0)
                {
                    // SaveOnDb takes a list of lists, so the single list of cart_riabil rows is
                    // wrapped in one.
                    ListKVP.Add(listRiabil);
                    if (SaveOnDb(ListKVP, forceInsert) == richieste.Count)
                    {
                        esito = true;
                    }
                }
                return esito;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        #endregion Store


        /// <summary>
        /// Aggiunge al dizionario il db model "cart_riabil", mappato usando il bean 
        /// </summary>
        /// <param name="objRiabilitazione"></param>
        /// <param name="dizDbModel"></param>
        public void GetDbModel(Beans.Richiesta objRiabilitazione, Dictionary<Type, IList> dizDbModel)
        {
            cart_riabil riabHUB = this.Mappa(objRiabilitazione);
            if (riabHUB != null)
            {
                riabHUB = LenghtChecker.GetInsertableObject<cart_riabil>(riabHUB, true);
                AddToDictionary(dizDbModel, riabHUB);
            }
        }

        /// <summary>
        ///  Inserimento record tabella "cart_riabil" in hub
        /// </summary>
        /// <param name="dizDbModel"></param>
        public bool Insert(Dictionary<Type, IList> dizDbModel, bool forceInsert)
        {
            Boolean esito = false;
            List<Object> ListKVP = null;

            try
            {
                ListKVP = new List<Object>();
                if (dizDbModel.ContainsKey(typeof(cart_riabil)))
                {
                    ListKVP.Add(dizDbModel[typeof(cart_riabil)]);
                }

                if (ListKVP.Count > 0 && SaveOnDb(ListKVP ,forceInsert) > 0)
                {
                    esito = true;
                }

            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return esito;
        }


        /// <summary>
        /// Returns -1 for a null list, otherwise the sum of the values returned by DeleteData. Null
        /// beans are skipped. An exception while mapping stops the mapping loop, but the rows
        /// mapped before it are still deleted.
        /// </summary>
        public int Delete(List<Richiesta> riabilitazioni, IIdMw userId, bool inserisciInDelStory)
        {
            if (riabilitazioni == null)
            {
                return -1;
            }
            int result = 0;
            List<cart_riabil> listcart_riabil = new List<cart_riabil>();

            try
            {
                foreach (Richiesta richiesta in riabilitazioni)
                {
                    if (null != richiesta)
                    {
                        cart_riabil cart_riabil_entity = Mappa(richiesta);
                        if (cart_riabil_entity != null)
                        {
                            listcart_riabil.Add(cart_riabil_entity);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            // Each row is deleted in its own try block, so a failure on one row is logged and the
            // next row is still processed.
            foreach (cart_riabil cart_riabil_entity_To_Delete in listcart_riabil)
            {
                try
                {
                    List<ICriterion> listCrit = new List<ICriterion>();
                    if (!string.IsNullOrEmpty(cart_riabil_entity_To_Delete.codice))
                    {
                        listCrit.Add(Restrictions.Eq("codice", System.Data.DbType.String, cart_riabil_entity_To_Delete.codice));
                    }

                    if (!string.IsNullOrEmpty(cart_riabil_entity_To_Delete.rowid))
                    {
                        listCrit.Add(Restrictions.Eq("rowid", System.Data.DbType.String, cart_riabil_entity_To_Delete.rowid));
                    }

                    // A row is deleted only when both codice and rowid are non-empty, so rows
                    // missing either one are skipped without any message.
                    if (listCrit.Count > 1)
                    {
                        ICriterion criterion = Restrictions.And(listCrit.ToArray());
                        delstory delStoryEntity = null;
                        // userId is read only in this branch. A null userId therefore matters only
                        // when inserisciInDelStory is true, and then the row's exception is caught
                        // and that row is not deleted.
                        if (inserisciInDelStory)
                        {
                            delStoryEntity = new delstory();
                            delStoryEntity.codice = cart_riabil_entity_To_Delete.codice;
                            delStoryEntity.data_upd = DateTime.Now;
                            // The delstory key comes from the base class, and time_last is given
                            // the same timestamp as data_upd.
                            delStoryEntity.ds_id = GetDelStoryUniqueId();
                            delStoryEntity.riga_id = cart_riabil_entity_To_Delete.rowid;
                            delStoryEntity.tabella = "cart_riabil";
                            delStoryEntity.time_last = delStoryEntity.data_upd;
                            delStoryEntity.userid = userId.IdStr;
                        }
                        result += Storage.DeleteData<cart_riabil>(criterion, delStoryEntity);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            return result;
        }
    }
}
