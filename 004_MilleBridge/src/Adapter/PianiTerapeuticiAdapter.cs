/*
 * Reads and writes PianoTerapeutico records. They are stored in the same cart_concessioni_pip rows
 * as concessioni and told apart by an incent_code that starts with F, and each one also has a
 * matching cart_scadenze expiry row. Reads filter on that prefix through the base GetConcessioni.
 * CompleteAbstractObject then decodes a minsan code from the code it is given and fills drug data
 * from a FarmacoBaseAdapter, using fixed values for PA_OSSIGENO. Writes use
 * ConvertToCartConcessioniPip to build the pair of rows, re-encoding the minsan behind an F
 * prefix, and then either save them at once (Store) or collect them in a type-keyed dictionary
 * (GetDbModel). Delete removes both kinds of row.
 */
using Beans;
using Beans.Abstract;
using Beans.Interface;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utility;

namespace MilleBridge.Adapter
{
    public class PianiTerapeuticiAdapter : AbstractConcessioneAdapter<PianoTerapeutico>, IPianiTerapeuticiAdapter<PianoTerapeutico>
    {
        /// <summary>
        /// Looks up drug data by minsan code for CompleteAbstractObject.
        /// </summary>
        private IFarmacoAdapter<IFarmacoBase> farmacoAdapter;

        /// <summary>
        /// Minsan value compared in CompleteAbstractObject: a match gets fixed ATC and
        /// active-ingredient data instead of a drug lookup. ConvertToCartConcessioniPip writes the
        /// same value back whenever the active-ingredient code is "279900".
        /// </summary>
        private String PA_OSSIGENO = "000279900";

        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ConcessioniAdapter));

        public PianiTerapeuticiAdapter(DBConnectionParams BackEnd)
            : base(BackEnd)
        {
            farmacoAdapter = new FarmacoBaseAdapter(BackEnd);
        }


        /// <summary>
        /// Works like ConcessioniAdapter.GetConcessioneByID, but also requires incent_code to start
        /// with F, so the id of a row that is not a plan gives null. It also returns null for empty
        /// arguments, or unless exactly one row matches. Exceptions are logged and rethrown.
        /// </summary>
        public PianoTerapeutico GetPianoByID(String idConcessione, String codicePaziente)
        {
            try
            {
                PianoTerapeutico concessione = null;
                if (!String.IsNullOrEmpty(idConcessione)
                    && !String.IsNullOrEmpty(codicePaziente))
                {
                    ICriterion crit = Restrictions.And(
                        Restrictions.Eq("rowid", DbType.String, idConcessione),
                        Restrictions.Eq("codice", DbType.String, codicePaziente),
                        Restrictions.Like("incent_code", "F%")
                        );

                    List<PianoTerapeutico> listaPiani = GetConcessioni(crit).ConvertAll<PianoTerapeutico>(converter);

                    if (listaPiani != null && listaPiani.Count == 1)
                        concessione = listaPiani[0];
                }
                return concessione;
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }


        /// <summary>
        /// The "as" cast yields null for base objects that are not PianoTerapeutico.
        /// </summary>
        protected override PianoTerapeutico converter(AbstractAutorizzazione input)
        {
            return input as PianoTerapeutico;
        }

        /// <summary>
        /// The F-prefix criterion is always present; a patient code and a strictly later data_upd
        /// are ANDed on when given. For example, with neither argument the lone Like criterion is
        /// used directly without And, while patient "P1" plus a date gives an And of three
        /// criteria. Exceptions are logged and rethrown.
        /// </summary>
        public List<PianoTerapeutico> GetPianiByPatient(String codicePaziente, DateTime? dataAggiornamento)
        {
            try
            {
                List<PianoTerapeutico> listaPiani = new List<PianoTerapeutico>();

                List<Elvetia.SqlFilter.Criterion.ICriterion> listaCriteri = new List<ICriterion>();
                listaCriteri.Add(
                        Restrictions.Like("incent_code", "F%")
                        );

                if (!String.IsNullOrEmpty(codicePaziente))
                {
                    listaCriteri.Add(
                        Restrictions.Eq("codice", DbType.String, codicePaziente)
                        );
                }

                if (dataAggiornamento.HasValue)
                {
                    listaCriteri.Add(
                        Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento)
                        );
                }


                ICriterion crit = null;
                if (listaCriteri.Count > 0)
                {
                    if (listaCriteri.Count > 1)
                    {
                        crit = Elvetia.SqlFilter.Criterion.Restrictions.And(listaCriteri.ToArray());
                    }
                    else
                    {
                        crit = listaCriteri[0];
                    }
                }

                return GetConcessioni(crit).ConvertAll<PianoTerapeutico>(converter);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        protected override void CompleteAbstractObject(string codice, AbstractAutorizzazione abAuth)
        {
            PianoTerapeutico pt = (PianoTerapeutico)Convert.ChangeType(abAuth, typeof(PianoTerapeutico));
            // Drops the first character of codice and decodes the rest from base 32 to a minsan
            // code, which reverses the "F" + MinsanToBase32 encoding in
            // ConvertToCartConcessioniPip. codice must therefore be non-null and at least one
            // character long.
            string minsan = Utility.GenericUtils.Base32ToMinsan(codice.Substring(1));

            // The PA_OSSIGENO code skips the drug lookup and gets fixed ATC, name and
            // active-ingredient values; CodiceMinsan and Prezzo are left unset in this branch.
            if (minsan == PA_OSSIGENO)
            {
                pt.ATC = new ATCcode();
                pt.ATC.CodiceAtc = "V03AN01";
                pt.ATC.Descrizione = "OSSIGENO";

                pt.Nome = "OSSIGENO";
                pt.Principio_Attivo =new PrincipioAttivo();
                pt.Principio_Attivo.CodicePrincipioAttivo = "279900";
                pt.Principio_Attivo.Descrizione = "OSSIGENO";
            }
            else
            {
                // If the drug is found, its ATC, minsan, name, price and active ingredient are
                // copied. If not, only the decoded minsan is stored, and Nome and ATC stay as they
                // were.
                IFarmacoBase farmaco = farmacoAdapter.GetFarmacoByMinsan(minsan);
                if (farmaco != null)
                {
                    pt.ATC = farmaco.ATC;
                    pt.CodiceMinsan = farmaco.CodiceMinsan;
                    pt.Nome = farmaco.Nome;
                    pt.Prezzo = farmaco.Prezzo;
                    pt.Principio_Attivo = farmaco.Principio_Attivo;
                }
                else
                {
                    pt.CodiceMinsan = minsan;
                }
            }
        }



        public List<PianoTerapeutico> GetPiani(DateTime? dataAggiornamento)
        {
            return GetPianiByPatient(null, dataAggiornamento);
        }

        /// <summary>
        /// Builds the pair of rows written for one plan. If the active-ingredient code is "279900",
        /// incent_code becomes F plus the encoded oxygen minsan, whatever CodiceMinsan holds.
        /// Otherwise a non-empty CodiceMinsan gives F plus its encoding, and with neither,
        /// incent_code stays as Mappa set it. The cart_scadenze row is always created, so Value is
        /// never null here.
        /// </summary>
        public KeyValuePair<cart_concessioni_pip, cart_scadenze> ConvertToCartConcessioniPip(PianoTerapeutico concessione)
        {
            cart_concessioni_pip cart_pip = Mappa(concessione);

            if (concessione.Principio_Attivo != null
                && concessione.Principio_Attivo.CodicePrincipioAttivo == "279900")
            {
                //caso particolare dell'ossigeno
                cart_pip.incent_code = "F" + GenericUtils.MinsanToBase32("000279900");
            }
            else if (!String.IsNullOrEmpty(concessione.CodiceMinsan))
                cart_pip.incent_code = "F" + GenericUtils.MinsanToBase32(concessione.CodiceMinsan);

            cart_scadenze cart_scad = new cart_scadenze();


            if (concessione.IdPazienteMw != null)
                cart_scad.codice = concessione.IdPazienteMw.IdStr;

            // The expiry row reuses the plan's Id as its rowid, so Delete finds it with the same
            // codice and rowid as the pip row.
            cart_scad.rowid = concessione.Id;

            cart_scad.tabella = "R";
            // data_open falls back to the current time when the pip row has no authorisation date.
            if (cart_pip.data_autorizzazione.HasValue)
            {
                cart_scad.data_open = cart_pip.data_autorizzazione.Value;
            }
            else
            {
                cart_scad.data_open = DateTime.Now;
            }

            // Both update fields come from the pip row, so the two rows carry the same timestamps.
            cart_scad.data_upd = cart_pip.data_upd;

            cart_scad.time_last = cart_pip.data_upd;

            if (concessione.IdMedico != null)
                cart_scad.userid = concessione.IdMedico.IdStr;

            // The expiry date of the scadenze row is the authorisation end date of the pip row.
            cart_scad.data_scad = cart_pip.data_fine_autorizz;

            cart_scad.descr = "Piano/Registro ASL: " + concessione.Nome;


            return new KeyValuePair<cart_concessioni_pip, cart_scadenze>(cart_pip, cart_scad);
        }

        /// <summary>
        /// Saves all non-null plans. Each plan gives a pip row and an expiry row, both adjusted by
        /// LenghtChecker, and all rows go to SaveOnDb in one call. Returns false for a null list or
        /// when no rows were built. Returns true when SaveOnDb's result is at least
        /// concessioni.Count, so two plans need a result of 2 or more. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public Boolean Store(List<PianoTerapeutico> concessioni, Boolean forceInsert)
        {
            try
            {
                if (concessioni == null)
                {
                    return false;
                }

                Boolean esito = false;

                List<cart_concessioni_pip> cart_pip = new List<cart_concessioni_pip>();
                List<cart_scadenze> cart_scad = new List<cart_scadenze>();

                foreach (PianoTerapeutico objConcessione in concessioni)
                {
                    if (objConcessione != null)
                    {
                        KeyValuePair<cart_concessioni_pip, cart_scadenze> retCon = ConvertToCartConcessioniPip(objConcessione);

                        if (retCon.Key != null)
                        {
                            cart_concessioni_pip cc = LenghtChecker.GetInsertableObject<cart_concessioni_pip>(retCon.Key, false);

                            cart_scadenze cs = null;
                            if (retCon.Value != null)
                            {
                                cs = LenghtChecker.GetInsertableObject<cart_scadenze>(retCon.Value, false);
                                cart_scad.Add(cs);
                            }

                            cart_pip.Add(cc);
                        }

                    }
                }

                if (cart_pip.Count > 0)
                {
                    List<Object> lstObj = new List<object>();
                    // Both lists are passed in the same call, pip rows first and expiry rows
                    // second.
                    lstObj.Add(cart_pip);
                    lstObj.Add(cart_scad);

                    if (SaveOnDb(lstObj, forceInsert) >= concessioni.Count)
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

        /// <summary>
        /// Adds the plan's pip row and expiry row to dizDbModel, each under its own type, calling
        /// LenghtChecker with true as ConcessioniAdapter.GetDbModel does; nothing is saved here.
        /// </summary>
        public void GetDbModel(PianoTerapeutico objPiano, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            var rets = ConvertToCartConcessioniPip(objPiano);
            if (rets.Key != null)
            {
                cart_concessioni_pip cartCon = LenghtChecker.GetInsertableObject<cart_concessioni_pip>(rets.Key, true);
                AddToDictionary<cart_concessioni_pip>(dizDbModel, cartCon);
            }

            if (rets.Value != null)
            {
                cart_scadenze cartScad = LenghtChecker.GetInsertableObject<cart_scadenze>(rets.Value, true);
                AddToDictionary<cart_scadenze>(dizDbModel, cartScad);
            }
        }


        /// <summary>
        /// For each plan, deletes its pip row and its expiry row, and returns the sum of
        /// DeleteData's counts, or -1 for a null list. An error during conversion is logged and
        /// stops the conversion, but the rows gathered so far are still deleted.
        /// </summary>
        public int Delete(List<PianoTerapeutico> piani, IIdMw userId, bool inserisciInDelStory)
        {
            if (piani == null)
            {
                return -1;
            }
            int eseguiti = 0;

            List<cart_concessioni_pip> cart_pip = new List<cart_concessioni_pip>();
            List<cart_scadenze> cart_scad = new List<cart_scadenze>();

            try
            {
                foreach (PianoTerapeutico objConcessione in piani)
                {
                    if (objConcessione != null)
                    {
                        KeyValuePair<cart_concessioni_pip, cart_scadenze> retCon = ConvertToCartConcessioniPip(objConcessione);

                        if (retCon.Key != null)
                        {
                            cart_pip.Add(retCon.Key);
                        }

                        if (retCon.Value != null)
                        {
                            
                            cart_scad.Add(retCon.Value);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }


            // eseguo le DELETE sulle preallocate della concessione
            foreach (cart_concessioni_pip cart_cc in cart_pip)
            {
                // Each delete has its own try, so a failing row is logged and the rest are still
                // attempted.
                try
                {
                    List<Elvetia.SqlFilter.Criterion.ICriterion> listaCriteri = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(cart_cc.codice))
                    {
                        listaCriteri.Add(
                            Restrictions.Eq("codice", DbType.String, cart_cc.codice)
                            );
                    }

                    if (!String.IsNullOrEmpty(cart_cc.rowid))
                    {
                        listaCriteri.Add(
                            Restrictions.Eq("rowid", DbType.String, cart_cc.rowid)
                            );
                    }

                    // Both codice and rowid are needed, so a pip row that has only one of them is
                    // not deleted.
                    if (listaCriteri.Count > 1)
                    {
                        ICriterion predicate = Restrictions.And(listaCriteri.ToArray());
                        delstory delS = null;
                        // When inserisciInDelStory is set, a delstory record for the deleted row
                        // goes to DeleteData, and userId must then be non-null.
                        if (inserisciInDelStory)
                        {
                            delS = new delstory
                            {
                                codice = cart_cc.codice,
                                data_upd = DateTime.Now,
                                ds_id = GetDelStoryUniqueId(),
                                riga_id = cart_cc.rowid,
                                tabella = "cart_concessioni_pip",
                                userid = userId.IdStr
                            };
                            delS.time_last = delS.data_upd;
                        }

                        eseguiti += Storage.DeleteData<cart_concessioni_pip>(predicate, delS);

                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }



            // Expiry rows are deleted only after every pip row has been attempted.
            foreach (cart_scadenze cart_cs in cart_scad)
            {
                try
                {
                    List<Elvetia.SqlFilter.Criterion.ICriterion> listaCriteri = new List<ICriterion>();

                    if (!String.IsNullOrEmpty(cart_cs.codice))
                    {
                        listaCriteri.Add(
                            Restrictions.Eq("codice", DbType.String, cart_cs.codice)
                            );
                    }

                    if (!String.IsNullOrEmpty(cart_cs.rowid))
                    {
                        listaCriteri.Add(
                            Restrictions.Eq("rowid", DbType.String, cart_cs.rowid)
                            );
                    }

                    if (!String.IsNullOrEmpty(cart_cs.tabella))
                    {
                        listaCriteri.Add(
                            Restrictions.Eq("tabella", DbType.String, cart_cs.tabella)
                            );
                    }

                    // Any two of codice, rowid and tabella are enough here.
                    // ConvertToCartConcessioniPip always sets tabella to "R", so one of codice or
                    // rowid suffices: a plan without a patient id is still matched by rowid and
                    // tabella, while its pip row is skipped above.
                    if (listaCriteri.Count > 1)
                    {
                        ICriterion predicate = Restrictions.And(listaCriteri.ToArray());
                        delstory delS = null;
                        if (inserisciInDelStory)
                        {
                            delS = new delstory
                            {
                                codice = cart_cs.codice,
                                data_upd = DateTime.Now,
                                ds_id = GetDelStoryUniqueId(),
                                riga_id = cart_cs.rowid,
                                tabella = "cart_scadenze",
                                userid = userId.IdStr
                            };
                            delS.time_last = delS.data_upd;
                        }

                        eseguiti += Storage.DeleteData<cart_scadenze>(predicate, delS);

                    }
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }

            return eseguiti;
        }


    }
}
