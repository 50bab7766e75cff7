/*
 * Base class for adapters. The constructor builds one MilleDbStorage and one MilleModelLenght from
 * the connection parameters, and subclasses reach the database only through these two objects. It
 * also supplies unique delstory ids, a helper that groups rows by type for InsertAbstract, and the
 * single save call that subclasses use.
 */
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data;
using Utility;
using log4net;

namespace MilleBridge.Adapter.Abstract
{
    public abstract class AbstractAdapter : IDisposable
    {
        private DBConnectionParams backEnd;
        private MilleDbStorage _storage;
        protected DBConnectionParams BackEnd { get => backEnd; }
        protected MilleDbStorage Storage { get => _storage; }

        private MilleModelLenght _lenghtChecker;
        protected MilleModelLenght LenghtChecker { get => _lenghtChecker; set => _lenghtChecker = value; }

        public AbstractAdapter(DBConnectionParams BackEnd)
        {
            this.backEnd = BackEnd;
            this._storage = new MilleDbStorage(BackEnd);
            this._lenghtChecker = new MilleModelLenght(this._storage);
        }


        public void Dispose()
        {
           
        }

        /// <summary>
        /// Returns true when the id is still unused in delstory, or when the lookup
        /// returns null.
        /// </summary>
        private bool IsDelStoryIdFree(string id)
        {
            bool isFree = false;
            Elvetia.SqlFilter.Criterion.ICriterion cr = Elvetia.SqlFilter.Criterion.Restrictions.Eq("ds_id", DbType.String, id);
            List<delstory> delst_list = this._storage.LoadData<delstory>(cr);

            if (delst_list == null)
            {
                isFree = true;
            }
            else if (delst_list.Count == 0)
            {
                isFree = true;
            }
            return isFree;
        }

        /// <summary>
        /// Draws GUIDs until one has no matching delstory row. Each attempt costs one delstory
        /// query.
        /// </summary>
        protected string GetDelStoryUniqueId()
        {
            string id = MilleBridgeUtility.getGUid();
            while (!IsDelStoryIdFree(id))
            {
                id = MilleBridgeUtility.getGUid();
            }
            return id;
        }


        /// <summary>
        /// Groups rows by the compile-time type T. The first row of a type creates a List&lt;T&gt;,
        /// and later rows are appended to it. A null row is ignored, even when the dictionary is
        /// null. Because the key is T, a row passed as object would be filed under object, not its
        /// real type.
        /// </summary>
        protected void AddToDictionary<T>(Dictionary<Type, System.Collections.IList> dizDbModel, T dbModelList)
        {
            if (dbModelList != null)
            {
                if (dizDbModel == null)
                {
                    throw new Exception("Inizializzare il dizionario di dbModel prima di aggiungere una nuova riga");
                }
                else
                {
                    if (dizDbModel.ContainsKey(typeof(T)))
                    {
                        dizDbModel[typeof(T)].Add(dbModelList);
                    }
                    else
                    {
                        dizDbModel.Add(typeof(T), new List<T> { dbModelList });
                    }
                }
            }
        }

        /// <summary>
        /// Passes the list of row lists to SaveMillewinBeans, with a separate DateTime.Now for each
        /// timestamp, and returns its result unchanged. Callers treat any value above zero as
        /// success.
        /// </summary>
        protected int SaveOnDb(List<object> beansToStore, bool forceInsert)
        {
            return this._storage.SaveMillewinBeans(beansToStore, DateTime.Now, DateTime.Now, false, forceInsert, true);
        }
    }
}
