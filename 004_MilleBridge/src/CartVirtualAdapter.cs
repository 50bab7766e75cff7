/*
 * Loads cart_virtual rows through a MilleDbStorage passed in by the caller, building an equality
 * filter from whichever arguments are supplied. Each non-empty argument adds one Eq criterion, and
 * all criteria are joined with AND. For example, passing only codicePaziente and item_id filters
 * on the codice and item_id columns alone.
 */
using System;
using System.Collections.Generic;


using System.Data;
using log4net;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using Utility;
using MilleBridge;

namespace MilleBridge
{
    public class CartVirtualAdapter
    {
        private static ILog logger = LogManager.GetLogger(typeof(CartVirtualAdapter));

        private DBConnectionParams _backEnd;
        
        public CartVirtualAdapter(DBConnectionParams _cnnDestParameters)
        {
            _backEnd = _cnnDestParameters;
        }

        public List<cart_virtual> GetValoreFromId(MilleDbStorage storage, string virtual_id, string item_id, string codicePaziente, string virtual_sub_id, string valore)
        {
            List<cart_virtual> cart = null;
            // Any exception is logged and swallowed, so the caller receives null on failure
            // instead of the list LoadData returns on success.
            try
            {
                List<ICriterion> and = new List<ICriterion>();
                if (!string.IsNullOrEmpty(codicePaziente))
                {
                    // Null and empty strings both mean no filter on that column. The patient code
                    // is matched against the codice column.
                    and.Add(Restrictions.Eq("codice", DbType.String, codicePaziente));
                }

                if (!string.IsNullOrEmpty(virtual_id))
                {
                    and.Add(Restrictions.Eq("virtual_id", DbType.String, virtual_id));
                }
                if (!string.IsNullOrEmpty(item_id))
                {
                    and.Add(Restrictions.Eq("item_id", DbType.String, item_id));
                }

                if (!string.IsNullOrEmpty(virtual_sub_id))
                {
                    and.Add(Restrictions.Eq("virtual_sub_id", DbType.String, virtual_sub_id));
                }

                if (!string.IsNullOrEmpty(valore))
                {
                    and.Add(Restrictions.Eq("valore", DbType.String, valore));
                }
                
                // Every collected criterion is combined into a single AND condition that is passed
                // to LoadData.
                ICriterion where = Restrictions.And(and.ToArray());               
                cart = storage.LoadData<cart_virtual>(where, null);
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return cart;
        }
    }
}
