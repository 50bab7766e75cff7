/*
 * Streams every row of an open data reader into a deflate-compressed, base64-encoded block of
 * CRLF-separated JSON objects, and stores that block as one row of pharmabook_full_upd. When the
 * table is handled incrementally, it also copies the same rows into the table's own _upd table.
 * PopulateProntuario does all writes in one transaction on a connection from MilleDbStorage, so
 * the per-row copies and the final blob insert commit or roll back together. GetValue turns each
 * reader column into a CLR value by its database type name, and that value feeds both the JSON
 * object and the DataRow. GenericMessage subscribers get a progress report every 200 rows.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Text;
using Utility;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Holds only the back-end connection parameters and a command timeout; each PopulateProntuario
    /// call opens its own storage, connection and transaction, so no row data survives between
    /// calls.
    /// </summary>
    public class ProntuarioAdapter
    {
        private DBConnectionParams backEnd;
        /// <summary>
        /// Used three ways: as the adapter's UpdateBatchSize, as the row interval at which pending
        /// DataRows are flushed to the _upd table, and as the modulus of the progress value sent to
        /// listeners.
        /// </summary>
        private const int commitRate = 15000;

        public event GenericAdapertMessageHandler GenericMessage;

        protected virtual void OnGenericMessage(GenericAdapertMessageEventArgs e)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            GenericAdapertMessageHandler handler = GenericMessage;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// With -1 the value is still handed to MilleBridgeUtility.setTimeOutOnCommand, but the
        /// generated insert command gets an explicit CommandTimeout only when the value is
        /// positive.
        /// </summary>
        private int timeout = -1;
        public ProntuarioAdapter(DBConnectionParams BackEnd, int timeout = -1)
        {
            this.backEnd = BackEnd;
            this.timeout = timeout;
        }
        /// <summary>
        /// Consumes RD from its current position to the end; the caller owns the reader and must
        /// keep it open. Both catch blocks log and rethrow, so any failure leaves the transaction
        /// uncommitted and reaches the caller.
        /// </summary>
        public void PopulateProntuario(DbDataReader RD, string tableName, string codiceRegione, bool mustTruncate, string pharmaVersion)
        {
            // An empty reader writes nothing at all, not even an empty blob row.
            if (!RD.HasRows)
                return;

            // The _upd copy is made only when MilleBridgeUtility.MustBeFull returns false for this
            // table; otherwise only the compressed blob is written.
            bool incremental = !MilleBridgeUtility.MustBeFull(tableName);
            // One timestamp for the whole call, so every deleted record in this run gets the same
            // data_upd.
            DateTime nowSendDate = DateTime.Now;
            // Starts at MinValue and rises to the latest data_upd among non-deleted records; if
            // every record is a deletion, MinValue is what the blob row stores.
            DateTime maxDataUpd = DateTime.MinValue;
            GenericAdapertMessageEventArgs genericMessageEvent = null;
            bool isPresNote = "mn_v_tbl_note_prescrizione".Equals(tableName);
            int rowsRead = 0;

            try
            {
                using (MilleDbStorage st = new MilleDbStorage(backEnd))
                {
                    using (DbConnection conn = st.CreateConnection())
                    {
                        using (DbTransaction transaction = conn.BeginTransaction())
                        {
                            DbDataAdapter dataAdapter = null;
                            DbCommandBuilder commandBuilder = null;
                            DataSet dataSetToCommit = null;
                            try
                            {

                                if (incremental)
                                {
                                    logger.Debug("Manage incremental table " + tableName);
                                    // The truncate is enlisted in the same transaction before any
                                    // inserts, so with mustTruncate the _upd table ends up holding
                                    // only this run's rows.
                                    if (mustTruncate)
                                    {
                                        using (DbCommand deleteCommand = conn.CreateCommand())
                                        {
                                            deleteCommand.Transaction = transaction;
                                            MilleBridgeUtility.setTimeOutOnCommand(deleteCommand, this.timeout);

                                            logger.Debug("Truncate old data ");
                                            deleteCommand.CommandText = "TRUNCATE TABLE " + tableName + "_upd";
                                            deleteCommand.ExecuteNonQuery();
                                        }
                                    }

                                    dataAdapter = st.CreateDataAdapter();
                                    commandBuilder = st.CreateCommandBuilder();
                                    using (DbCommand sqlSelectAll = conn.CreateCommand())
                                    {
                                        sqlSelectAll.Transaction = transaction;
                                        // The always-false filter loads only the _upd table's
                                        // column schema, giving an empty DataTable from which the
                                        // command builder generates the INSERT.
                                        sqlSelectAll.CommandText = "select * from " + tableName + "_upd WHERE 0 = 1";
                                        dataAdapter.SelectCommand = sqlSelectAll;
                                        dataSetToCommit = new DataSet();
                                        dataAdapter.Fill(dataSetToCommit);
                                        commandBuilder.DataAdapter = dataAdapter;
                                        dataAdapter.InsertCommand = commandBuilder.GetInsertCommand();
                                        // Batched adapter updates need the insert command not to
                                        // read results back into each DataRow.
                                        dataAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;
                                        if (timeout > 0)
                                            dataAdapter.InsertCommand.CommandTimeout = timeout;
                                        dataAdapter.UpdateBatchSize = commitRate;
                                    }
                                }

                                using (MemoryStream memStr = new MemoryStream())
                                {
                                    // leaveOpen is true so memStr outlives the deflate stream;
                                    // disposing the deflate stream flushes its last compressed
                                    // bytes, which is why memStr is read only after this block
                                    // closes.
                                    using (DeflateStream compressStream = new DeflateStream(memStr, CompressionMode.Compress, true))
                                    {
                                        while (RD.Read())
                                        {
                                            rowsRead++;
                                            // The flush happens before the current row is added,
                                            // so with commitRate 15000 the first flush writes rows
                                            // 1 to 14999, the next rows 15000 to 29999, and the
                                            // remainder goes out after the loop.
                                            if (incremental && (rowsRead % commitRate == 0))
                                            {
                                                dataAdapter.Update(dataSetToCommit);
                                                // Clearing after each Update keeps at most one batch
                                                // of DataRows in memory.
                                                dataSetToCommit.Tables[0].Rows.Clear();

                                            }
                                            DataRow newRow = null;
                                            JObject jsonObj = new JObject();
                                            for (int i = 0; i < RD.FieldCount; ++i)
                                            {
                                                object value = GetValue(RD, i);
                                                string clmName = RD.GetName(i);

                                                // For the prescription-notes table, the literal
                                                // escape text in testo_nota becomes a real CR LF
                                                // pair in both the JSON and the DataRow.
                                                if (isPresNote && "testo_nota".Equals(clmName))
                                                {
                                                    value = value.ToString().Replace("\\x0D\\x0A", "\r\n");
                                                }

                                                jsonObj.Add(clmName, value == null ? null : JToken.FromObject(value));
                                                if (incremental)
                                                {
                                                    // The DataRow is created at the first column so all
                                                    // columns of this record land in one row; reader
                                                    // column names must match the _upd table's columns
                                                    // or the DataRow indexer throws.
                                                    if (i == 0)
                                                        newRow = dataSetToCommit.Tables[0].NewRow();

                                                    newRow[clmName] = value == null ? DBNull.Value : value;
                                                }

                                            }

                                            // Deletions get the run's timestamp as data_upd in
                                            // both outputs; they are still copied to the _upd
                                            // table but are left out of the compressed blob.
                                            if ((string)jsonObj["id_operazione"] == "D")
                                            {
                                                jsonObj["data_upd"] = nowSendDate;

                                                if (incremental)
                                                    newRow["data_upd"] = nowSendDate;
                                            }

                                            if (incremental)
                                            {
                                                dataSetToCommit.Tables[0].Rows.Add(newRow);

                                            }

                                            // Every non-deleted record goes into the blob with
                                            // id_operazione forced to I, as one UTF-8 JSON line
                                            // ending in CRLF. The _upd row keeps the source value
                                            // because it was filled before this change.
                                            if ((string)jsonObj["id_operazione"] != "D")
                                            {
                                                jsonObj["id_operazione"] = "I";
                                                // The latest data_upd among written records becomes
                                                // the DataUpd of the blob row.
                                                if (maxDataUpd.CompareTo((DateTime)jsonObj["data_upd"]) < 0)
                                                    maxDataUpd = (DateTime)jsonObj["data_upd"];

                                                string rowToSend = JsonConvert.SerializeObject(jsonObj);
                                                byte[] bytesToSend = Encoding.UTF8.GetBytes(rowToSend + "\r\n");
                                                compressStream.Write(bytesToSend, 0, bytesToSend.Length);
                                            }

                                            if (GenericMessage != null)
                                            {
                                                // Reports on every 200th row; the last argument is
                                                // rowsRead modulo commitRate, so at row 15200 it is
                                                // 200.
                                                if (rowsRead % 200 == 0)
                                                {
                                                    genericMessageEvent = new GenericAdapertMessageEventArgs(true, "Proccessing table: " + tableName + " for region: " + codiceRegione, true, (commitRate - 1), 0, rowsRead % commitRate);
                                                    OnGenericMessage(genericMessageEvent);
                                                }
                                            }
                                        }
                                        if (incremental)
                                        {
                                            // Writes the rows left over since the last in-loop
                                            // flush.
                                            dataAdapter.Update(dataSetToCommit);
                                            dataSetToCommit.Tables[0].Rows.Clear();
                                        }
                                    }

                                    // The whole compressed stream is held in memory, then again as
                                    // a base64 string, so memory use grows with the table size.
                                    string base64Compress = Convert.ToBase64String(memStr.ToArray());
                                    string cmdString = "insert into pharmabook_full_upd (nome_tabella, stream_base_64, data_upd, codice_regione, versione_setup) VALUES  (@TableName, @Base64Data, @DataUpd, @CodiceRegione, @PharmaVersion)";
                                    using (DbCommand command = conn.CreateCommand())
                                    {
                                        command.Transaction = transaction;
                                        command.CommandText = cmdString;
                                        command.CommandType = CommandType.Text;
                                        MilleBridgeUtility.setTimeOutOnCommand(command, this.timeout);
                                        MilleBridgeUtility.AddParametertOnCommand(command, "@TableName", tableName);
                                        MilleBridgeUtility.AddParametertOnCommand(command, "@Base64Data", base64Compress);
                                        MilleBridgeUtility.AddParametertOnCommand(command, "@DataUpd", maxDataUpd);
                                        MilleBridgeUtility.AddParametertOnCommand(command, "@CodiceRegione", codiceRegione);
                                        MilleBridgeUtility.AddParametertOnCommand(command, "@PharmaVersion", pharmaVersion);

                                        // The blob insert shares the transaction with the _upd
                                        // inserts, so the Commit below makes both visible
                                        // together.
                                        command.ExecuteNonQuery();
                                    }
                                }

                                transaction.Commit();
                                logger.Info("Commit on table " + tableName);
                            }
                            catch (Exception e2)
                            {
                                logger.Error(e2.Message);
                                throw e2;
                            }
                            finally
                            {
                                // The adapter and builder exist only on the incremental path,
                                // hence the null checks.
                                if(dataAdapter != null)
                                    dataAdapter.Dispose();
                                if (commandBuilder != null)
                                    commandBuilder.Dispose();
                            }
                        }
                    }

                }

            }
            catch(Exception e)
            {
                logger.Error("Failed to Populate Prontuario" + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Returns null for a database NULL only in smalldatetime, int and decimal columns. A NULL
        /// in varchar, text or any other type becomes an empty string, which then reaches the JSON
        /// and the DataRow as text.
        /// </summary>
        private object GetValue(DbDataReader RD, int i)
        {
            object value = null;

            if (RD.GetDataTypeName(i) == "varchar" || RD.GetDataTypeName(i) == "text")
            {
                // Also collapses each doubled backslash into one, so stored text C:\\dir becomes
                // C:\dir.
                value = (RD.IsDBNull(i) ? string.Empty : RD.GetString(i)).Replace("\\\\", "\\");
            }
            else if (RD.GetDataTypeName(i) == "smalldatetime")
            {
                if (!RD.IsDBNull(i))
                    value = RD.GetDateTime(i);
            }
            else if (RD.GetDataTypeName(i) == "int")
            {
                if (!RD.IsDBNull(i))
                    value = RD.GetInt32(i);
            }
            else if (RD.GetDataTypeName(i) == "decimal")
            {
                if (!RD.IsDBNull(i))
                    value = RD.GetDecimal(i);
            }
            else
            {
                // Types not matched above pass through as whatever object the reader returns.
                value = RD.IsDBNull(i) ? string.Empty : RD[i];
            }


            if (value == null)
            {
                return null;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Shared by all instances; the catch blocks log the exception message before rethrowing.
        /// </summary>
        static log4net.ILog logger = LogManager.GetLogger(typeof(ProntuarioAdapter));



    }
}
