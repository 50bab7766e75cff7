/*
 * Loads a patient's allergies from the problem tables and stores or deletes allergies through the
 * shared problem adapter logic. GetAllergieByPatient builds a filter on cart_pazpbl from the
 * optional patient, update date and depth flag, narrowed to codes from GetListaIcd9Allergie. For
 * each matching row it loads the cart_problemi detail rows with the same pb_code and codice, and
 * the inherited Mappa turns the pair into an Allergia. Store and Delete hand each item to the base
 * class's StoreAbstract and DeleteAbstract.
 */
using System;
using System.Collections.Generic;
using Beans;
using Beans.Interface;
using MilleBridge.DBModel;
using log4net;
using Elvetia.SqlFilter.Criterion;
using System.Data;
using MilleBridge.Adapter.Abstract;
using Utility;

namespace MilleBridge.Adapter
{
    public class AllergiaAdapter : AbstractProblemaAdapter, MilleBridge.Adapter.Interface.IAllergiaAdapter<Allergia>
    {
        public AllergiaAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Returns an empty list, with no query, when includiProblemi is false. Any exception is
        /// logged and rethrown.
        /// </summary>
        public List<Allergia> GetAllergieByPatient(string codicePaziente, DateTime? dataAggiornamento, bool soloEvidenze, bool includiProblemi)
        {
            try
            {
                List<Allergia> listaAllergie = new List<Allergia>();
                if (includiProblemi)
                {
                    #region Carica Allergie

                    List<ICriterion> lstCrit = new List<ICriterion>();
                    if (!String.IsNullOrEmpty(codicePaziente))
                    {
                        lstCrit.Add(Restrictions.Eq("codice", System.Data.DbType.String, codicePaziente));
                    }
                    if (dataAggiornamento.HasValue)
                    {
                        lstCrit.Add(Restrictions.Gt("data_upd", System.Data.DbType.DateTime, dataAggiornamento.Value));
                    }
                    if (soloEvidenze)
                    {
                        // Null depth is coalesced to an empty string, so rows without a profondita
                        // never match "I".
                        lstCrit.Add(Restrictions.Eq("coalesce( profondita, '' )", DbType.String, "I"));
                    }

                    ICriterion crit = null;
                    List<ICriterion> allergyList = new List<ICriterion>();

                    // Each code becomes a LIKE term on cp_code, ORed together. One code is used
                    // alone, and with no codes the allergy filter is left out completely.
                    foreach (string allergyCode in GetListaIcd9Allergie())
                    {
                        allergyList.Add(Restrictions.Like("cp_code", allergyCode));
                    }
                    if (allergyList.Count > 0)
                    {
                        if (allergyList.Count == 1)
                        {
                            crit = allergyList[0];
                        }
                        else
                        {
                            crit = Restrictions.Or(allergyList.ToArray());
                        }
                    }
                    if (crit != null)
                    {
                        lstCrit.Add(crit); // allergie
                    }

                    // criterio stays null when no filter applies at all, and it is passed to
                    // LoadData that way.
                    ICriterion criterio = null;
                    if (lstCrit.Count >= 1)
                    {
                        if (lstCrit.Count > 1)
                        {
                            criterio = Restrictions.And(lstCrit.ToArray());
                        }
                        else
                        {
                            criterio = lstCrit[0];
                        }
                    }

                    List<cart_pazpbl> lstPazPbl = Storage.LoadData<cart_pazpbl>(criterio);

                    if (lstPazPbl.Count > 0)
                    {
                        foreach (cart_pazpbl pazprob in lstPazPbl)
                        {
                            // The detail rows are matched on both the problem code and the patient
                            // code of the current cart_pazpbl row.
                            ICriterion dettaglio = Restrictions.And(Restrictions.Eq("pb_code", DbType.String, pazprob.pb_code),
                                                                    Restrictions.Eq("codice", DbType.String, pazprob.codice));

                            List<cart_problemi> lstProblemi = Storage.LoadData<cart_problemi>(dettaglio);

                            Allergia alg = new Allergia(TipoCodice.Interno);
                            // Mappa can return something other than an Allergia, or null, and such
                            // results are skipped.
                            Allergia allergia = Mappa(pazprob, lstProblemi, alg) as Allergia;
                            if (allergia != null)
                            {
                                listaAllergie.Add(allergia);
                            }
                        }

                    }

                    #endregion
                }
                return listaAllergie;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public bool Store(List<Allergia> problemi, bool forceInsert)
        {
            bool toRet = true;
            foreach (Allergia problem in problemi)
            {
                // Because && short-circuits, once one StoreAbstract call returns false the
                // remaining items are not passed to StoreAbstract at all, and the result stays
                // false.
                toRet = toRet && StoreAbstract(problem, forceInsert);
            }
            return toRet;
        }

        public int Delete(List<Allergia> allergie, IIdMw userId, bool inserisciInDelStory)
        {
            // List<Allergia> cannot be passed where List<IProblemaPrescritto> is expected, so the
            // items are copied into a list of the interface type.
            List<Beans.Interface.IProblemaPrescritto> aP = new List<Beans.Interface.IProblemaPrescritto>();
            foreach (Allergia item in allergie)
            {
                aP.Add(item);
            }

            return DeleteAbstract(aP, userId, inserisciInDelStory);
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(AllergiaAdapter));
    }
}
