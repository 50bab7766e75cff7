/*
 * Converts patient problem records between the IProblemaPrescritto/StoriaClinica objects and two
 * database models: cart_pazpbl, one head row per problem, and cart_problemi, the aggregated
 * sub-rows under it. On the read side, Mappa(cart_pazpbl, list, p) fills the object and calls
 * MappaStoriaClinica once per sub-row. On the write side, Mappa(IProblemaPrescritto) builds the
 * head row and calls ConvertToCartProblemi for the sub-rows. StoreAbstract saves the resulting
 * pair through SaveOnDb, and DeleteAbstract removes it row by row through Storage.DeleteData. Most
 * coded fields (pubblicabile, modo_append, the ora time text) are translated one way on read and
 * the inverse way on write, so both directions must be changed together.
 */
using Beans;
using Beans.Interface;
using Elvetia.SqlFilter.Criterion;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utility;
using MilleBridge;

namespace MilleBridge.Adapter.Abstract
{
    /// <summary>
    /// Holds no instance state of its own, only the static logger, so subclasses call these
    /// protected helpers on whatever rows they load.
    /// </summary>
    public abstract class AbstractProblemaAdapter : AbstractAdapter
    {
        /// <summary>
        /// Only passes the connection parameters on to AbstractAdapter.
        /// </summary>
        public AbstractProblemaAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {

        }

        #region Lista problemi

        /// <summary>
        /// Le allergie sono identificate dai codici ICD-9 995.3%, 955.9%, V14%
        /// </summary>
        protected List<string> GetListaIcd9Allergie()
        {
            // Each call builds a new list, so a caller can add to or remove from it without
            // affecting later calls. Entries ending in '%' carry a trailing wildcard, while the
            // others are complete codes.
            List<string> allergie = new List<string>()
            {
                "995.3%",
                "955.9%",
                "V14%"
            };
            return allergie;
        }

        /// <summary>
        /// Le intolleranze sono identificate dai codici ICD-9 270.3, 271.2, 271.3
        /// </summary>
        protected List<string> GetListaIcd9Intolleranze()
        {
            // Every entry is a complete code with no wildcard, unlike the allergy list.
            List<string> intolleranze = new List<string>()
            {
                "270.3",
                "271.2",
                "271.3"
            };
            return intolleranze;
        }

        /// <summary>
        /// Mixes wildcard entries with complete codes, and like the two lists above it is rebuilt
        /// on every call.
        /// </summary>
        protected List<string> GetListaTrapiantiProblemiIntolleranze()
        {
            List<string> listaTrapiantiProblemiIntolleranze = new List<string>()
            {
                "V42%",
                "V43%",
                "V45.0%",
                "V45.2",
                "V45.3",
                "V45.4",
                "V45.8%"
            };
            return listaTrapiantiProblemiIntolleranze;
        }

        #endregion

        #region Converti

        #region cart_pazpbl
        /// <summary>
        /// Fills the caller-supplied p in place and returns that same instance. Sub-rows are
        /// appended to any ProblemiAggregati that p already holds, so mapping the same object twice
        /// duplicates them.
        /// </summary>
        protected IProblemaPrescritto Mappa(cart_pazpbl pazPbl, List<cart_problemi> problemi_list, IProblemaPrescritto p)
        {
            p.IdPaziente = pazPbl.codice;
            p.DataInizio = pazPbl.data_open;
            p.DataAggiornamento = pazPbl.data_upd;
            p.Id = pazPbl.rowid;
            // If IdMwUser rejects userid and throws, IdMedico keeps whatever value p already had.
            try
            {
                p.IdMedico = new IdMwUser(pazPbl.userid);
            }
            catch { }

            // Cluster receives the raw ora text even when it is also parsed as a time below. On
            // the write side a non-empty Cluster is written back into ora, so a read-then-write
            // keeps ora unchanged.
            p.Cluster = pazPbl.ora;
            try
            {
                if (!String.IsNullOrEmpty(pazPbl.ora))
                {
                    if (p.DataInizio.HasValue)
                    {
                        // Only text of exactly five characters containing a colon is used. For
                        // example "09:30" adds 9 hours and 30 minutes to DataInizio, while "9:30"
                        // is skipped here. If either part fails TryParse, DataInizio stays equal
                        // to data_open.
                        if (pazPbl.ora.Contains(":") && pazPbl.ora.Length == 5)
                        {
                            string ore_s = pazPbl.ora.Substring(0, pazPbl.ora.IndexOf(":"));
                            string min_s = pazPbl.ora.Substring(pazPbl.ora.IndexOf(":") + 1);

                            int ore, min;

                            if (Int32.TryParse(ore_s, out ore) && Int32.TryParse(min_s, out min))
                            {
                                p.DataInizio = p.DataInizio.Value.AddHours(ore);
                                p.DataInizio = p.DataInizio.Value.AddMinutes(min);
                            }
                        }
                    }
                }
            }
            catch { }

            p.IdProblemaMw = pazPbl.pb_code;
            p.Stato = pazPbl.pb_status;
            p.Descrizione = pazPbl.nome_pbl;
            p.Classe = pazPbl.pb_lnk;

            p.Icd9 = pazPbl.cp_code;
            p.Icd9_sub = pazPbl.cp_cod2;
            p.DataRegistrazione = pazPbl.data_registr;
            p.DataFine = pazPbl.data_close;

            p.Modalita = pazPbl.modalita;
            // Evidenza is only ever set to true; any other profondita value leaves p.Evidenza as
            // it was.
            if (!String.IsNullOrEmpty(pazPbl.profondita) && pazPbl.profondita == "I")
                p.Evidenza = true;

            p.CodiceEsenzione = pazPbl.cod_ese;
            p.Certezza = pazPbl.certezza;

            if (!String.IsNullOrEmpty(pazPbl.pubblicabile))
            {
                if (pazPbl.pubblicabile.ToUpper() == "A")
                {
                    p.Stellato = false;
                    p.PianoInInfo = false;
                }
                else if (pazPbl.pubblicabile.ToUpper() == "I")
                {
                    p.Stellato = false;
                    p.PianoInInfo = true;
                }
                else if (pazPbl.pubblicabile.ToUpper() == "Y")
                {
                    p.Stellato = true;
                    p.PianoInInfo = true;
                }

                else if (pazPbl.pubblicabile.ToUpper() == "Q")
                {
                    p.Stellato = true;
                    p.PianoInInfo = false;
                }
            }

            // The list is created only when missing, so entries already on p are kept.
            if (p.ProblemiAggregati == null)
            {
                p.ProblemiAggregati = new List<StoriaClinica>();
            }

            foreach (var list in problemi_list)
            {
                StoriaClinica subP = MappaStoriaClinica(list);
                p.ProblemiAggregati.Add(subP);
            }

            return p;
        }
        #endregion

        #region cart_problemi

        /// <summary>
        /// Builds a new StoriaClinica from one cart_problemi row. The patient code is tried as an
        /// IdMwPatient first; if that constructor throws, the code is kept as an IdMwGeneric.
        /// </summary>
        protected StoriaClinica MappaStoriaClinica(cart_problemi cp)
        {
            StoriaClinica pr = new StoriaClinica();
            try
            {
                pr.IdPazienteMw = new IdMwPatient(cp.codice);
            }
            catch
            {
                pr.IdPazienteMw = new IdMwGeneric(cp.codice);
            }
            pr.DataInizio = cp.data_open;
            pr.DataAggiornamento = cp.data_upd;
            pr.Id = cp.rowid;

            if (!String.IsNullOrEmpty(cp.ora))
            {
                if (pr.DataInizio.HasValue)
                {
                    // Unlike the head-row parser there is no length check, so "9:30" adds 9 hours
                    // 30 minutes here. Text that does not parse leaves DataInizio at data_open.
                    if (cp.ora.Contains(":"))
                    {
                        string ore_s = cp.ora.Substring(0, cp.ora.IndexOf(":"));
                        string min_s = cp.ora.Substring(cp.ora.IndexOf(":") + 1);

                        int ore, min;

                        if (Int32.TryParse(ore_s, out ore) && Int32.TryParse(min_s, out min))
                        {
                            pr.DataInizio = pr.DataInizio.Value.AddHours(ore);
                            pr.DataInizio = pr.DataInizio.Value.AddMinutes(min);
                        }
                    }
                }
            }

            // When IdMwUser throws, a non-null userid falls back to IdMwGeneric. A null userid
            // leaves IdMedico unset.
            try
            {
                pr.IdMedico = new IdMwUser(cp.userid);
            }
            catch
            {
                if (cp.userid != null)
                    pr.IdMedico = new IdMwGeneric(cp.userid);
            }
            pr.IdProblemaMw = cp.pb_code;
            pr.Descrizione = cp.pr_descr;
            pr.Icd9 = cp.cp_code;
            pr.Icd9_sub = cp.cp_cod2;
            pr.Certezza = cp.certezza;
            pr.DescrizioneAggiuntiva = cp.addenda;

            // An empty or null modo_append maps to false, "S" to true and "A" to null. Any other
            // value leaves UsaDescrizioneAggiuntiva at its default.
            if (String.IsNullOrEmpty(cp.modo_append))
            {
                pr.UsaDescrizioneAggiuntiva = false;
            }
            else if (cp.modo_append == "S")
            {
                pr.UsaDescrizioneAggiuntiva = true;
            }
            else if (cp.modo_append == "A")
            {
                pr.UsaDescrizioneAggiuntiva = null;
            }
            pr.Codifica = cp.tipo_code;

            return pr;
        }

        /// <summary>
        /// Each item is converted inside its own try, so an item that throws is logged and left out
        /// while the rest still convert. A null input list throws before the loop; Mappa's catch
        /// then turns that into a (null, null) pair.
        /// </summary>
        private List<cart_problemi> ConvertToCartProblemi(List<StoriaClinica> problemiAggregati)
        {
            List<cart_problemi> cprb = new List<cart_problemi>();

            foreach (var prbAgg in problemiAggregati)
            {
                try
                {
                    cart_problemi cpbl = new cart_problemi();

                    //id paziente
                    if (prbAgg.IdPazienteMw != null)
                    {
                        cpbl.codice = prbAgg.IdPazienteMw.IdStr;
                    }

                    //data inizio
                    if (prbAgg.DataInizio != null)
                    {
                        cpbl.data_open = prbAgg.DataInizio.Value;
                        cpbl.ora = prbAgg.DataInizio.Value.ToString("HH:mm");
                    }
                    else
                    {
                        cpbl.data_open = DateTime.Now;
                        cpbl.ora = cpbl.data_open.ToString("HH:mm");
                    }

                    //data aggiornamento
                    if (prbAgg.DataAggiornamento != null)
                    {
                        cpbl.data_upd = prbAgg.DataAggiornamento.Value;
                    }
                    else if (prbAgg.DataInizio != null)
                    {
                        cpbl.data_upd = prbAgg.DataInizio.Value;
                    }
                    else
                    {
                        cpbl.data_upd = DateTime.Now;
                    }

                    //time_last
                    cpbl.time_last = cpbl.data_upd;

                    cpbl.rowid = prbAgg.Id;

                    //id medico
                    if (prbAgg.IdMedico != null)
                    {
                        cpbl.userid = prbAgg.IdMedico.IdStr;
                    }

                    cpbl.pb_code = prbAgg.IdProblemaMw;

                    cpbl.cp_code = prbAgg.Icd9;
                    cpbl.cp_cod2 = prbAgg.Icd9_sub;

                    cpbl.certezza = prbAgg.Certezza;
                    cpbl.pr_descr = prbAgg.Descrizione;
                    cpbl.addenda = prbAgg.DescrizioneAggiuntiva;
                    
                    // Inverse of the read mapping: true gives "S", false gives null and null gives
                    // "A". A read-then-write therefore keeps "S" and "A", and turns an empty
                    // modo_append into null.
                    if (prbAgg.UsaDescrizioneAggiuntiva != null)
                    {
                        if (prbAgg.UsaDescrizioneAggiuntiva.Value == true)
                        {
                            cpbl.modo_append = "S";
                        }
                        else
                        {
                            cpbl.modo_append = null;
                        }
                    }
                    else
                    {
                        cpbl.modo_append = "A";
                    }
                    cpbl.tipo_code = prbAgg.Codifica;

                    cprb.Add(cpbl);
                }
                catch (Exception ex)
                {
                    logger.Error(this, ex);
                }
            }

            return cprb;
        }

        #endregion

        #region Inserimento

        /// <summary>
        /// Returns the head row paired with its sub-rows. The head is null when IdPaziente or
        /// IdProblemaMw is empty, but the sub-rows are still converted and returned. Any exception
        /// is logged and yields (null, null).
        /// </summary>
        protected KeyValuePair<cart_pazpbl, List<cart_problemi>> Mappa(IProblemaPrescritto problema)
        {

            try
            {

                DateTime now = DateTime.Now;

                cart_pazpbl pazpbl = null;
                if (!string.IsNullOrEmpty(problema.IdPaziente) && !string.IsNullOrEmpty(problema.IdProblemaMw))
                {
                    pazpbl = new cart_pazpbl();
                    pazpbl.codice = problema.IdPaziente;
                    // data_open falls back from DataInizio to DataRegistrazione and then to the
                    // current time, and ora is formatted from the instant that was chosen.
                    if (problema.DataInizio.HasValue)
                    {
                        pazpbl.data_open = problema.DataInizio.Value;
                        pazpbl.ora = problema.DataInizio.Value.ToString("HH:mm");
                    }
                    else if (problema.DataRegistrazione.HasValue)
                    {
                        pazpbl.data_open = problema.DataRegistrazione.Value;
                        pazpbl.ora = problema.DataRegistrazione.Value.ToString("HH:mm");
                    }
                    else
                    {
                        pazpbl.data_open = now;
                        pazpbl.ora = now.ToString("HH:mm");
                    }

                    // A non-empty Cluster replaces the formatted time in ora.
                    if (!string.IsNullOrEmpty(problema.Cluster))
                        pazpbl.ora = problema.Cluster;

                    if (problema.DataAggiornamento.HasValue)
                    {
                        pazpbl.data_upd = problema.DataAggiornamento.Value;
                        pazpbl.time_last = problema.DataAggiornamento.Value;
                    }
                    else
                    {
                        pazpbl.data_upd = now;
                        pazpbl.time_last = now;
                    }

                    pazpbl.rowid = problema.Id;
                    if (problema.IdMedico != null)
                        pazpbl.userid = problema.IdMedico.IdStr;
                    pazpbl.pb_code = problema.IdProblemaMw;

                    // This writes back into the caller's object. For example, an empty Stato with
                    // a DataFine becomes "I" both on problema and in pb_status. A Stato of "X" is
                    // stored as pb_status "A" while problema.Stato stays "X".
                    if (String.IsNullOrEmpty(problema.Stato))
                    {
                        if (problema.DataFine.HasValue)
                        {
                            problema.Stato = "I";
                        }
                    }
                    if (String.IsNullOrEmpty(problema.Stato) || (problema.Stato != "A" && problema.Stato != "I" && problema.Stato != "R"))
                    {
                        pazpbl.pb_status = "A";
                    }
                    else if (problema.Stato == "A" || problema.Stato == "I" || problema.Stato == "R")
                    {
                        pazpbl.pb_status = problema.Stato;
                    }

                    // DescrizioneAggiuntiva wins when UsaDescrizioneAggiuntiva is true and the
                    // text is non-empty. Otherwise Descrizione is used, with DescrizioneAggiuntiva
                    // appended after a space when Descrizione starts with "non codificato" in any
                    // case. For example, "Non codificato" plus "cefalea" gives "Non codificato
                    // cefalea". With no Descrizione, DescrizioneAggiuntiva is used alone, and with
                    // neither nome_pbl stays null.
                    if (problema.UsaDescrizioneAggiuntiva != null)
                    {
                        if (problema.UsaDescrizioneAggiuntiva.Value == true)
                        {
                            pazpbl.nome_pbl = problema.DescrizioneAggiuntiva;
                        }
                    }
                    if (String.IsNullOrEmpty(pazpbl.nome_pbl))
                    {
                        if (!String.IsNullOrEmpty(problema.Descrizione))
                        {
                            if (problema.Descrizione.ToLower().StartsWith("non codificato") && String.IsNullOrEmpty(problema.DescrizioneAggiuntiva))
                            {
                                pazpbl.nome_pbl = problema.Descrizione;
                            }
                            else if (problema.Descrizione.ToLower().StartsWith("non codificato") && !String.IsNullOrEmpty(problema.DescrizioneAggiuntiva))
                            {
                                pazpbl.nome_pbl = problema.Descrizione + " " + problema.DescrizioneAggiuntiva;
                            }
                            else
                            {
                                pazpbl.nome_pbl = problema.Descrizione;
                            }
                        }
                        else if (!String.IsNullOrEmpty(problema.DescrizioneAggiuntiva))
                        {
                            pazpbl.nome_pbl = problema.DescrizioneAggiuntiva;
                        }
                    }
                    pazpbl.pb_lnk = problema.Classe;

                    pazpbl.cp_code = problema.Icd9;
                    pazpbl.cp_cod2 = problema.Icd9_sub;
                    // data_registr falls back from DataRegistrazione to DataInizio and then to the
                    // shared now value.
                    if (problema.DataRegistrazione.HasValue)
                    {
                        pazpbl.data_registr = problema.DataRegistrazione.Value;
                    }
                    else if(problema.DataInizio.HasValue)
                    {
                        pazpbl.data_registr = problema.DataInizio.Value;
                    }
                    else
                    {
                        pazpbl.data_registr = now;
                    }
                    pazpbl.data_close = problema.DataFine;
                    pazpbl.modalita = problema.Modalita;
                    // profondita is set only when Evidenza is true and otherwise stays null, which
                    // the read side maps back to an untouched Evidenza.
                    if (problema.Evidenza)
                    {
                        pazpbl.profondita = "I";
                    }
                    pazpbl.cod_ese = problema.CodiceEsenzione;

                    pazpbl.certezza = problema.Certezza;
                    if (problema.Stellato && problema.PianoInInfo)
                    {
                        pazpbl.pubblicabile = "Y";
                    }
                    else if (problema.Stellato && !problema.PianoInInfo)
                    {
                        pazpbl.pubblicabile = "Q";
                    }
                    else if (!problema.Stellato && problema.PianoInInfo)
                    {
                        pazpbl.pubblicabile = "I";
                    }
                    else
                    {
                        pazpbl.pubblicabile = "A";
                    }
                }

                //Items

                List<cart_problemi> cprb = ConvertToCartProblemi(problema.ProblemiAggregati);

                // The sub-rows are returned even when the head row is null.
                return new KeyValuePair<cart_pazpbl, List<cart_problemi>>(pazpbl, cprb);
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                return new KeyValuePair<cart_pazpbl, List<cart_problemi>>(null, null);
            }
        }

        /// <summary>
        /// A null prob returns false. The rows are collected as a list of lists, with the head-row
        /// list first and the sub-row list second, and only non-empty lists are added. Nothing is
        /// saved when both lists are empty. Success means SaveOnDb reported at least 1, and
        /// exceptions propagate to the caller.
        /// </summary>
        protected bool StoreAbstract(IProblemaPrescritto prob, bool forceInsert)
        {
            try
            {
                if (prob == null)
                    return false;
                
                bool status = false;

                List<cart_pazpbl> cpbl_list = new List<cart_pazpbl>();
                List<cart_problemi> cprb_list = new List<cart_problemi>();

                List<Object> listDbmodel = new List<Object>();

                KeyValuePair<cart_pazpbl, List<cart_problemi>> pair = Mappa(prob);
                
                if (pair.Key != null)
                {
                    // Each row, head and sub-rows alike, goes through
                    // LenghtChecker.GetInsertableObject before it is queued for saving.
                    cart_pazpbl cpbl = LenghtChecker.GetInsertableObject<cart_pazpbl>(pair.Key, false);
                    cpbl_list.Add(cpbl);
                }

                if (pair.Value != null)
                {
                    foreach (var prbItem in pair.Value)
                    {
                        cart_problemi cprb = LenghtChecker.GetInsertableObject<cart_problemi>(prbItem, false);

                        cprb_list.Add(cprb);
                    }
                }

                // Only non-empty lists are passed on, so SaveOnDb never receives an empty batch,
                // and head rows always come before sub-rows.
                if ((cpbl_list.Count > 0) || (cprb_list.Count > 0))
                {
                    if (cpbl_list.Count > 0)
                    {
                        listDbmodel.Add(cpbl_list);
                    }
                    if (cprb_list.Count > 0)
                    {
                        listDbmodel.Add(cprb_list);
                    }

                    //Save On DB
                    if (this.SaveOnDb(listDbmodel, forceInsert) >= 1)
                        status = true;
                }
                return status;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads only the cart_pazpbl and cart_problemi entries of the type-keyed dictionary and
        /// ignores other keys. Head rows go first, then sub-rows. With neither key present, no save
        /// is attempted and false is returned. Errors are logged and also give false, unlike
        /// StoreAbstract.
        /// </summary>
        protected bool InsertAbstract(Dictionary<Type, System.Collections.IList> dizDbModel, bool forceInsert)
        {
            bool status = false;

            List<object> dbList = null;
            try
            {             
                dbList = new List<object>();
                if (dizDbModel.ContainsKey(typeof(cart_pazpbl)))
                {
                    dbList.Add(dizDbModel[typeof(cart_pazpbl)]);
                }
                if (dizDbModel.ContainsKey(typeof(cart_problemi)))
                {
                    dbList.Add(dizDbModel[typeof(cart_problemi)]);
                }

                if (dbList.Count > 0 && this.SaveOnDb(dbList, forceInsert) > 0)
                    status = true;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return status;
        }

        /// <summary>
        /// Returns true when any head row has pb_code "01" and nome_pbl "varie" in any case. It
        /// returns false when there is no cart_pazpbl entry. The loop always scans every row.
        /// </summary>
        protected bool ContainsProblemaVarie(Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            bool trovato = false;
            if (dizDbModel.ContainsKey(typeof(cart_pazpbl)))
            {
                foreach (cart_pazpbl pblobj in dizDbModel[typeof(cart_pazpbl)])
                {
                    if (!String.IsNullOrEmpty(pblobj.pb_code) && !String.IsNullOrEmpty(pblobj.nome_pbl))
                    {
                        if (pblobj.pb_code == "01" && pblobj.nome_pbl.ToLower() == "varie")
                        {
                            trovato = true;
                        }
                    }
                }
            }
            return trovato;
        }

        /// <summary>
        /// Only builds the row and does not add it to any dictionary or save it. All four
        /// timestamps share one instant, and ora is its "HH:mm" text. The values match
        /// ContainsProblemaVarie, so adding this row to the dictionary makes that check return
        /// true.
        /// </summary>
        protected cart_pazpbl AddProblemaVarie(string codicePaziente, string UserId)
        {
            cart_pazpbl pbl = new cart_pazpbl { data_open = DateTime.Now };
            pbl.data_upd = pbl.data_open;
            pbl.time_last = pbl.data_open;
            pbl.data_registr = pbl.data_open;
            pbl.ora = pbl.data_open.ToString("HH:mm");
            pbl.codice = codicePaziente;
            pbl.rowid = MilleBridgeUtility.getUid6();
            pbl.userid = UserId;
            pbl.nome_pbl = "Varie";
            pbl.pb_status = "A";
            pbl.pb_code = "01";

            return pbl;
        }

        /// <summary>
        /// Same scan as ContainsProblemaVarie, but for pb_code "02" with the name "procedure di
        /// prevenzione" in any case.
        /// </summary>
        protected bool ContainsProblemaProcedurePrevenzione(Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            bool trovato = false;
            if (dizDbModel.ContainsKey(typeof(cart_pazpbl)))
            {
                foreach (cart_pazpbl pblobj in dizDbModel[typeof(cart_pazpbl)])
                {
                    if (!String.IsNullOrEmpty(pblobj.pb_code) && !String.IsNullOrEmpty(pblobj.nome_pbl))
                    {
                        if (pblobj.pb_code == "02" && pblobj.nome_pbl.ToLower() == "procedure di prevenzione")
                        {
                            trovato = true;
                        }
                    }
                }
            }
            return trovato;
        }

        /// <summary>
        /// Counterpart of AddProblemaVarie, producing the row that
        /// ContainsProblemaProcedurePrevenzione detects.
        /// </summary>
        protected cart_pazpbl AddProblemaProcedurePrevenzione(string codicePaziente, string UserId)
        {
            cart_pazpbl pbl = new cart_pazpbl { data_open = DateTime.Now };
            pbl.data_upd = pbl.data_open;
            pbl.time_last = pbl.data_open;
            pbl.data_registr = pbl.data_open;
            pbl.ora = pbl.data_open.ToString("HH:mm");
            pbl.codice = codicePaziente;
            pbl.rowid = MilleBridgeUtility.getUid6();
            pbl.userid = UserId;
            pbl.nome_pbl = "Procedure di prevenzione";
            pbl.pb_status = "A";
            pbl.pb_code = "02";

            return pbl;
        }

        #endregion

        #region Cancellazione

        /// <summary>
        /// A null list returns -1; otherwise the result is the sum of the counts returned by
        /// DeleteData. Each problem is mapped through Mappa, and null entries are skipped. All head
        /// rows are deleted before any sub-rows, and each row's failure is logged without stopping
        /// the others.
        /// </summary>
        protected int DeleteAbstract(List<IProblemaPrescritto> problemi, IIdMw userId, bool inserisciInDelStory)
        {
            if (problemi == null)
                return -1;
            
            int delete = 0;
            List<cart_pazpbl> cpbl_list = new List<cart_pazpbl>();
            List<cart_problemi> cprb_list = new List<cart_problemi>();

            try
            {
                foreach (IProblemaPrescritto prob in problemi)
                {
                    if (prob != null)
                    {
                        KeyValuePair<cart_pazpbl, List<cart_problemi>> pair = Mappa(prob);
                        if (pair.Key != null)
                        {
                            cpbl_list.Add(pair.Key);
                        }
                        if (pair.Value != null)
                        {
                            cprb_list.AddRange(pair.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            foreach (var cpbl in cpbl_list)
            {
                try
                {
                    List<ICriterion> critList = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(cpbl.codice))
                    {
                        critList.Add(Restrictions.Eq("codice", DbType.String, cpbl.codice));
                    }
                    if (!String.IsNullOrEmpty(cpbl.rowid))
                    {
                        critList.Add(Restrictions.Eq("rowid", DbType.String, cpbl.rowid));
                    }
                    // A row is deleted only when both codice and rowid are non-empty. For example,
                    // codice "P1" with an empty rowid builds one criterion and the row is skipped.
                    if (critList.Count > 1)
                    {
                        ICriterion crit = Restrictions.And(critList.ToArray());
                        delstory del = null;
                        // When requested, one delstory entry per row records the table name, the
                        // row id, the patient code, userId and the current time. It is passed to
                        // DeleteData alongside the criterion; otherwise null is passed.
                        if (inserisciInDelStory)
                        {
                            del = new delstory();
                            del.codice = cpbl.codice;
                            del.data_upd = DateTime.Now;
                            del.ds_id = GetDelStoryUniqueId();
                            del.riga_id = cpbl.rowid;
                            del.tabella = "cart_pazpbl";
                            del.time_last = del.data_upd;
                            del.userid = userId.IdStr;
                        }
                        delete += Storage.DeleteData<cart_pazpbl>(crit, del);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }

            // Sub-rows follow the same codice-and-rowid rule, with their delstory entries tagged
            // "cart_problemi".
            foreach (var cprb in cprb_list)
            {
                try
                {
                    List<ICriterion> critList = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(cprb.codice))
                    {
                        critList.Add(Restrictions.Eq("codice", DbType.String, cprb.codice));
                    }
                    if (!String.IsNullOrEmpty(cprb.rowid))
                    {
                        critList.Add(Restrictions.Eq("rowid", DbType.String, cprb.rowid));
                    }
                    if (critList.Count > 1)
                    {
                        ICriterion crit = Restrictions.And(critList.ToArray());
                        delstory del = null;
                        if (inserisciInDelStory)
                        {
                            del = new delstory();
                            del.codice = cprb.codice;
                            del.data_upd = DateTime.Now;
                            del.ds_id = GetDelStoryUniqueId();
                            del.riga_id = cprb.rowid;
                            del.tabella = "cart_problemi";
                            del.time_last = del.data_upd;
                            del.userid = userId.IdStr;
                        }
                        delete += Storage.DeleteData<cart_problemi>(crit, del);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            return delete;
        }

        #endregion

        #endregion

        /// <summary>
        /// A single static logger is shared by every instance and every subclass.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(AbstractProblemaAdapter));
    }
}
