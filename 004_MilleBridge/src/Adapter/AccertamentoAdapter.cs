/*
 * Reads tab_acc rows through the inherited Storage and maps each one to an Accertamento with
 * MappaAccertamento. A lookup can select rows by a list of rowid values, by acc_descr, or by a
 * rowid prefix. The acc_descr search can be exact or partial, and case-sensitive or not. The
 * prefix search leaves out ids ending in XX. GetAccertamentoByID and the two-argument name search
 * only delegate to the fuller methods. Failures are logged and rethrown.
 */
using Beans;
using log4net;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using Utility;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;

namespace MilleBridge.Adapter
{
    public class AccertamentoAdapter : AbstractAdapter, IAccertamentoAdapter<Accertamento>
    {
        private static ILog logger = LogManager.GetLogger(typeof(AccertamentoAdapter));

        public AccertamentoAdapter(DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Metodo per ottenere un accertamento dato il suo ID
        /// </summary>
        /// <param name="idAccertamento">ID dell'accertamento da restituire</param>
        /// <returns></returns>
        public Accertamento GetAccertamentoByID(String idAccertamento)
        {
            Accertamento output = null;
            try
            {
                // A null or empty id returns null without a query. Otherwise the single id goes
                // through GetAccertamentoByIDS, and the first mapped row is returned, or null when
                // nothing matches.
                if (!String.IsNullOrEmpty(idAccertamento))
                {
                    List<Accertamento> risposta = GetAccertamentoByIDS(new List<string> { idAccertamento });
                    if (risposta != null
                        && risposta.Count > 0)
                    {
                        // If the store returns more than one row for this rowid, only the first is
                        // used.
                        return risposta[0];
                    }

                }


            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
            return output;
        }

        /// <summary>
        /// Get accertamenti definiti nella TAB_ACC
        /// </summary>
        /// <param name="accList"></param>
        /// <returns></returns>
        public List<Accertamento> GetAccertamentoByIDS(List<String> accList)
        {
            try
            {
                // Null or empty input returns null rather than an empty list. A query with no rows
                // also returns null, because output is created only when rows exist. The name and
                // prefix searches below return empty lists instead.
                if (accList == null || accList.Count <= 0)
                {
                    return null;
                }

                List<Accertamento> output = null;
                // The ids are copied into a List<object> to build an IN restriction on rowid, with
                // one value per id.
                List<object> param = new List<object>(accList.Count);
                foreach (String range in accList)
                {
                    param.Add(range);
                }

                ICriterion criteri = Restrictions.In("rowid", DbType.String, param);

                List<tab_acc> users = Storage.LoadData<tab_acc>(criteri);
                if (users.Count > 0)
                {
                    output = new List<Accertamento>(users.Count);
                    foreach (tab_acc ut in users)
                    {
                        output.Add(MappaAccertamento(ut));
                    }
                }
                return output;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Get accertamenti definiti nella TAB_ACC
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isNameExact"></param>
        /// <returns></returns>
        public  List<Accertamento> GetAccertamentoByName(String name, Boolean isNameExact)
        {
           // Uses case-sensitive matching.
           return GetAccertamentoByName(name, isNameExact, true);
        }

        /// <summary>
        /// Get accertamenti definiti nella TAB_ACC
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isNameExact"></param>
        /// <param name="caseSensitive"></param>
        /// <returns></returns>
        public List<Accertamento> GetAccertamentoByName(String name, Boolean isNameExact, Boolean caseSensitive)
        {
            List<Accertamento> res = new List<Accertamento>();
            try
            {
                // An empty or null name returns the empty list without querying.
                if (!String.IsNullOrEmpty(name))
                {
                    ICriterion criteri = null;
                    // Exact and case-sensitive compares acc_descr for equality. Exact and
                    // insensitive compares lower(acc_descr) with the lower-cased name. The partial
                    // cases wrap name in % and use Like or ILike.
                    if (isNameExact & caseSensitive)
                    {
                        criteri = Restrictions.Eq("acc_descr", DbType.String, name);
                    } else if (isNameExact && !caseSensitive)
                    {
                        criteri = Restrictions.Eq("lower(acc_descr)", DbType.String, name.ToLowerInvariant());
                    }
                    else if (!isNameExact & caseSensitive)
                    {
                        // name goes into the pattern unescaped, so any % or _ inside it acts as a
                        // LIKE wildcard.
                        criteri = Restrictions.Like("acc_descr", "%" + name + "%");
                    }
                    else if (!isNameExact && !caseSensitive)
                    {
                        criteri = Restrictions.ILike("acc_descr", "%" + name + "%");
                    }

                    List<tab_acc> users = Storage.LoadData<tab_acc>(criteri);
                    if (users.Count > 0)
                    {
                        foreach (tab_acc ut in users)
                        {
                            res.Add(MappaAccertamento(ut));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
            return res;
        }

        public List<Accertamento> GetAccertamentiNonTranscodificati(string prefissoRegione)
        {
            List<Accertamento> res = new List<Accertamento>();
            try
            {
                // An empty or null prefix returns the empty list without querying.
                if (!String.IsNullOrEmpty(prefissoRegione))
                {
                    // Keeps rowids that start with the prefix and do not end in XX. With prefix
                    // "08", "08123" is kept and "08123XX" is dropped.
                    ICriterion criteri = Restrictions.Like("rowid", $"{prefissoRegione}%")
                        .And(Restrictions.NotLike("rowid", "%XX"));

                    List<tab_acc> users = Storage.LoadData<tab_acc>(criteri);
                    if (users.Count > 0)
                    {
                        foreach (tab_acc ut in users)
                        {
                            res.Add(MappaAccertamento(ut));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
            return res;
        }

        /////METODI PRIVATI


        private Accertamento MappaAccertamento(tab_acc tacc)
        {
            try
            {
                // Format n2 gives two decimals with the current culture's group separator, so
                // 1234.5 becomes "1,234.50" under en-US. A null acc_euro leaves Prezzo null.
                Accertamento output = new Accertamento
                {
                    Id = tacc.rowid,
                    Nome = tacc.acc_descr,
                    CodiceAccertamentoNomenclatore = tacc.acc_nt_code,
                    Prezzo = tacc.acc_euro.HasValue ? tacc.acc_euro.Value.ToString("n2") : null,
                    FonteNomenclatore = tacc.acc_nt_fonte,
                    BrancaIniziale = tacc.acc_tipo
                };

                return output;

            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

    }
}
