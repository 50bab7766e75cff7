/*
 * Looks up incentive-service entries stored as tab_inc rows, either by rowid or by description,
 * and maps each one to a PrestIncentBase. Both lookups build one criterion, load rows through
 * Storage.LoadData and convert them with MappaPrestazione. Errors are logged and rethrown.
 */
using Beans;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;

namespace MilleBridge.Adapter
{
    public class PrestIncentAdapter : AbstractAdapter, IPrestIncentAdapter<PrestIncentBase>
    {
        public PrestIncentAdapter(Utility.DBConnectionParams BackEnd) : base(BackEnd)
        {
        }

        public PrestIncentBase GetPrestazioneIncentivanteByID(string idPpip)
        {
            try
            {
                PrestIncentBase prestIncentivante = null;
                // An empty id returns null without querying. When several rows match, only the
                // first one is mapped.
                if (!string.IsNullOrEmpty(idPpip))
                {
                    ICriterion criterion = Elvetia.SqlFilter.Criterion.Restrictions.Eq("rowid", System.Data.DbType.String, idPpip);

                    List<tab_inc> lPrestIncent = Storage.LoadData<tab_inc>(criterion);
                    if (lPrestIncent.Count > 0)
                    {
                        prestIncentivante = MappaPrestazione(lPrestIncent[0]);
                    }
                }
                return prestIncentivante;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        public List<PrestIncentBase> GetPrestazioneIncentivanteByName(string name, bool isNameExact)
        {
            try
            {
                List<PrestIncentBase> prestIncentivanti = new List<PrestIncentBase>();
                // An empty name returns an empty list, not null.
                if (!string.IsNullOrEmpty(name))
                {
                    ICriterion criterion = null;
                    // Exact mode tests descriz for equality. Otherwise ILike matches the name
                    // anywhere in descriz regardless of case, so "visit" also finds "Home Visit".
                    if (isNameExact)
                    {
                        criterion = Elvetia.SqlFilter.Criterion.Restrictions.Eq("descriz", System.Data.DbType.String, name);

                    }
                    else
                    {
                        criterion =
                            Elvetia.SqlFilter.Criterion.Restrictions.ILike("descriz", "%" + name + "%");
                    }

                    List<tab_inc> lPrestIncent = Storage.LoadData<tab_inc>(criterion);
                    if (lPrestIncent.Count > 0)
                    {
                        foreach (tab_inc ti in lPrestIncent)
                        {
                            prestIncentivanti.Add(MappaPrestazione(ti));
                        }
                    }
                }
                return prestIncentivanti;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        private PrestIncentBase MappaPrestazione(tab_inc ti)
        {
            try
            {
                // Copies rowid, tipo, descriz and euro unchanged into Id, Tipo, Nome and Prezzo.
                return new PrestIncentBase
                {
                    Id = ti.rowid,
                    Tipo = ti.tipo,
                    Nome = ti.descriz,
                    Prezzo = ti.euro

                };
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }
        }

        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(PrestIncentAdapter));
    }
}
