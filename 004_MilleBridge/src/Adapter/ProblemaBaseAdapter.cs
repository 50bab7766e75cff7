/*
 * Searches problem records stored as cprobl rows by code, by description or by original
 * description, and converts each match to a ProblemaBase through GetProblema. Each search builds
 * an ICriterion from its arguments, loads rows with Storage.LoadData and maps them in the order
 * they were loaded. An empty search string returns an empty list without querying. The shorter
 * overloads only fill in default flags and call the full version. Errors are logged and rethrown.
 */
using Beans;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Data;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Adapter dei problemi
    /// </summary>
    public class ProblemaBaseAdapter : AbstractAdapter, IProblemaAdapter<ProblemaBase>
    {

        public ProblemaBaseAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        { }


        public List<ProblemaBase> GetProblemByICD9(string codeICD9)
        {
            try
            {
                List<ProblemaBase> listProblem = new List<ProblemaBase>();
                List<ICriterion> lParCriteria = new List<ICriterion>();
                if (!string.IsNullOrEmpty(codeICD9))
                {
                    // Matches cp_code exactly and, unlike GetProblemByICD9generico, also restricts
                    // cp_mar to "04" or "05".
                    lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("cp_code", System.Data.DbType.String, codeICD9));

                    List<Object> lParamValues = new List<object>();
                    lParamValues.Add("04");
                    lParamValues.Add("05");
                    lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.In("cp_mar", System.Data.DbType.String, lParamValues));

                    ICriterion criterion = Elvetia.SqlFilter.Criterion.Restrictions.And(lParCriteria.ToArray());


                    List<cprobl> lProblemi = Storage.LoadData<cprobl>(criterion);
                    if (lProblemi != null)
                    {
                        foreach (cprobl prob in lProblemi)
                        {
                            listProblem.Add(GetProblema(prob));
                        }
                    }
                }
                return listProblem;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public List<ProblemaBase> GetProblemByICD9generico(string codeICD9)
        {
            // Defaults to a substring match.
            return GetProblemByICD9generico(codeICD9, false);
        }

        /// <summary>
        /// legge la descrizione e altre varie dal codice ICD9 del problema... (Sub o no)
        /// </summary>
        /// <param name="codeICD9"></param>
        /// <param name="isExact"></param>
        /// <returns>lista dei problemi trovati</returns>
        public List<ProblemaBase> GetProblemByICD9generico(string codeICD9, bool isExact)
        {
            try
            {
                List<ProblemaBase> lProblemi = new List<ProblemaBase>();
                if (!string.IsNullOrEmpty(codeICD9))
                {
                    // The substring LIKE is built first and replaced when isExact is set. The
                    // exact form upper-cases both sides, so "v45" matches a stored "V45" but not
                    // "V45.1".
                    ICriterion criterion = Elvetia.SqlFilter.Criterion.Restrictions.Like("cp_code", "%" + codeICD9 + "%");
                    if (isExact)
                    {
                        criterion = Elvetia.SqlFilter.Criterion.Restrictions.Eq("upper(cp_code)", DbType.String, codeICD9.ToUpperInvariant());
                    }

                    List<cprobl> lProblemTemp = Storage.LoadData<cprobl>(criterion);

                    foreach (cprobl problTemp in lProblemTemp)
                    {
                        lProblemi.Add(GetProblema(problTemp));
                    }
                }
                return lProblemi;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// cerca i problemi per descrizione
        /// </summary>
        /// <param name="name"></param>
        /// <returns>lista dei problemi trovati</returns>
        public List<ProblemaBase> GetProblemByName(string name, bool isNameExact, bool soloPrescrivibile)
        {
            // Calls the full overload with case-insensitive matching.
            return GetProblemByName(name, isNameExact, false, soloPrescrivibile);
        }

        /// <summary>
        /// cerca i problemi per descrizione
        /// </summary>
        /// <param name="name"></param>
        /// <returns>lista dei problemi trovati</returns>
        public List<ProblemaBase> GetProblemByName(string name, bool isNameExact, bool caseSensitive, bool soloPrescrivibile)
        {
            try
            {
                List<ProblemaBase> lProblemi = new List<ProblemaBase>();
                List<ICriterion> lParCriteria = new List<ICriterion>();
                if (!string.IsNullOrEmpty(name))
                {
                    // The four branches cover every combination of the two flags, so exactly one
                    // description criterion is added. Example: "Diab" with neither flag set
                    // becomes ILike '%Diab%'. With isNameExact but not caseSensitive, both sides
                    // are lowered before the equality test.
                    if (isNameExact & caseSensitive)
                    {
                        lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("cp_descr", System.Data.DbType.String,name));
                    }
                    else if (isNameExact && !caseSensitive)
                    {
                        lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("lower(cp_descr)", System.Data.DbType.String, name.ToLowerInvariant()));
                    }
                    else if (!isNameExact & caseSensitive)
                    {
                        lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.Like("cp_descr", "%" + name + "%"));
                    }
                    else if (!isNameExact && !caseSensitive)
                    {
                        lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.ILike("cp_descr", "%" + name + "%"));
                    }

                    // Adds the same cp_mar restriction to "04" or "05" that GetProblemByICD9 uses.
                    if (soloPrescrivibile)
                    {
                        List<Object> lParamValues = new List<object>();
                        lParamValues.Add("04");
                        lParamValues.Add("05");
                        lParCriteria.Add(Elvetia.SqlFilter.Criterion.Restrictions.In("cp_mar", System.Data.DbType.String, lParamValues));

                    }
                    // And is built from one criterion or two; with one, it just wraps that
                    // criterion.
                    ICriterion criterion = Elvetia.SqlFilter.Criterion.Restrictions.And(lParCriteria.ToArray());


                    //Carico questo in una lista
                    List<cprobl> lProblemTemp = Storage.LoadData<cprobl>(criterion);

                    if (lProblemTemp != null)
                    {
                        foreach (cprobl problTemp in lProblemTemp)
                        {
                            lProblemi.Add(GetProblema(problTemp));
                        }
                    }
                }
                return lProblemi;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// cerca i problemi per descrizione originale
        /// </summary>
        /// <param name="name"></param>
        /// <returns>lista dei problemi trovati</returns>
        public List<ProblemaBase> GetProblemByOriginalName(string name, bool isNameExact)
        {
            try
            {
                List<ProblemaBase> lProblemi = new List<ProblemaBase>();
                ICriterion criterion = null;
                if (!string.IsNullOrEmpty(name))
                {
                    // This search has only two modes, equality on cp_orig or a LIKE substring
                    // match, and no case option.
                    if (isNameExact)
                    {
                        criterion = Elvetia.SqlFilter.Criterion.Restrictions.Eq("cp_orig", System.Data.DbType.String, name);
                    }
                    else
                    {
                        criterion = Elvetia.SqlFilter.Criterion.Restrictions.Like("cp_orig", "%" + name + "%");
                    }

                    List<cprobl> lProblemTemp = Storage.LoadData<cprobl>(criterion);
                    if (lProblemTemp != null)
                    {
                        foreach (cprobl problTemp in lProblemTemp)
                        {
                            lProblemi.Add(GetProblema(problTemp));
                        }
                    }
                }
                return lProblemi;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        private ProblemaBase GetProblema(cprobl cproblema)
        {
            try
            {
                // Copies five columns as they are. Livello receives cp_mar, the same column that
                // the prescribable filter tests.
                ProblemaBase problemaBase = new ProblemaBase
                {
                    Icd9 = cproblema.cp_code,
                    Icd9_sub = cproblema.cp_cod2,
                    Id = cproblema.rowid,
                    Descrizione = cproblema.cp_descr,
                    Livello = cproblema.cp_mar 
                };
                return problemaBase;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }


        }

        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ProblemaBaseAdapter));
    }
}
