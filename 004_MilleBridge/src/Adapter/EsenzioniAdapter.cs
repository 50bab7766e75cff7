/*
 * Looks up exemption records (mot_ese) through the inherited Storage. A lookup can search by
 * internal code, by regional number or by name, or list every row that has a regional number. Each
 * row becomes an EsenzioneBase through one shared mapper. Lookups return an empty list, not null,
 * when the search text is null or empty or nothing matches, and any exception is logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Beans;
using log4net;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Adapter per richiedere le esenzioni
    /// </summary>
    public class EsenzioniAdapter : AbstractAdapter, IEsenzioniAdapter<IEsenzioneBase>
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(EsenzioniAdapter));

        #region Constructor

        public EsenzioniAdapter(DBConnectionParams BackEnd)
            : base(BackEnd)
        {
        }

        #endregion

        #region IEsenzioniAdapter<IEsenzioneBase> Members


        /// <summary>
        /// Exact match on cod_ese, the internal key that is copied into EsenzioneBase.Codice.
        /// </summary>
        public List<IEsenzioneBase> GetEsenzioneFromCodice(string codice)
        {
            try
            {
                List<IEsenzioneBase> esenzioni = new List<IEsenzioneBase>();
                // serve al paziente per discriminare l'esenzione progr. da quella ordinaria
                if (!String.IsNullOrEmpty(codice))
                {
                    ICriterion criterio = Restrictions.Eq("cod_ese", DbType.String, codice);
                    IList<mot_ese> list = Storage.LoadData<mot_ese>(criterio);
                    if (list.Count > 0)
                    {
                        foreach (mot_ese me in list)
                        {
                            esenzioni.Add(convertModelToBean(me));
                        }
                    }
                }
                return esenzioni;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Exact match on decr_min, the column mapped to Numero; every matching row is returned.
        /// </summary>
        public List<IEsenzioneBase> GetEsenzioneFromRegionale(string codiceRegionale)
        {
            try
            {
                List<IEsenzioneBase> esenzioni = new List<IEsenzioneBase>();
                // serve al paziente per discriminare l'esenzione progr. da quella ordinaria
                if (!String.IsNullOrEmpty(codiceRegionale))
                {
                    ICriterion criterio = Restrictions.Eq("decr_min", DbType.String, codiceRegionale);
                    IList<mot_ese> list = Storage.LoadData<mot_ese>(criterio);
                    if (list.Count > 0)
                    {
                        foreach (mot_ese me in list)
                        {
                            esenzioni.Add(convertModelToBean(me));
                        }
                    }
                }
                return esenzioni;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Searches by name. With isComplete, the whole name must match, and case is ignored
        /// because both sides are upper-cased. Otherwise the text is wrapped in % so it may appear
        /// anywhere in motese; for example, "card" builds the pattern "%card%".
        /// </summary>
        public List<IEsenzioneBase> GetEsenzioneFromDescrizione(string descrizione, bool isComplete)
        {
            try
            {
                List<IEsenzioneBase> esenzioni = new List<IEsenzioneBase>();
                if (!String.IsNullOrEmpty(descrizione))
                {
                    ICriterion criterio = null;
                    // in caso di descrizione completa, utilizzo l'equals
                    if (isComplete)
                    {
                        criterio = Restrictions.Eq("upper(motese)", DbType.String, descrizione.ToUpperInvariant());
                    }
                    else
                    {
                        criterio = Restrictions.ILike("motese", "%" + descrizione + "%");
                    }

                    //caricamento
                    IList<mot_ese> list = Storage.LoadData<mot_ese>(criterio);
                    if (list.Count > 0)
                    {
                        foreach (mot_ese me in list)
                        {
                            esenzioni.Add(convertModelToBean(me));
                        }
                    }
                }
                return esenzioni;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Copies four columns into an EsenzioneBase: cod_ese to Codice, motese to Nome, sigla_si
        /// to Sigla and decr_min to Numero.
        /// </summary>
        private IEsenzioneBase convertModelToBean(mot_ese mot_ese)
        {
            try
            {
                EsenzioneBase esenzione = new EsenzioneBase();

                //Mapping
                esenzione.Codice = mot_ese.cod_ese;    //questo rappresenta la chiave "interna"

                esenzione.Nome = mot_ese.motese;
                esenzione.Sigla = mot_ese.sigla_si;
                esenzione.Numero = mot_ese.decr_min;

                return esenzione;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }


        /// <summary>
        /// Lists the exemption catalogue: only rows whose decr_min is neither null nor empty, so
        /// entries without a regional number are left out.
        /// </summary>
        public List<IEsenzioneBase> GetAnagraficaEsenzioni()
        {
            List<IEsenzioneBase> esenzioni = new List<IEsenzioneBase>();
            try
            {               
                ICriterion criterio = Restrictions.IsNotNull("decr_min").And(
                    Restrictions.NotEq("decr_min", DbType.String, ""));

                IList<mot_ese> meList = Storage.LoadData<mot_ese>(criterio);
                if (meList.Count > 0)
                {
                    foreach (mot_ese me in meList)
                    {                      
                        esenzioni.Add(convertModelToBean(me));
                    }
                }
                return esenzioni;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }

        }

        #endregion
    }
}
