/*
 * Looks up municipalities in the comu_diz table and returns them as ICity beans. Each query method
 * builds one or more Elvetia criteria on a single column group, loads the rows through the
 * inherited Storage and converts them with convertBean. The columns used are code1 for ISTAT code,
 * code7 for cadastral code, code2 for province and dbvdescr for name. Empty or null input returns
 * null or an empty list without running a query.
 */
using System;
using System.Collections.Generic;
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using Elvetia.SqlFilter.Criterion;
using System.Data;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter.Abstract;

namespace MilleBridge.Adapter
{
    public class ComuniAdapter : AbstractAdapter, IComuniAdapter<ICity>
    {
        public ComuniAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        /// <summary>
        /// Matches code1 and returns only the first row loaded, or null if nothing matches.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public ICity GetComuneFromCodiceIstat(string codice_istat)
        {
            try
            {
                ICity comune = null;
                if (!String.IsNullOrEmpty(codice_istat))
                {
                    ICriterion dettaglio = Restrictions.Eq("code1", DbType.String, codice_istat);
                
                    List<MilleBridge.DBModel.comu_diz> lstComu = Storage.LoadData<MilleBridge.DBModel.comu_diz>(dettaglio);
                    if (lstComu.Count > 0)
                    {
                        comune = convertBean(lstComu[0]);
                    }
                }
                return comune;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Matches code7 and returns the first row only, in the same way as the ISTAT lookup.
        /// </summary>
        public ICity GetComuneFromCodiceCatastale(string codice_catastale)
        {
            try
            {
                ICity comune = null;
                if (!String.IsNullOrEmpty(codice_catastale))
                {
                    ICriterion dettaglio = Restrictions.Eq("code7", DbType.String, codice_catastale);

                    List<MilleBridge.DBModel.comu_diz> lstComu = Storage.LoadData<MilleBridge.DBModel.comu_diz>(dettaglio);
                    if (lstComu.Count > 0)
                    {
                        comune = convertBean(lstComu[0]);
                    }
                }
                return comune;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public List<ICity> GetComuniFromDescrizione(string descrizione, bool isComplete)
        {
            // An empty tipo disables the type filter, so every kind of entry in comu_diz can
            // match.
            return GetComuniFromDescrizione(descrizione, isComplete, "");
        }

        /// <summary>
        /// With isComplete the name must match exactly, compared as upper(dbvdescr) against the
        /// upper-cased input. Otherwise an ILike pattern wrapped in % on both sides is used, so the
        /// input can appear anywhere in the name. For example "roma" becomes "%roma%". The name
        /// criterion is always present, so the And always gets at least one term.
        /// </summary>
        public List<ICity> GetComuniFromDescrizione(string descrizione, bool isComplete, string tipo)
        {
            try
            {
                List<ICity> comuni = new List<ICity>();
                if (!String.IsNullOrEmpty(descrizione))
                {
                    List<ICriterion> filtro = new List<ICriterion>();

                    if (isComplete)
                    {
                        filtro.Add(Restrictions.Eq("upper(dbvdescr)", DbType.String, descrizione.ToUpperInvariant()));
                    }
                    else
                    {
                        filtro.Add(Restrictions.ILike("dbvdescr", "%" + descrizione + "%"));
                    }

                    if (!string.IsNullOrEmpty(tipo))
                    {
                        filtro.Add(Restrictions.Eq("tipo", DbType.String, tipo));
                    }

                    ICriterion query = Restrictions.And(filtro.ToArray());
                    List<MilleBridge.DBModel.comu_diz> lstComu = Storage.LoadData<MilleBridge.DBModel.comu_diz>(query);
                    foreach (MilleBridge.DBModel.comu_diz item in lstComu)
                    {
                        comuni.Add(convertBean(item));
                    }
                }
                return comuni;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Only a code of exactly two characters is queried. Any other length returns an empty
        /// list. Every matching row is returned.
        /// </summary>
        public List<ICity> GetComuniFromProvincia(string codice_provincia)
        {
            try
            {
                List<ICity> comuni = new List<ICity>();
                if (!String.IsNullOrEmpty(codice_provincia) && codice_provincia.Length == 2)
                {
                    ICriterion dettaglio = Restrictions.Eq("code2", DbType.String, codice_provincia);

                    List<MilleBridge.DBModel.comu_diz> lstComu = Storage.LoadData<MilleBridge.DBModel.comu_diz>(dettaglio);
                    foreach (MilleBridge.DBModel.comu_diz item in lstComu)
                    {
                        comuni.Add(convertBean(item));
                    }
                }
                return comuni;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Copies the columns one to one. code6 becomes Cap and code4 becomes CodiceRegione.
        /// Exceptions are logged and rethrown.
        /// </summary>
        private ICity convertBean(MilleBridge.DBModel.comu_diz comume)
        {
            try
            {
                ICity comune = new Comune();
                comune.Nome = comume.dbvdescr;
                comune.CodiceCatastale = comume.code7;
                comune.CodiceIstat = comume.code1;
                comune.Provincia = comume.code2;
                comune.Cap = comume.code6;
                comune.CodiceRegione = comume.code4;

                return comune;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(ComuniAdapter));
    }
}
