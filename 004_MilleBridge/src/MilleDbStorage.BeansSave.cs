/*
 * Writes in-memory bean objects into database tables through ADO.NET, keeping each save path's
 * writes in one transaction on one connection. Bean lists arrive either grouped per type by
 * GetMillewinBeans or parsed from JSON by StreamToBeans. SaveMillewinBeans and its code-replacing
 * variant turn each list into DataRows through CastBeanToStore. InsertMillewinDataRows then opens
 * the transaction, and ProcessDataRow runs a per-table insert or a timestamp-guarded update for
 * each row. SaveBeans takes a separate route through PrepareBeans and InsertDataRows, while
 * InsertUpdaterObjects loads a whole table into a DataSet and applies I, U and D operation codes
 * through a DbDataAdapter. Failures are recorded in _last_error, and the Millewin paths report
 * them as a return of -1.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using log4net;
using System.Data.Common;
using Npgsql;
using System.Diagnostics;

namespace MilleBridge
{
    /// <summary>
    /// Class for manage database structure and stored data
    /// </summary>
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        #region demoDataSave

        /// <summary>
        /// Riceve una lista di oggetti da inserire, verifica se devono essere cancellati prima tutti i record della tabella, poi li inserisce nella tabella, inoltre controlla se il bean inserito implementa l'interfaccia IUpdater e cerca l'eventuale record da aggiornare, se non lo trova effettua una inserimento, in fine controlla se presente almeno una variabile da prendere come parametro del comando sql di delete per cancellare il/i record(s) identificato/i dal parametro.
        /// </summary>
        /// <param name="dataList"></param>
        /// <param name="mustDeleteAll">false: (default) esegue l'inserimento dei dati se presenti nella lista, true: prima di effettuare l'inserimento prova a cancellare tutti i record della tabella</param>
        /// <param name="whereCondition">filtro di cancellazione</param>
        /// <returns></returns>
        private int InsertUpdaterObjects(List<Object> dataList, bool mustDeleteAll, string whereCondition)
        {
            // retVal adds up the row counts returned by every adapter.Update call. Null or empty
            // input returns 0 before any connection is opened.
            int retVal = 0;
            if (dataList == null || dataList.Count <= 0)
                return retVal;

            using (DbConnection conn = CreateConnection())
            {
                // The optional DELETE, the load and every flush share this one transaction, so a
                // failure at any point also rolls back the delete.
                using (DbTransaction Trans = conn.BeginTransaction())
                {
                    // The timer is declared outside the try so the finally block can dispose it
                    // whether the flush succeeds or throws.
                    System.Threading.Timer timer = null;
                    try
                    {
                        using (DbDataAdapter adapter = CreateDataAdapter())
                        {
                            using (DbCommandBuilder cb = CreateCommandBuilder())
                            {
                                cb.DataAdapter = adapter;
                                // SetAllValues makes the generated UPDATE write every column, not
                                // only the ones whose values changed.
                                cb.SetAllValues = true;

                                // The table name and the property descriptors come from an
                                // instance of the first item's base type. Every item is therefore
                                // expected to derive from the same table bean class, whose name
                                // must match the table.
                                Object parent = GetParentByReflection(dataList[0]);
                                
                                // Descriptors are looked up below by column name, so each table
                                // column needs a bean property with exactly the same name. A
                                // missing name makes the lookup return null, and that item's
                                // processing throws.
                                System.ComponentModel.PropertyDescriptorCollection properties = System.ComponentModel.TypeDescriptor.GetProperties(parent.GetType());
                                string classname = parent.GetType().Name;

                                DataSet ds = new DataSet();
                           
                                using (DbCommand cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = Trans;
                                    cmd.CommandText = "Select * from " + classname;
                                    // This SELECT feeds FillSchema, the full data load and the
                                    // command builder, which derives its insert, update and delete
                                    // statements from it.
                                    adapter.SelectCommand = cmd;

                                    // FillSchema copies the table's primary key into the
                                    // DataTable, which Rows.Find below relies on.
                                    // DataRowCollection.Find throws when the table has no primary
                                    // key.
                                    adapter.FillSchema(ds, SchemaType.Source);                                    

                                    logger.Debug("Fill schema for table " + classname);


                                    // In delete-all mode, the rows matching whereCondition (or all
                                    // rows when it is empty) are removed before the load, and only
                                    // an InsertCommand is attached to the adapter.
                                    if (mustDeleteAll)
                                    {

                                        DbCommand delCmd = conn.CreateCommand();
                                        delCmd.Transaction = Trans;
                                        delCmd.CommandText = @"DELETE FROM " + classname;
                                        // whereCondition is appended as SQL text after WHERE. For
                                        // example, "codice = 'A'" gives "DELETE FROM pazienti
                                        // WHERE codice = 'A'".
                                        if (!String.IsNullOrEmpty(whereCondition)) delCmd.CommandText += " WHERE " + whereCondition;
                                        delCmd.CommandType = CommandType.Text;
                                        delCmd.ExecuteNonQuery();
                                        logger.Debug("cleaned table " + classname);
                                        delCmd.Dispose();
                                        delCmd = null;

                                    }
                                    else
                                    {
                                        // Otherwise, delete and update commands are also attached
                                        // so that rows changed or marked deleted in the DataTable
                                        // are written back. Each generated command is bound to the
                                        // same transaction as the select.
                                        adapter.DeleteCommand = cb.GetDeleteCommand();
                                        adapter.DeleteCommand.Transaction = Trans;

                                        adapter.UpdateCommand = cb.GetUpdateCommand();
                                        adapter.UpdateCommand.Transaction = Trans;
                                    }

                                    adapter.InsertCommand = cb.GetInsertCommand();
                                    adapter.InsertCommand.Transaction = Trans;

                             
                                    // Loads every remaining row of the table into memory, after
                                    // any delete-all, so items can be matched against existing
                                    // rows by key.
                                    adapter.Fill(ds);
                                    logger.Debug("Fill table " + classname);
                                    DataTable tb = ds.Tables[0];

                                 
                                    // The key values for Find are built in tb.PrimaryKey order,
                                    // because Find expects them in that order.
                                    DataColumn[] pks = tb.PrimaryKey;
                                    object[] values = null;
                                    DataRow row = null;

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("start data cycle on " + classname);
                                    }
                                    // le is also sent as the total in the progress notifications.
                                    int le = dataList.Count;
                                    for (int i = 0; i < le; i++)
                                    {
                                        MilleBridge.DBModel.IUpdater obj = dataList[i] as MilleBridge.DBModel.IUpdater;
                                        // Each list slot is cleared once its item is read, so the
                                        // caller's list is left holding only nulls.
                                        dataList[i] = null;
                                        // "I" and "U" are handled the same way, as an upsert by
                                        // primary key. "D" deletes a matching loaded row. Any
                                        // other code leaves the table untouched.
                                        switch (obj.id_operazione)
                                        {
                                            case "I":
                                            case "U":

                                                values = new object[pks.Length];
                                                for (int a = 0; a < pks.Length; a++)
                                                {

                                                    values[a] = properties[pks[a].ColumnName].GetValue(obj);
                                                }


                                                // Find returns null when no loaded row has this key.
                                                // A new row is then created and is added to the
                                                // table only after its values are filled.
                                                row = tb.Rows.Find(values);
                                                bool isnew = false;
                                                if (row == null)
                                                {
                                                    row = tb.NewRow();
                                                    isnew = true;
                                                }
                                                // Every table column is copied from the bean
                                                // property of the same name. A null value is written
                                                // as DBNull.Value so the DataRow accepts it.
                                                for (int a = 0; a < tb.Columns.Count; a++)
                                                {
                                                    object value = properties[tb.Columns[a].ColumnName].GetValue(obj);
                                                    row[a] = value == null ? System.DBNull.Value : value;
                                                }

                                                //when the record is new, we have to add to the datatable
                                                if (isnew)
                                                    tb.Rows.Add(row);
                                                break;
                                            case "D":
                                                values = new object[pks.Length];
                                                for (int a = 0; a < pks.Length; a++)
                                                {

                                                    values[a] = properties[pks[a].ColumnName].GetValue(obj);
                                                }


                                                // A "D" for a key that is not in the table is
                                                // ignored. Delete only marks the row, and the next
                                                // adapter.Update issues the SQL DELETE.
                                                row = tb.Rows.Find(values);
                                                if (row != null)
                                                {
                                                    row.Delete();
                                                }
                                                break;

                                        }

                                        // Changes are flushed at i = 0, 1000, 2000 and so on. With
                                        // 2500 items, the loop flushes three times and the final
                                        // Update writes items 2001 to 2499. Each flush adds its
                                        // count to retVal and raises NotifyRecordAffected with the
                                        // running total out of le.
                                        if (i % 1000 == 0)
                                        {
                                            retVal += adapter.Update(ds);

                                            if (NotifyRecordAffected != null)
                                            {
                                                NotifyRecordAffected(
                                                        null,
                                                        new RecordArgs("Import " + classname, String.Empty, retVal, le)
                                                    );
                                            }
                                        }


                                    }//for



                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("end data cycle on " + classname);
                                    }

                                }//using cmd

                                // The timer fires immediately and then once a minute on a
                                // thread-pool thread, passing the table name to EventHandler. It
                                // keeps firing until the finally block disposes it, which covers
                                // the whole final flush and the commit.
                                System.Threading.TimerCallback timerItem = new System.Threading.TimerCallback(EventHandler);
                                TimeSpan delayTime = new TimeSpan(0, 0, 0);
                                TimeSpan intervalTime = new TimeSpan(0, 1, 0);
                                timer = new System.Threading.Timer(timerItem, classname, delayTime, intervalTime);

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("flush data on " + classname);
                                }
                                
                                // The final flush writes the changes made since the last multiple
                                // of 1000.
                                retVal += adapter.Update(ds);

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("flushed data on " + classname);
                                }
                            }//using cb

                        }//using adapter


                        // Commit runs only after the command builder and adapter have been
                        // disposed and every flush has completed.
                        Trans.Commit();
                    }
                    catch (DbException eSql)
                    {

                        // Both handlers roll back, store the message in _last_error and rethrow.
                        // Callers therefore receive the exception, and the assignment retVal = -1
                        // never reaches them.
                        retVal = -1;
                        logger.Error("DB failed to update pharma data " + eSql.Message);
                        Trans.Rollback();
                        _last_error = eSql.Message;
                        throw eSql;
                    }
                    catch (Exception e)
                    {
                        retVal = -1;
                        logger.Error("failed to update pharma data " + e.Message);
                        Trans.Rollback();
                        _last_error = e.Message;
                        throw e;
                    }finally{
                        if(timer != null)
                        {
                            timer.Dispose();
                        }
                    }
                }//using trans

            }//using conn

            return retVal;
        }

        private void EventHandler(Object state){
            // state is the table name given when the timer was created. Each tick reports a
            // progress record of 0 out of 1 for that table.
            String classname = (string)state;
            
            if (NotifyRecordAffected != null)
            {
                NotifyRecordAffected(null, new RecordArgs("Store data into table  " + classname, String.Empty, 0,1));
            }

        }

        /// <summary>
        /// Invoca il metodo Activator.CreateInstance sulla tipologia del parametro Object, da informazioni del baseType di tale parametro.
        /// </summary>
        /// <param name="derived">Di tipo Object</param>
        /// <returns></returns>
        private Object GetParentByReflection(Object derived)
        {
            // Activator.CreateInstance requires the base type to have a public parameterless
            // constructor, otherwise it throws. The instance is used only for its type.
            return Activator.CreateInstance(derived.GetType().BaseType);
        }
        #endregion

    

        private bool _truncateSystemTable(string table_name)
        {
            try
            {
                using (DbConnection conn = CreateConnection())
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Runs outside any transaction, on its own connection.
                        string delete_sql = "DELETE FROM " + table_name;

                        cmd.CommandText = delete_sql;
                        cmd.CommandType = CommandType.Text;
                        cmd.Prepare();

                        // Returns true only when at least one row was deleted, so an already empty
                        // table gives false. Any exception is swallowed and also ends in false.
                        return (cmd.ExecuteNonQuery() > 0);
                    }
                }
            }
            catch
            {
            }

            return false;
        }


        /// <summary>
        /// cattura tutti gli elementi che ci interessano processare
        /// </summary>
        /// <param name="dizDbModel"></param>
        /// <returns></returns>
        public List<object> GetMillewinBeans(System.Collections.Generic.Dictionary<Type, System.Collections.IList> dizDbModel)
        {

            // The result holds the dictionary's lists themselves, not their items, in the fixed
            // order below. Types missing from the dictionary are skipped. When this list is passed
            // to SaveMillewinBeans, tables are written in this same order.
            List<object> lstDataToStore = new List<object>();

            //pazienti
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.pazienti)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.pazienti)]);
            }
            //famiglie
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.famiglie)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.famiglie)]);
            }
            //nos_002
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.nos_002)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.nos_002)]);
            }
            //cart_profilo
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_profilo)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_profilo)]);
            }
            //cart_accert
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_accert)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_accert)]);
            }
            //cart_problemi
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_problemi)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_problemi)]);
            }
            // cart_pazpbl
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_pazpbl)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_pazpbl)]);
            }
            // cart_paz_ese
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_paz_ese)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_paz_ese)]);
            }
            // cart_press
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_press)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_press)]);
            }
            // cart_incent
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_incent)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_incent)]);
            }
            // cart_terap
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_terap)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_terap)]);
            }
            // cart_vaccini
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_vaccini)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_vaccini)]);
            }
            // cart_descriz
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_descriz)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_descriz)]);
            }
            // cart_certif
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_certif)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_certif)]);
            }
            // cart_impegnative
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_impegnative)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_impegnative)]);
            }
            // cart_righe_impegnative
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_righe_impegnative)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_righe_impegnative)]);
            }
            // cart_immagini
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_immagini)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_immagini)]);
            }
            // cart_intoll
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_intoll)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_intoll)]);
            }
            // cart_consig
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_consig)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_consig)]);
            }
            // cart_riabil
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_riabil)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_riabil)]);
            }
            // cart_concessioni_pip
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_concessioni_pip)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_concessioni_pip)]);
            }
            // cart_visite
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_visite)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_visite)]);
            }
            // cart_scadenze
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_scadenze)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_scadenze)]);
            }
            // cart_mlocal
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_mlocal)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_mlocal)]);
            }
            // cart_virtual
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.cart_virtual)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.cart_virtual)]);
            }
            // autorizzazioni
            if (dizDbModel.ContainsKey(typeof(MilleBridge.DBModel.autorizzazioni)))
            {
                lstDataToStore.Add(dizDbModel[typeof(MilleBridge.DBModel.autorizzazioni)]);
            }
            

            return lstDataToStore;
        }

        /// <summary>
        /// converte la lista di oggetti generici in DataRow memorizzabili nel db di destinazione
        /// </summary>
        /// <param name="beansToStore"></param>
        /// <returns></returns>
        public int SaveMillewinBeans(List<object> beansToStore, DateTime time_start_sync, DateTime time_rilascio, bool update_time_last, bool forceInsert, bool forceUpdate = false)
        {
            // The result is -1 on any exception here or on a failure reported by
            // InsertMillewinDataRows; otherwise it is the affected count from ProcessDataRow.
            int retval = 0;
            try
            {
                
                List<DataRow> principalRows = new List<DataRow>();
                foreach (Object bean in beansToStore)
                {
                    // Only enumerable entries are converted; other entries are skipped without a
                    // log line.
                    if (bean is System.Collections.IEnumerable)
                    {
                        var items = CastBeanToStore(bean);
                        if (items != null && items.Count > 0)
                            principalRows.AddRange(items);
                    }
                }

                // All rows from all beans go into one transaction. update_time_last stamps
                // time_last with time_start_sync, forceInsert skips the existing-row check, and
                // forceUpdate stamps the database clock instead.
                retval = InsertMillewinDataRows(principalRows, time_start_sync, time_rilascio, update_time_last, forceInsert, forceUpdate);

                principalRows = null;
            }
            catch (Exception e)
            {
                logger.Error("Failed to insert data ", e);
                retval = -1;
            }
            return retval;

        }

        public static List<object> StreamToBeans(string stream)
        {
            List<object> dbModels = new List<object>();

            // A null or empty stream returns an empty list without parsing.
            if (!string.IsNullOrEmpty(stream))
            {
                try
                {
                    // The JSON is parsed once. Each call below receives the shared dbModels list
                    // and the parsed object for one model type, in the order written.
                    Newtonsoft.Json.Linq.JObject parsed_data = Newtonsoft.Json.Linq.JObject.Parse(stream);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.pazienti>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.famiglie>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.nos_002>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.autorizzazioni>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_accert>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_certif>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_concessioni_pip>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_consig>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_descriz>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_gero_camp>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_immagini>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_impegnative>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_incent>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_intoll>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_mlocal>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_origine_accert>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_paz_ese>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_pazpbl>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_press>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_profilo>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_registri>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_riabil>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_righe_impegnative>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_scadenze>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_terap>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_vaccini>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_visite>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_virtual>(dbModels, parsed_data);
                    MilleBridgeUtility.DeserializeDataToSync<MilleBridge.DBModel.cart_problemi>(dbModels, parsed_data);
                }
                catch
                {
                    // Any parse or deserialization failure clears whatever earlier calls had
                    // added, so a partial result is never returned.
                    dbModels.Clear();

                }
            }
            return dbModels;
        }


        /// <summary>
        /// Follows the same flow as SaveMillewinBeans, but uses the overload that overwrites code
        /// fields with codice; forceUpdate keeps its default of false.
        /// </summary>
        public int SaveMillewinBeansAndReplaceCodPaz(List<object> beansToStore, DateTime time_start_sync, DateTime time_rilascio, bool update_time_last, bool forceInsert, string codice)
        {
            int retval = 0;
            try
            {
                
                List<DataRow> principalRows = new List<DataRow>();
                
                foreach (Object bean in beansToStore)
                {
                    if (bean is System.Collections.IEnumerable)
                    {
                        var items = CastBeanToStore(bean, codice);
                        if (items != null && items.Count > 0)
                            principalRows.AddRange(items);
                    }
                }

                // forceUpdate is not passed, so rows here are never stamped with database time.
                retval = InsertMillewinDataRows(principalRows, time_start_sync, time_rilascio, update_time_last, forceInsert);

                principalRows = null;
            }
            catch (Exception e)
            {
                logger.Error("Failed to insert data ", e);
                retval = -1;
            }
            return retval;

        }

        private List<DataRow> CastBeanToStore(Object objBeanToStore)
        {
            // Builds a detached DataTable for each run of same-type items. For example, a list of
            // types A, A, B, A yields three tables: one for A, one for B and a second one for A.
            // Rows are returned in input order.
            List<DataRow> datarows = new List<DataRow>();
            DataTable tableInSaving = null;
            Type previousType = null;
            PropertyInfo[] propsArray = null;
            System.Collections.IEnumerator enumerator = ((System.Collections.IEnumerable)objBeanToStore).GetEnumerator();
            while (enumerator.MoveNext())
            {
                try
                {
                    Object item = enumerator.Current;
                    System.Type type = item.GetType();
                    // Columns and property metadata are rebuilt only when the item type changes,
                    // so consecutive items of one type share a table.
                    if (previousType != type)
                    {
                        previousType = type;
                        PropertyInfo[] props = type.GetProperties();
                        String className = previousType.Name;
                        // The table name is the class name, except for these two renames, which
                        // send those bean classes to the users and nos_002 tables.
                        if (className.Equals("users_for_sync"))
                            className = "users";
                        if (className.Equals("nos_0022"))
                            className = "nos_002";
                        tableInSaving = new DataTable(className);
                        propsArray = props;
                        // Nullable property types are replaced by their underlying type, because
                        // DataColumn does not accept Nullable<T>.
                        Array.ForEach(props, p => tableInSaving.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
                    }
                    // Values are filled in property order, which is the same order the columns
                    // were added in.
                    Object[] dataItem = new Object[propsArray.Length];
                    for (int indice = 0; indice <= dataItem.Length - 1; indice++)
                    {
                        previousType.InvokeMember(propsArray[indice].Name, System.Reflection.BindingFlags.GetProperty, null, item, new object[] { });
                        dataItem[indice] = previousType.InvokeMember(propsArray[indice].Name, System.Reflection.BindingFlags.GetProperty, null, item, new object[] { });
                    }
                    // LoadDataRow with acceptChanges true adds the row to tableInSaving and marks
                    // it Unchanged. Each row keeps its table, whose TableName later selects the
                    // SQL commands.
                    var row = tableInSaving.LoadDataRow(dataItem, true);
                    if (row != null)
                        datarows.Add(row);
                }
                catch (Exception ex)
                {
                    // A failure on one item, including a null item, is logged, and only that item
                    // is dropped from the result.
                    logger.Error(this, ex);
                }
            }

            return datarows;
        }

        /// <summary>
        /// Same conversion as the overload above, with code fields overwritten by codice.
        /// </summary>
        private List<DataRow> CastBeanToStore(Object objBeanToStore, String codice)
        {
            List<DataRow> datarows = new List<DataRow>();
            DataTable tableInSaving = null;
            Type previousType = null;
            PropertyInfo[] propsArray = null;
            System.Collections.IEnumerator enumerator = ((System.Collections.IEnumerable)objBeanToStore).GetEnumerator();
            while (enumerator.MoveNext())
            {
                try
                {
                    Object item = enumerator.Current;
                    System.Type type = item.GetType();
                    if (previousType != type)
                    {
                        previousType = type;
                        PropertyInfo[] props = type.GetProperties();
                        String className = previousType.Name;
                        if (className.Equals("users_for_sync"))
                            className = "users";
                        tableInSaving = new DataTable(className);
                        propsArray = props;
                        Array.ForEach(props, p => tableInSaving.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
                    }
                    Object[] dataItem = new Object[propsArray.Length];
                    for (int indice = 0; indice <= dataItem.Length - 1; indice++)
                    {
                        Object tmp = previousType.InvokeMember(propsArray[indice].Name, System.Reflection.BindingFlags.GetProperty, null, item, new object[] { });
                        // For every table except famiglie, a non-empty codice replaces the codice
                        // property; for famiglie it replaces code_capo instead. For example,
                        // codice "P1" sets codice = "P1" on a pazienti row, but sets code_capo =
                        // "P1" on a famiglie row and leaves its own codice unchanged. A null or
                        // empty codice changes nothing.
                        if (!tableInSaving.TableName.Equals("famiglie") && !String.IsNullOrEmpty(codice) && propsArray[indice].Name.Equals("codice"))
                        {
                            tmp = codice;
                        }
                        else if (tableInSaving.TableName.Equals("famiglie") && !String.IsNullOrEmpty(codice) && propsArray[indice].Name.Equals("code_capo"))
                        {
                            tmp = codice;
                        }
                        dataItem[indice] = tmp;

                    }
                    var row = tableInSaving.LoadDataRow(dataItem, true);
                    if (row != null)
                        datarows.Add(row);
                }
                catch (Exception ex)
                {
                    logger.Error(this, ex);
                }
            }

            return datarows;
        }
        /// <summary>
        /// Rows should be grouped by table. Commands are rebuilt every time the table name changes,
        /// so interleaved tables rebuild them at each switch.
        /// </summary>
        private int ProcessDataRow(List<DataRow> pricipalRows, DbConnection connection, DbTransaction transaction, DateTime time_start_sync, DateTime time_rilascio, bool update_time_last, bool forceInsert, bool forceUpdate = false)
        {
            int irow_affected = 0;
            string last_table_worked = null;
            DbCommand commandInsert = null;
            DbCommand commandUpdate = null;

            DataRow lastRow = null;
            try
            {
                DateTime? timeForUpdate = null;
                if (forceUpdate)
                {
                    // The database clock is read once and the same value is used for every row.
                    timeForUpdate = GetCurrentTimeDataBase();
                    if (logger.IsDebugEnabled) logger.Debug("Tempo db: " + timeForUpdate?.ToString("yyyyMMddHHmmssFFF"));
                }
                foreach (DataRow row in pricipalRows)
                {
                    lastRow = row;
                    if (last_table_worked == null || !last_table_worked.Equals(row.Table.TableName))
                    {
                        last_table_worked = row.Table.TableName;
                        // Default mode prepares an update command plus a conditional insert built
                        // with suffixMap. forceInsert prepares only a plain insert and never
                        // updates.
                        if (!forceInsert)
                        {
                            if (commandUpdate != null)
                            {
                                commandUpdate.Dispose();
                                commandUpdate = null;
                            }
                            commandUpdate = MilleBridgeUtility.BuildUpdateCommand(connection, transaction, row.Table, Provider, "", null);

                            if (commandInsert != null)
                            {
                                commandInsert.Dispose();
                                commandInsert = null;
                            }

                            commandInsert = MilleBridgeUtility.BuildContitionalInsertCommand(connection, transaction, row.Table, Provider, suffixMap);
                        }
                        else
                        {
                            if (commandInsert != null)
                            {
                                commandInsert.Dispose();
                                commandInsert = null;
                            }

                            commandInsert = MilleBridgeUtility.BuildInsertCommand(connection, transaction, row.Table, Provider, "");
                        }

                    }

                    if (update_time_last)
                    {
                        // Stamps time_last with the sync start time. The forceUpdate block below
                        // overwrites it.
                        row["time_last"] = time_start_sync;
                    }

                    // Sets both time_last and data_upd to database time. Because this runs after
                    // the update_time_last stamp, it takes precedence.
                    if (forceUpdate && timeForUpdate.HasValue)
                    {
                        row.BeginEdit();
                        row["time_last"] = timeForUpdate.Value;
                        row["data_upd"] = timeForUpdate.Value;
                        row.EndEdit();
                    }
                    // suffixMap.Values is passed only in default mode, matching the conditional
                    // insert that was built with suffixMap.
                    MilleBridgeUtility.setParameterOncommand(commandInsert, row, forceInsert ? null : suffixMap.Values);
                    object updatedRows = commandInsert.ExecuteScalar();
                    if (!forceInsert && updatedRows != null)
                    {
                        // In default mode, a non-null scalar is read as a stored timestamp, and an
                        // empty value becomes the year-1900 floor so that any row date is later.
                        DateTime t = String.IsNullOrEmpty(updatedRows.ToString()) ? new DateTime(1900, 1, 1) : Convert.ToDateTime(updatedRows);

                        // The update runs only when the row's data_upd is strictly later than the
                        // stored value. An equal value skips the update and adds nothing to the
                        // count.
                        if (Convert.ToDateTime(row["data_upd"]) > t)
                        {
                            MilleBridgeUtility.setParameterOncommand(commandUpdate, row, null);
                            irow_affected += commandUpdate.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // With forceInsert, or when the scalar is null, each row counts as one
                        // affected row without running the update.
                        irow_affected++;
                    }
                }
            }
            catch (DbException db)
            {
                _last_error = db.Message;
                irow_affected = -1;
                // The error code is taken from the text before the first colon of the message. For
                // example, "42: msg" gives 42. A non-numeric prefix makes TryParse fail and set
                // the code to 0.
                Int32.TryParse(db.Message.Split(':')[0], out _last_error_code);
                // lastRow is the row that was being processed when the error occurred, and it is
                // dumped into the log.
                logger.Error("Database in error: " + connection.Database + " - ERROR: " + _last_error + " - table_name " + last_table_worked + " " + Environment.NewLine + printDataRow(lastRow));
            }
            catch (Exception ex)
            {
                irow_affected = -1;
                _last_error = ex.Message;
                logger.Error("Database in error: " + connection.Database + " - ERROR: " + _last_error + " - table_name " + last_table_worked + " " + Environment.NewLine + printDataRow(lastRow));
            }
            finally
            {
                // Both commands are disposed on every path, including after an error.
                if (commandInsert != null)
                {
                    commandInsert.Dispose();
                    commandInsert = null;
                }

                if (commandUpdate != null)
                {
                    commandUpdate.Dispose();
                    commandUpdate = null;
                }
            }
            // -1 signals failure to InsertMillewinDataRows, which then rolls back the whole batch.
            return irow_affected;
        }

        private string printDataRow(DataRow row)
        {
            StringBuilder sb = new StringBuilder();
            // Writes one "column : value" line per column, in column order, between blank lines.
            // DBNull prints as an empty value.
            int le = row.ItemArray.Length;
            sb.Append(Environment.NewLine);
            for (int i = 0; i < le; i++)
            {
                string value = row.ItemArray[i].ToString();
                string columnName = row.Table.Columns[i].ColumnName;
                sb.AppendFormat("{0} : {1}{2}", columnName, value, Environment.NewLine);
            }

            sb.Append(Environment.NewLine);
            return sb.ToString();
        }

        private int InsertMillewinDataRows(List<DataRow> rows, DateTime time_start_sync, DateTime time_rilascio, bool update_time_last, bool forceInsert, bool forceUpdate = false)
        {
            int irow_affected = 0;
            

            using (DbConnection conn = CreateConnection())
            {
                using (DbTransaction Trans = conn.BeginTransaction())
                {
                    try
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        // All rows pass through ProcessDataRow on one connection and one
                        // transaction.
                        irow_affected = ProcessDataRow(rows, conn, Trans, time_start_sync, time_rilascio, update_time_last, forceInsert, forceUpdate);
                        sw.Stop();
                        logger.Info("Process data row (" + rows.Count.ToString() + ") in millisecondi: " + sw.ElapsedMilliseconds.ToString());
                        // A -1 result is turned into an exception so the catch below rolls back
                        // every row. A result of 0 is only logged, and the transaction is still
                        // committed.
                        if (irow_affected == -1)
                        {
                            throw new Exception("Principal thread fail: " + _last_error);
                        }
                        else if (irow_affected == 0)
                        {
                            logger.Error("irow_affected = 0");
                        }
                        logger.Info("All thread ended with success");
                        Trans.Commit();
                    }
                    catch (DbException e)
                    {
                        // Errors inside the try are not rethrown: the transaction is rolled back,
                        // _last_error is set and -1 is returned.
                        irow_affected = -1;
                        Trans.Rollback();
                        _last_error = e.Message;
                        logger.Error("Database error " + _last_error);
                    }
                    catch (Exception e)
                    {
                        irow_affected = -1;
                        Trans.Rollback();
                        _last_error = e.Message;
                        logger.Error(_last_error);
                    }

                }
            }

            return irow_affected;
        }

        private List<DataRow> PrepareBeans(List<object> beans)
        {
            List<DataRow> rows = new List<DataRow>();
            try
            {
                // ObjectToTableConvert builds tables from the flat bean list. Rows are then copied
                // out table by table, in each table's row order, and still belong to their tables.
                List<DataTable> dtconv = MilleBridgeUtility.ObjectToTableConvert(beans);


                foreach (DataTable dt in dtconv)
                {
                    DataRow[] rowsToSave = new DataRow[dt.Rows.Count];
                    dt.Rows.CopyTo(rowsToSave, 0);
                    rows.AddRange(rowsToSave);
                }

                dtconv.Clear();
                dtconv = null;

            }
            catch (Exception ex)
            {
                logger.Error("Failed to prepare beans ", ex);
                // The exception is rethrown after logging, so SaveBeans receives it.
                throw;
            }
            return rows;
        }

        public bool SaveBeans(List<object> beansToStore)
        {
            // Uses the year-1900 value as time_start_sync, and update_time_last keeps its default
            // of false.
            return SaveBeans(beansToStore, new DateTime(1900, 1, 1, 0, 0, 0));
        }

        public bool SaveBeans(List<object> beansToStore, DateTime time_start_sync, bool update_time_last = false)
        {
            int retval = 0;
            try
            {
                List<DataRow> rows = new List<DataRow>();
                List<object> beans = new List<object>();
                // Flattens one level: the items of each enumerable entry are collected, and
                // non-enumerable entries are skipped.
                foreach (object o in beansToStore)
                {
                    if (o is System.Collections.IEnumerable)
                    {
                        System.Collections.IEnumerator enumerator = ((System.Collections.IEnumerable)o).GetEnumerator();
                        while (enumerator.MoveNext())
                        {

                            beans.Add(enumerator.Current);
                        }
                    }
                }

                rows = PrepareBeans(beans);
                beans.Clear();


                // InsertDataRows receives the prepared rows with the sync time and the stamping
                // flag.
                retval = InsertDataRows(rows, time_start_sync, update_time_last);

            }
            catch (Exception e)
            {
                throw e;
            }
            // Returns true only when more than zero rows were reported; zero or a negative count
            // gives false. Exceptions reach the caller through the catch block's rethrow.
            return (retval > 0);
        }
    }
}
