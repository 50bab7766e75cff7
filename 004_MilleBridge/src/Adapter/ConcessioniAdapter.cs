/*
 * Reads and writes concessione records stored as cart_concessioni_pip rows, using the query, save
 * and delete helpers of AbstractConcessioneAdapter. Reads build an ICriterion filter and pass it
 * to the base GetConcessioni, then cast each result with converter. The base class can call the
 * CompleteAbstractObject override, which attaches the linked PrestIncentBase from a
 * PrestIncentAdapter. Writes go the other way: Mappa turns a Concessione into a row, incent_code
 * is taken from Ppip.Id, LenghtChecker adjusts the row and SaveOnDb stores it. GetDbModel and
 * Insert split that path in two, collecting rows in a type-keyed dictionary first and saving them
 * later.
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
    public class ConcessioniAdapter : AbstractConcessioneAdapter<Concessione>, IConcessioniAdapter<Concessione>
    {
        /// <summary>
        /// Loads the PrestIncentBase attached to each concessione that is read; the constructor
        /// creates it over the same connection parameters.
        /// </summary>
        private IPrestIncentAdapter<PrestIncentBase> ppipAdapter;

        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ConcessioniAdapter));

        public ConcessioniAdapter(DBConnectionParams BackEnd)
            : base(BackEnd)
        {
            ppipAdapter = new PrestIncentAdapter(BackEnd);
        }


        /// <summary>
        /// Returns the single concessione that matches both row id and patient code. It returns
        /// null when either argument is null or empty, or when the query gives zero rows or
        /// several. Unlike GetConcessioniByPatient, no incent_code prefix filter is applied here.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public Concessione GetConcessioneByID(String idConcessione, String codicePaziente)
        {
            try
            {
                Concessione concessione = null;
                if (!String.IsNullOrEmpty(idConcessione)
                    && !String.IsNullOrEmpty(codicePaziente))
                {
                    ICriterion crit = Restrictions.And(
                        Restrictions.Eq("rowid", DbType.String, idConcessione),
                        Restrictions.Eq("codice", DbType.String, codicePaziente)
                        );

                    // ConvertAll applies converter, which is an "as" cast, so any result that is
                    // not a Concessione becomes a null entry in the list.
                    List<Concessione> listaConcessioni = GetConcessioni(crit).ConvertAll<Concessione>(converter);

                    if (listaConcessioni != null && listaConcessioni.Count == 1)
                        concessione = listaConcessioni[0];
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
        /// The "as" cast gives null instead of throwing when the base object is another
        /// AbstractAutorizzazione subtype.
        /// </summary>
        protected override Concessione converter(AbstractAutorizzazione input)
        {
            return input as Concessione;
        }


        /// <summary>
        /// Attaches the prestazione incentivante found by codice. When none is found, a stub
        /// PrestIncentBase whose Id is codice is set instead. Ppip is therefore never null
        /// afterwards, and ConvertToCartConcessioniPip can read Ppip.Id when the object is written
        /// back.
        /// </summary>
        protected override void CompleteAbstractObject(string codice, AbstractAutorizzazione abAuth)
        {
            Concessione concessione = (Concessione)Convert.ChangeType(abAuth, typeof(Concessione));
            concessione.Ppip = ppipAdapter.GetPrestazioneIncentivanteByID(codice);
            //assegno cmq l'id per evitare l'eccezione su null
            if(concessione.Ppip==null)
            {
                concessione.Ppip=new PrestIncentBase();
                concessione.Ppip.Id=codice;
            }
        }


        /// <summary>
        /// A null patient code means no patient filter, so this returns the concessioni of every
        /// patient.
        /// </summary>
        public List<Concessione> GetConcessioni(DateTime? dataAggiornamento)
        {
            return GetConcessioniByPatient(null, dataAggiornamento);
        }

        /// <summary>
        /// Builds an AND of filters. incent_code must not start with F or REG in every case; a
        /// patient code and a strictly later data_upd are added when given. For example, patient
        /// "P1" with no date gives three criteria ANDed together, and with neither argument the two
        /// NotLike criteria still apply. Exceptions are logged and rethrown.
        /// </summary>
        public List<Concessione> GetConcessioniByPatient(String codicePaziente, DateTime? dataAggiornamento)
        {
            try
            {
                List<Concessione> listaConcessioni = new List<Concessione>();

                List<Elvetia.SqlFilter.Criterion.ICriterion> listaCriteri = new List<ICriterion>();
                // PianiTerapeuticiAdapter writes and reads the rows whose incent_code starts with
                // F, so this exclusion keeps the two adapters from returning the same rows.
                listaCriteri.Add(
                        Restrictions.NotLike("incent_code", "F%")
                        );

                listaCriteri.Add(
                        Restrictions.NotLike("incent_code", "REG%")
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


                // Two criteria are always added above, so the And branch is the one taken here.
                // The single-criterion and null paths only matter if those fixed filters change.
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

                return GetConcessioni(crit).ConvertAll<Concessione>(converter);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Requires a non-null Ppip, because Ppip.Id becomes the row's incent_code; objects read
        /// through this adapter get one from CompleteAbstractObject.
        /// </summary>
        private cart_concessioni_pip ConvertToCartConcessioniPip(Concessione concessione)
        {
            cart_concessioni_pip cart_pip = Mappa(concessione);
            cart_pip.incent_code = concessione.Ppip.Id;
            return cart_pip;
        }

        /// <summary>
        /// Converts each non-null concessione to a row and saves all rows in one SaveOnDb call.
        /// Returns false for a null list or when no row was built. Returns true only when
        /// SaveOnDb's result equals concessioni.Count, null entries included: with three items, one
        /// of them null, a result of 2 gives false. Exceptions are logged and rethrown.
        /// </summary>
        public Boolean Store(List<Concessione> concessioni, Boolean forceInsert)
        {
            try
            {
                if (concessioni == null)
                {
                    return false;
                }

                Boolean esito = false;

                List<cart_concessioni_pip> cart_pip = new List<cart_concessioni_pip>();

                foreach (Concessione objConcessione in concessioni)
                {
                    if (objConcessione != null)
                    {
                        cart_concessioni_pip cartCon = ConvertToCartConcessioniPip(objConcessione);
                        cartCon = LenghtChecker.GetInsertableObject<cart_concessioni_pip>(cartCon, false);

                        cart_pip.Add(cartCon);
                    }
                }

                if (cart_pip.Count > 0)
                {
                    List<Object> lstObj = new List<object>();
                    lstObj.Add(cart_pip);

                    if (SaveOnDb(lstObj, forceInsert) == concessioni.Count)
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
        /// Adds the row for one concessione to dizDbModel, keyed by its type, without touching the
        /// database; Insert saves it later. Unlike ConvertToCartConcessioniPip, this tolerates a
        /// null Ppip and leaves incent_code as Mappa set it.
        /// </summary>
        public void GetDbModel(Concessione objConcessione, Dictionary<Type, System.Collections.IList> dizDbModel)
        {
            cart_concessioni_pip cartCon = Mappa(objConcessione);
            if (cartCon != null)
            {
                if (objConcessione.Ppip != null)
                {
                    cartCon.incent_code = objConcessione.Ppip.Id;
                }

                cartCon = LenghtChecker.GetInsertableObject<cart_concessioni_pip>(cartCon, true);

                AddToDictionary<cart_concessioni_pip>(dizDbModel, cartCon);
            }

        }

        /// <summary>
        /// Deletes the rows of the given concessioni and returns the sum of Storage.DeleteData's
        /// counts, or -1 for a null list. A failure while converting stops the conversion, but the
        /// rows built so far are still deleted.
        /// </summary>
        public int Delete(List<Concessione> concessioni, IIdMw userId, bool inserisciInDelStory)
        {
            if (concessioni == null)
            {
                return -1;
            }
            int eseguiti = 0;

            List<cart_concessioni_pip> cart_pip = new List<cart_concessioni_pip>();

            try
            {
                foreach (Concessione objConcessione in concessioni)
                {
                    if (objConcessione != null)
                    {
                        cart_concessioni_pip cartCon = ConvertToCartConcessioniPip(objConcessione);
                        if (cartCon != null)
                        {
                            cart_pip.Add(cartCon);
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
                // Each row's delete has its own try, so one failing delete is logged and the loop
                // goes on with the next row.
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

                    // Both codice and rowid must be present, and a row missing either is skipped,
                    // so the filter never matches by patient alone or by row id alone.
                    if (listaCriteri.Count > 1)
                    {
                        ICriterion predicate = Restrictions.And(listaCriteri.ToArray());
                        delstory delS = null;
                        // When requested, a delstory record naming the table, row, patient and
                        // user is passed with the delete. userId must then be non-null, because
                        // IdStr is read from it.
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

            return eseguiti;
        }

        /// <summary>
        /// Saves only the cart_concessioni_pip list found in dizDbModel and leaves any other types
        /// in it alone. Returns true when SaveOnDb reports more than zero. Exceptions are logged
        /// and give false instead of being rethrown.
        /// </summary>
        public Boolean Insert(Dictionary<Type, System.Collections.IList> dizDbModel, Boolean forceInsert)
        {
            Boolean esito = false;
            List<Object> lstObj = null;
            try
            {
                lstObj = new List<object>();

                if (dizDbModel.ContainsKey(typeof(cart_concessioni_pip)))
                {
                    lstObj.Add(dizDbModel[typeof(cart_concessioni_pip)]);
                }

                if (lstObj.Count>0)
                {
                    if (SaveOnDb(lstObj, forceInsert) > 0)
                    {
                        esito = true;
                    }
                }
                
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return esito;
        }



    }
}
