/*
 * Builds and runs the SQL for this storage class: parameterized insert and update commands made
 * from DataRows, plain SQL text with the values written in, and bean objects saved after they are
 * turned into one-row tables. It also runs timestamp queries that decide which patients need
 * syncing, reads the database clock, and imports system or catalogue tables inside a transaction.
 * Objects go through ObjectToTableConvert to become DataRows, which then go to command builders
 * that bind one "@" + column name parameter per non-auto-increment column. Each public operation
 * opens its own connection through CreateConnection and executes without calling Open. Import
 * failures are reported through -1 and _last_error. Progress is reported through
 * NotifyRecordAffected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Beans;
using log4net;
using MilleBridge.DBModel;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        #region public method

        public DbCommand CreateInsertCommand(DbConnection connetion, DataRow row)
        {
            DataTable table = row.Table;

            string sql = MilleBridgeUtility.BuildInsertSQL(table, Provider);

            DbCommand command = connetion.CreateCommand();

            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            //Aggiunta dei parametri al comando
            foreach (DataColumn column in table.Columns)
            {
                // No parameter is bound for auto-increment columns, so the values those columns
                // hold in the row are never sent to the database.
                if (!column.AutoIncrement)
                {
                    string parameterName = "@" + column.ColumnName;
                    InsertParameter(command, parameterName, column.ColumnName, row[column.ColumnName]);
                }
            }//foreach

            return command;
        }//CreateInsertCommand

        [Obsolete]
        public DbCommand CreateInsertCommand(DbConnection connetion, DataRow row, string sql)
        {
            DataTable table = row.Table;

            DbCommand command = connetion.CreateCommand();

            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            //Aggiunta dei parametri al comando
            foreach (DataColumn column in table.Columns)
            {
                if (!column.AutoIncrement)
                {
                    string parameterName = "@" + column.ColumnName;
                    InsertParameter(command, parameterName, column.ColumnName, row[column.ColumnName]);
                }
            }//foreach

            return command;
        }//CreateInsertCommand

        /// <summary>
        /// Sets only the command text and binds nothing. It pairs with
        /// ResolveInsertCommandParameters: the text is set once here, and each row's values are
        /// bound there.
        /// </summary>
        public DbCommand CreateInsertCommandWithoutParameters(DbConnection connetion, DataRow row, string sql)
        {
            DataTable table = row.Table;

            DbCommand command = connetion.CreateCommand();

            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            return command;
        }//CreateInsertCommandWithoutParameters

        public DbCommand ResolveInsertCommandParameters(DbCommand command, DataRow row)
        {
            DataTable table = row.Table;
            // Clearing first lets one command be reused row after row; without it, parameters from
            // the previous row would stay and the same names would be added again.
            command.Parameters.Clear();
            //Aggiunta dei parametri al comando
            foreach (DataColumn column in table.Columns)
            {
                if (!column.AutoIncrement)
                {
                    string parameterName = "@" + column.ColumnName;
                    InsertParameter(command, parameterName, column.ColumnName, row[column.ColumnName]);
                }
            }//foreach

            return command;
        }//ResolveInsertCommandParameters






        /// <summary>
        /// Builds UPDATE text from BuildUpdateSQL (Provider is not passed here) and binds every
        /// non-auto-increment column from the row. For the tables named "tables" and
        /// "elenco_tabelle", the tableid parameter gets a fresh getUid6 value instead of the row's
        /// stored value.
        /// </summary>
        public DbCommand CreateUpdateCommand(DbConnection connetion, DataRow row)
        {
            DataTable table = row.Table;

            string sql = MilleBridgeUtility.BuildUpdateSQL(table);

            DbCommand command = connetion.CreateCommand();

            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            //Aggiunta dei parametri al comando
            foreach (DataColumn column in table.Columns)
            {
                if (!column.AutoIncrement)
                {
                    string parameterName = "@" + column.ColumnName;
                    // A case-sensitive comparison on the table name, so "Tables" would take the
                    // normal path and bind tableid from the row.
                    if (row.Table.TableName.Equals("tables") || row.Table.TableName.Equals("elenco_tabelle"))
                    {
                       
                        if (column.ColumnName.Equals("tableid"))
                        {
                            InsertParameter(command, parameterName, column.ColumnName, MilleBridgeUtility.getUid6());
                            // continue skips the normal binding below, so tableid is added only
                            // once, with the generated value.
                            continue; 
                        }
                    }

                    InsertParameter(command, parameterName, column.ColumnName, row[column.ColumnName]);
                }//if
            }//foreach

            return command;
        }//CreateUpdateCommand

        /// <summary>
        /// Runs caller-supplied UPDATE text and binds only the columns chosen by
        /// column_list_to_update; null or empty binds every non-auto-increment column. The choice
        /// is a plain substring test of the column name against the list: "|tableid|" selects
        /// tableid, and also any column whose name occurs inside that text, such as one named
        /// table.
        /// </summary>
        public DbCommand CreateUpdateCommand(DbConnection connetion, DataRow row, string sql, string column_list_to_update="")
        {
            DataTable table = row.Table;

            DbCommand command = connetion.CreateCommand();

            command.CommandType = CommandType.Text;
            command.CommandText = sql;

            //Aggiunta dei parametri al comando
            foreach (DataColumn column in table.Columns)
            {
                if (string.IsNullOrEmpty(column_list_to_update) || (column_list_to_update.Contains(column.ColumnName)))
                {
                    if (!column.AutoIncrement)
                    {
                        string parameterName = "@" + column.ColumnName;
                        InsertParameter(command, parameterName, column.ColumnName, row[column.ColumnName]);
                    }//if
                }
            }//foreach

            return command;
        }//CreateUpdateCommand

        /// <summary>
        /// Gives the same INSERT as CreateInsertCommand, but with every value written into the SQL
        /// text by ReplaceParameter instead of bound, so the string can run or be logged with no
        /// parameters.
        /// </summary>
        [Obsolete("unused")]
        public string CreateInsertCommand_sql(DataRow row)
        {
            DataTable table = row.Table;

            string sql = MilleBridgeUtility.BuildInsertSQL(table, Provider);

            //Aggiunta dei parametri al comando
            foreach (DataColumn column in table.Columns)
            {
                if (!column.AutoIncrement)
                {
                    string parameterName = "@" + column.ColumnName;
                    ReplaceParameter(ref sql, parameterName, column, row[column.ColumnName]);
                }
            }//foreach

            return sql;
        }//CreateInsertCommand_sql

        /// <summary>
        /// Turns one value into SQL literal text according to a type name, then puts it in place of
        /// the placeholder. Int32 and Int64 values are written as they are. Decimal has commas
        /// turned into dots, so 12,5 from a comma-decimal culture becomes 12.5. A DateTime equal to
        /// Jan1st0001 becomes NULL; any other DateTime is quoted as "yyyy-MM-dd HH:mm:ss". Null,
        /// DBNull and other type names go through Quote or become NULL, so a Double 3.5 ends up
        /// quoted as text.
        /// </summary>
        public void ReplaceParameter(ref string sql, string parameterName, string typeName, object value)
        {
            //Valore da inserire nella query
            string parameterValue = string.Empty;
            if (value != null && value != DBNull.Value)
            {
                if (typeName == "int" || typeName == "Int32" || typeName == "Int64")
                {
                    parameterValue = Convert.ToString(value);
                }
                else if (typeName == "Decimal")
                {
                    parameterValue = Convert.ToString(value).Replace(",", ".");
                }
                else if (typeName == "DateTime")
                {
                    DateTime dateCompare = Convert.ToDateTime(value);
                    if (dateCompare == Jan1st0001)
                    {
                        parameterValue = "NULL";
                    }
                    else
                    {
                        parameterValue = Quote(dateCompare.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                else
                {
                    parameterValue = Quote(Convert.ToString(value));
                }//else
            }
            else
            {
                parameterValue = "NULL";
            }//if

            //Se il parametro è seguito da una virgola
            if (sql.IndexOf(parameterName + ",") >= 0)
            {
                sql = sql.Replace(parameterName + ",", parameterValue + ",");
            }
            //Se il parametro è seguito dalla parentesi di chiusura
            else if (sql.IndexOf(parameterName + ")") >= 0)
            {
                sql = sql.Replace(parameterName + ")", parameterValue + ")");
            }
            //Se il valore non è compreso dalle parentesi e non è accompagnato dalla virgola
            else if (sql.IndexOf(parameterName) >= 0)
            {
                sql = sql.Replace(parameterName, parameterValue);
            }
        }//ReplaceParameter

        /// <summary>
        /// The same literal formatting and substitution as the overload above, but the branch is
        /// chosen by sourceColumn.DataType.Name (for example "Int32", "Decimal", "DateTime" or
        /// "String").
        /// </summary>
        public void ReplaceParameter(ref string sql, string parameterName, DataColumn sourceColumn, object value)
        {
            //Valore da inserire nella query
            string parameterValue = string.Empty;
            if (value != null && value != DBNull.Value)
            {
                if (sourceColumn.DataType.Name == "int" || sourceColumn.DataType.Name == "Int32" || sourceColumn.DataType.Name == "Int64")
                {
                    parameterValue = Convert.ToString(value);
                }
                else if (sourceColumn.DataType.Name == "Decimal")
                {
                    parameterValue = Convert.ToString(value).Replace(",", ".");
                }
                else if (sourceColumn.DataType.Name == "DateTime")
                {
                    DateTime dateCompare = Convert.ToDateTime(value);
                    if (dateCompare == Jan1st0001)
                    {
                        parameterValue = "NULL";
                    }
                    else
                    {
                        parameterValue = Quote(dateCompare.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                else
                {
                    parameterValue = Quote(Convert.ToString(value));
                }//else
            }
            else
            {
                parameterValue = "NULL";
            }//if

            //Se il parametro è seguito da una virgola
            if (sql.IndexOf(parameterName + ",") >= 0)
            {
                sql = sql.Replace(parameterName + ",", parameterValue + ",");
            }
            //Se il parametro è seguito dalla parentesi di chiusura
            else if (sql.IndexOf(parameterName + ")") >= 0)
            {
                sql = sql.Replace(parameterName + ")", parameterValue + ")");
            }
            //Se il valore non è compreso dalle parentesi e non è accompagnato dalla virgola
            else if (sql.IndexOf(parameterName) >= 0)
            {
                sql = sql.Replace(parameterName, parameterValue);
            }
        }//ReplaceParameter

        /// <summary>
        /// Converts the bean to a table named after its runtime type and returns the inline INSERT
        /// text for its first row. Any exception, including a null bean failing at GetType, is
        /// swallowed, and the result is an empty string.
        /// </summary>
        [Obsolete("unused")]
        public string SaveBeans_sql(object beans)
        {
            string sql = string.Empty;

            try
            {
                using (DataTable t = MilleBridgeUtility.ObjectToTableConvert(beans, beans.GetType().Name))
                {
                    sql = CreateInsertCommand_sql(t.Rows[0]);
                }

            }
            catch
            {
            }

            return sql;
        }

        /// <summary>
        /// Converts the bean to a one-row table and inserts that row on a new connection through
        /// InsertDataRow. Returns true only when at least one row was affected. Every exception is
        /// swallowed without logging and gives false, so a failed insert cannot be told apart from
        /// one that affected zero rows.
        /// </summary>
        public bool SaveBeans(object beans)
        {
            bool result = false;
            
            try
            {
                int r = 0;
                using (DataTable t = MilleBridgeUtility.ObjectToTableConvert(beans, beans.GetType().Name))
                {
                    // ExecuteNonQuery's count comes back boxed as object from InsertDataRow, so it
                    // is unboxed here to compare with zero.
                    r = (int)InsertDataRow(t.Rows[0]);
                }
                result = r > 0;
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Converts each bean to its own one-row DataTable and appends that row to tmpRows. The
        /// same list is changed in place and returned. On failure it logs and rethrows, and any
        /// rows added before the failing bean stay in tmpRows.
        /// </summary>
        public List<DataRow> PrepareBeans(List<DataRow> tmpRows, List<object> beans)
        {
            try
            {
                foreach (object o in beans)
                {
                    DataTable dt = MilleBridgeUtility.ObjectToTableConvert(o, o.GetType().Name);
                    // Each row keeps a reference to its own DataTable, so later code that groups
                    // rows by Table.TableName still treats beans of the same type as one table.
                    tmpRows.Add(dt.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to prepare beans ", ex);
                throw;
            }

            return tmpRows;
        }

        #endregion public method

        #region private method
        /// <summary>
        /// Inserisce un Datarow nel database acceduto dalla connection
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private object InsertDataRow(DataRow row)
        {
            // The command runs right after the connection is created with no Open call, so
            // CreateConnection has to return an open connection; disposing both here closes it
            // after this single insert.
            using (DbConnection connection = CreateConnection())
            {
                using (DbCommand command = CreateInsertCommand(connection, row))
                {
                    return command.ExecuteNonQuery();
                }

            }//using
        }//InsertDataRow

        #region Synchronization area

        /// <summary>
        /// For each row, a query checks whether the patient record exists and returns its
        /// database-side time_last; a null scalar means there is nothing to compare. A conflict is
        /// a row changed on both sides since the release: the app's time_last is newer than the
        /// database's, and the database's is newer than time_rilascio. Example: release 10:00,
        /// database 10:30, app 11:00 gives a conflict; database 09:50 gives none. A DBNull scalar
        /// makes Convert.ToDateTime throw, and that is logged and rethrown.
        /// </summary>
        public List<Conflict> FindPatientDataRowsConflicts(List<DataRow> rows, DateTime time_rilascio)
        {
            List<Conflict> listConflitto = new List<Conflict>();

            using (DbConnection connection = CreateConnection())
            {
                try
                {
                    foreach (DataRow item in rows)
                    {
                        using (DbCommand cmd_and = CreateIfExistsPatientCommand(connection, item))
                        {
                            object ex = cmd_and.ExecuteScalar();
                            if (ex != null)
                            {
                                DateTime db_time_last = Convert.ToDateTime(ex);
                                DateTime app_time_last = Convert.ToDateTime(item["time_last"]);

                                if (app_time_last > db_time_last && db_time_last > time_rilascio)
                                {
                                    listConflitto.Add(new Beans.Conflict(item.Table.TableName, db_time_last, app_time_last, time_rilascio));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to find patient conflicts ", ex);
                    throw;
                }
            }
            return listConflitto;
        }//FindPatientDataRowsConflicts

        /// <summary>
        /// Lists the codes of a user's patients that qualify on the server side. With
        /// findOnlyChange the threshold is time_rilascio; without it the threshold is 1900-01-01,
        /// which GetMaxTimeLastGettoneServerByPatient takes as the signal to use its outer-join
        /// query. Errors are logged and not rethrown, so the caller gets an empty or partly filled
        /// list instead of an exception.
        /// </summary>
        public List<string> FindPatientToSyncServerByMaxTimeLast(string userId, DateTime time_rilascio, bool findOnlyChange)
        {
            List<string> list = new List<string>();
            using (DbConnection connection = CreateConnection())
            {
                try
                {
                    // Both branches below overwrite this default, so the threshold is always one
                    // of the two dates they set.
                    DateTime mindate = new DateTime();
                    if (findOnlyChange)
                    {
                        mindate = time_rilascio;
                    }
                    else
                    {
                        mindate = new DateTime(1900, 1, 1, 0, 0, 0);
                    }
                    
                    // The using disposes the reader returned by the helper before the connection
                    // is closed.
                    using (DbDataReader reader = GetMaxTimeLastGettoneServerByPatient(connection, userId, mindate))
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                list.Add(reader.GetString(0));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to retrieve patiant list (from: " + time_rilascio.ToString("dd/MM/yyyy HH:mm:ss") + ") server per userid: " + userId + " - DB: " + connection.DataSource + " - " + connection.Database, ex);
                }
            }
            return list;
        }

        /// <summary>
        /// Runs one of two grouped queries and returns an open reader of patient codes; the caller
        /// must dispose it. codice is matched against n.pa_medi, not against the patient code. A
        /// missing g.time_rilascio counts as now() in the max. With exactly 1900-01-01, the left
        /// outer join keeps patients that have no matching gettoni rows, because coalesce(null,
        /// now()) is always at least 1900. With any other threshold, the inner join needs at least
        /// one matching gettoni row, and that patient's max must reach the threshold.
        /// </summary>
        private DbDataReader GetMaxTimeLastGettoneServerByPatient(DbConnection connection, string codice, DateTime time_rilascio)
        {
            DbDataReader reader = null;
            string sql;
            // Matching is on the exact value 1900-01-01 00:00:00, so a caller passing that as a
            // real time_rilascio also gets the outer-join query.
            if (time_rilascio.Equals(new DateTime(1900, 1, 1, 0, 0, 0))){
                sql = "select n.codice as codice from " +
                                                                      " nos_002 n" +
                                                                      " left outer join gettoni g on n.codice = g.info_id and g.tipo = '2' and g.origine = 'R' " +
                                                                      " where n.pa_medi = @codice" +
                                                                      " group by n.codice " +
                                                                      " having max(coalesce (g.time_rilascio, now()))  >= @time_rilascio";
            }
            else { 
                sql = "select n.codice as codice from " +
                                                                      " nos_002 n" +
                                                                      " inner join gettoni g on n.codice = g.info_id and g.tipo = '2' and g.origine = 'R' " +
                                                                      " where n.pa_medi = @codice" +
                                                                      " group by n.codice " +
                                                                      " having max(coalesce (g.time_rilascio, now()))  >= @time_rilascio";
                }
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                AddParameter(cmd, "@time_rilascio", DbType.DateTime, time_rilascio);
                AddParameter(cmd, "@codice", DbType.String, codice);
                reader = cmd.ExecuteReader();
            }

            return reader;
        }

        /// <summary>
        /// Loads the full patient details for the user. With findOnlyChange, a patient is kept only
        /// when some table in SyncOrderTables has a max time_last for that patient strictly later
        /// than time_rilascio; otherwise every patient is kept. DBNull means the table has no data
        /// for that patient and is skipped. Failures are logged and rethrown.
        /// </summary>
        public List<pazienti> FindPatientsDetailToSyncByMaxTimeLast(string userId, DateTime time_rilascio, bool findOnlyChange)
        {
            List<pazienti> list = new List<pazienti>();
            using (DbConnection connection = CreateConnection())
            {
                try
                {
                    foreach (pazienti paziente in GetPatientsDetailToSync(connection, userId))
                    {
                        if (findOnlyChange) //lo invio solo se almeno una tabella ha una modifica più recente di time_rilascio
                        {
                            foreach (String tableName in MilleBridgeUtility.SyncOrderTables)
                            {
                                object result = GetMaxTimeLastByTableName(connection, tableName, paziente.codice);
                                // Convert.ToDateTime(null) gives DateTime.MinValue, so a null
                                // result is never later than the release time. A time equal to
                                // time_rilascio does not count, because the test is strict.
                                if (result != DBNull.Value && Convert.ToDateTime(result) > time_rilascio)
                                {
                                    list.Add(paziente);
                                    // Stopping at the first newer table adds each patient only
                                    // once and skips the queries for the remaining tables.
                                    break;
                                }
                            }
                        }
                        else //aggiungo a prescindere
                        {
                            list.Add(paziente);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to retrieve patiant list ", ex);
                    throw;
                }
            }
            return list;
        }



        /// <summary>
        /// The same per-table check as FindPatientsDetailToSyncByMaxTimeLast, applied to patient
        /// keys only, so it returns codes without loading patient details.
        /// </summary>
        public List<string> FindPatientToSyncByMaxTimeLast(string userId, DateTime time_rilascio, bool findOnlyChange)
        {
            List<string> list = new List<string>();
            using (DbConnection connection = CreateConnection())
            {
                try
                {
                    foreach (PatientKey codice in GetPatientKeyToSync(connection, userId))
                    {
                        if (findOnlyChange) //lo invio solo se almeno una tabella ha una modifica più recente di time_rilascio
                        {
                            foreach (String tableName in MilleBridgeUtility.SyncOrderTables)
                            {
                                object result = GetMaxTimeLastByTableName(connection, tableName, codice.codice);
                                if (result != DBNull.Value && Convert.ToDateTime(result) > time_rilascio)
                                {
                                    list.Add(codice.codice);
                                    break;
                                }
                            }
                        }
                        else //aggiungo a prescindere
                        {
                            list.Add(codice.codice);
                        }

                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to retrieve patiant list ", ex);
                    throw;
                }
            }
            return list;
        }//FindPatientToSyncByMaxTimeLast

        /// <summary>
        /// Checks a single patient: true as soon as any table in SyncOrderTables has a max
        /// time_last after time_rilascio, false if none does. Errors are logged and rethrown.
        /// Example: release 10:00 and the latest table change at exactly 10:00 gives false.
        /// </summary>
        public bool IsPatientToSyncByMaxTimeLast(string patientCode, DateTime time_rilascio)
        {            
            using (DbConnection connection = CreateConnection())
            {
                try
                {
                     foreach (String tableName in MilleBridgeUtility.SyncOrderTables)
                     {
                        object result = GetMaxTimeLastByTableName(connection, tableName, patientCode);
                        if (result != DBNull.Value && Convert.ToDateTime(result) > time_rilascio)
                        {
                                return true;
                         }
                    }
                     return false;
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to retrieve patient list ", ex);
                    throw;
                }
            }
        }//IsPatientToSyncByMaxTimeLast

        /// <summary>
        /// Sets the user's id_sincro to the database's current time, formatted as text by TO_CHAR,
        /// so the stored value uses the database clock, not the client's. Errors are logged and
        /// swallowed, and matching no user is not an error, so the caller cannot tell whether
        /// anything changed.
        /// </summary>
        public void updateIdSincroToNow(Beans.IdMwUser userId)
        {
            string sql = string.Empty;
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    sql = string.Empty;

                    using (System.Data.Common.DbCommand command = connection.CreateCommand())
                    {
                        sql = "UPDATE users SET id_sincro = TO_CHAR(now(),'YYYY-MM-DD HH24:MI:SS') WHERE userid = @userid";
                        AddParameter(command, "@userid", DbType.String, userId.IdStr);
                        command.CommandText = sql;
                        command.CommandType = System.Data.CommandType.Text;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to updateIdSincroToNow: ",ex);
            }
        }

        #endregion Synchronization area

        #region SystemTables

        /// <summary>
        /// Runs the base select through LoadData with the filter and returns the first match, or
        /// null when there is none.
        /// </summary>
        public pharmabook_full_upd LoadPharmaBookFull(Elvetia.SqlFilter.Criterion.ICriterion filter)
        {
            var res = LoadData<pharmabook_full_upd>("select * from pharmabook_full_upd", filter);
            if (res.Count > 0)
                return res[0];
            else
                return null;
        }//LoadPharmaBookFull

        /// <summary>
        /// The same as the overload above, but sortAndGroup is passed to LoadData, so which row
        /// counts as first depends on that ordering.
        /// </summary>
        public pharmabook_full_upd LoadPharmaBookFull(Elvetia.SqlFilter.Criterion.ICriterion filter, string sortAndGroup)
        {
            var res = LoadData<pharmabook_full_upd>("select * from pharmabook_full_upd", filter, sortAndGroup);
            if (res.Count > 0)
                return res[0];
            else
                return null;
        }//LoadPharmaBookFull

        public List<pharmabook_full_upd> LoadPharmaBookFullList(Elvetia.SqlFilter.Criterion.ICriterion filter)
        {
            return LoadData<pharmabook_full_upd>("select * from pharmabook_full_upd", filter);
        }//LoadPharmaBookFullList

        /// <summary>
        /// Reads now() from the database. On any error, or a null scalar, it returns 2000-01-01, so
        /// a caller cannot tell that fallback from a real reading without comparing against it;
        /// errors are only logged.
        /// </summary>
        public DateTime GetCurrentTimeDataBase()
        {
            DateTime time_out = new DateTime(2000, 1, 1);

            object current_time = null;

            string sql = @"select now() as nowdb";

            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = sql;

                        current_time = cmd.ExecuteScalar();
                    }//using
                }//using

                if (current_time != null)
                {
                    time_out = Convert.ToDateTime(current_time);
                }


            }

            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return time_out;

        }//GetCurrentTimeDataBase

        /// <summary>
        /// Returns the database's current UTC time, or null on failure. The direct cast to DateTime
        /// throws when the scalar is DBNull or another type, and that is caught, logged, and also
        /// gives null.
        /// </summary>
        public DateTime? GetCurrent_UTCTime_FromDataBase()
        {
            string sql = @"SELECT (NOW() AT TIME ZONE 'UTC') AS nowdb";
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (System.Data.Common.DbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = sql;

                        return ((System.DateTime)cmd.ExecuteScalar());
                    }//using
                }//using

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return null;

        }//GetCurrent_UTCTime_FromDataBase
        #endregion SystemTables

        #endregion private method

        #region SyncLocal

        /// <summary>
        /// Exports each requested table into one JSON object keyed by table name. For each entry it
        /// raises the progress event, opens a reader with the entry's where and order conditions,
        /// and maps the rows with DataReaderMapToList. That mapper is called through reflection,
        /// with the entry's own runtime type as its type argument, so the class of each OptionSync
        /// entry decides how its rows map. A table name listed twice makes JObject.Add throw.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject SystemTableLoad(List<SyncMLContract.OptionSync> Tables)
        {

            Newtonsoft.Json.Linq.JObject ArchivioTabelle = new Newtonsoft.Json.Linq.JObject();


            using (DbConnection connection = CreateConnection())
            {
                int recordProcessed = 0;

                foreach (SyncMLContract.OptionSync table in Tables)
                {
                    // The counter goes up before the notification, so the first event reports 1 of
                    // Tables.Count.
                    recordProcessed++;
                    if (NotifyRecordAffected != null)
                    {
                        NotifyRecordAffected(null, new RecordArgs("Export " + table.TableName, string.Empty, recordProcessed, Tables.Count));
                    }
                    var loaded = typeof(MilleBridgeUtility).GetMethod("DataReaderMapToList")
                                                           .MakeGenericMethod(new[] { table.GetType() })
                                                           .Invoke(null, new object[] { readerFromWhere(connection, table.TableName, table.WhereCondition, table.OrderCondition) });


                    ArchivioTabelle.Add(table.TableName, Newtonsoft.Json.Linq.JToken.FromObject(loaded));

                }
            }


            return ArchivioTabelle;

        }

        /// <summary>
        /// The &amp;= operator does not short-circuit, so every table is truncated even after one
        /// fails; the result is false if any failed. Example: outcomes true, false, true give
        /// false, and all three truncations run.
        /// </summary>
        public bool SystemTablesTruncate(List<string> system_tables)
        {
            bool result = true;

            foreach (string s in system_tables)
            {
                result &= _truncateSystemTable(s);
            }
            return result;
        }

        /// <summary>
        /// Chooses the import path by the type of the first element only, so the list is expected
        /// to hold one kind of object: IUpdater objects, ICatalogue objects, or plain beans turned
        /// into DataRows. For the DataRow path, mustDeleteAll is passed as forceInsert. Null or
        /// empty input returns 0. On the two paths shown here, a failure returns -1.
        /// </summary>
        public int StoreSystemTable(List<object> dataList,bool mustDeleteAll,string whereCondition)
        {
            int out_value = 0;

            if (dataList == null || dataList.Count == 0)
            {
                return out_value;
            }

            if (dataList[0] is MilleBridge.DBModel.IUpdater)
            {
                out_value += InsertUpdaterObjects(dataList, mustDeleteAll, whereCondition);
                return out_value;
            }

            if (dataList[0] is MilleBridge.DBModel.ICatalogue)
            {
                out_value += InsertCatalogueObjects(dataList, mustDeleteAll, whereCondition);
                return out_value;
            }

            List<DataRow> rows = new List<DataRow>();
            rows = PrepareBeans(dataList);
            out_value += InsertSystemTableDataRows(rows, mustDeleteAll, whereCondition);

            return out_value;
        }



        /// <summary>
        /// Upserts catalogue objects in a single transaction. The table schema and name come from
        /// converting the parent of the first item, found by reflection and named after the item's
        /// base type. Each item is checked for existence with a select of "1", then updated or
        /// inserted. With mustDeleteAll, marker columns are cleared before the loop and unmarked
        /// rows are deleted after it. Returns the total affected rows, or -1 after a rollback, with
        /// the message in _last_error.
        /// </summary>
        private int InsertCatalogueObjects(List<object> dataList, bool mustDeleteAll, string whereCondition)
        {
            int out_value = 0;
            if (dataList == null || dataList.Count <= 0)
            {
                return out_value;
            }//if


            using (DbConnection connection = CreateConnection())
            {
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    DbCommand checkIfCmd = null;
                    DbCommand insertCmd = null;
                    DbCommand updateCmd = null;

                    try
                    {

                        DataTable rowTemplate = MilleBridgeUtility.ObjectToTableConvert(GetParentByReflection(dataList[0]), dataList[0].GetType().BaseType.Name,true);


                        string tableName = rowTemplate.TableName;

                        int ln_list = dataList.Count;


                        // The delete after the loop removes every row whose marker column is still
                        // null. So when mustDeleteAll is set, a row survives only if the insert or
                        // update for an item writes a non-null value into that column.
                        if (mustDeleteAll == true)
                        {
                            DbCommand clearMarkerCmd = connection.CreateCommand();
                            clearMarkerCmd.Transaction = transaction;
                            // whereCondition only narrows which markers are cleared here. The
                            // delete further down has no WHERE beyond the null marker, so it
                            // removes every unmarked row in the table.
                            clearMarkerCmd.CommandText = "UPDATE " + tableName + " SET " + ((MilleBridge.DBModel.ICatalogue)dataList[0]).delete_marker_cloumn + "  = null"; 
                            if (!string.IsNullOrEmpty(whereCondition))
                            {
                                clearMarkerCmd.CommandText += " WHERE " + whereCondition;
                            }
                            clearMarkerCmd.CommandType = CommandType.Text;
                            clearMarkerCmd.ExecuteNonQuery();
                            clearMarkerCmd.Dispose();
                            clearMarkerCmd = null;
                        }



                        // The command is built once from the template and reused for every item;
                        // ExecuteScalar returns null when no row matches the item's key values,
                        // and that selects the insert.
                        checkIfCmd = MilleBridgeUtility.BuildIfExistCommand(connection, transaction, rowTemplate, "1");

                        var preserved_condition = ((MilleBridge.DBModel.ICatalogue)dataList[0]).PreserveCustomCondition;

                        // custom_cloumns and PreserveCustomCondition are read from the first item
                        // only and passed to the update builder, so every item in the list shares
                        // them.
                        updateCmd = MilleBridgeUtility.BuildUpdateCommand(connection, transaction, rowTemplate, Provider, ((MilleBridge.DBModel.ICatalogue)dataList[0]).custom_cloumns, preserved_condition);
                        insertCmd = MilleBridgeUtility.BuildInsertCommand(connection, transaction, rowTemplate, Provider);

                        for (int i = 0; i < ln_list; i++)
                        {
                            ICatalogue currentRow = dataList[i] as ICatalogue;
                            DbCommand dbcmd = null;
                            //  linebyline

                            MilleBridgeUtility.setParameterOncommand(checkIfCmd, currentRow);

                            var result = checkIfCmd.ExecuteScalar();

                            if (result == null)
                            {
                                dbcmd = insertCmd;
                            }
                            else
                            {
                                dbcmd = updateCmd;
                            }


                            if (dbcmd != null)
                            {
                                //   linebyline
                                MilleBridgeUtility.setParameterOncommand(dbcmd, currentRow);
                                // out_value is the running total of affected rows across inserts
                                // and updates, and the progress event reports that total against
                                // the item count, not the item index.
                                out_value += dbcmd.ExecuteNonQuery();

                                if (NotifyRecordAffected != null)
                                {
                                    NotifyRecordAffected(null, new RecordArgs("Import " + tableName, string.Empty, out_value, ln_list));
                                }
                            }


                               
                        }

                        if (mustDeleteAll == true)
                        {
                            DbCommand deleteCmd = connection.CreateCommand();
                            deleteCmd.Transaction = transaction;
                            deleteCmd.CommandText = "DELETE FROM " + tableName + " WHERE " + ((MilleBridge.DBModel.ICatalogue)dataList[0]).delete_marker_cloumn + " is null";
                            deleteCmd.CommandType = CommandType.Text;
                            deleteCmd.ExecuteNonQuery();
                            deleteCmd.Dispose();
                            deleteCmd = null;
                        }



                        // Commit happens only after every item and the sweep have succeeded. Any
                        // exception rolls back the whole import and is not rethrown or logged; the
                        // caller has to check for -1 and read _last_error.
                        transaction.Commit();


                    }
                    catch (DbException ex)
                    {
                        out_value = -1;
                        transaction.Rollback();
                        _last_error = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        out_value = -1;
                        transaction.Rollback();
                        _last_error = ex.Message;
                    }
                    finally
                    {
                        // The three reused commands are disposed here whatever the outcome; the
                        // transaction and connection are disposed by their using blocks.
                        if (checkIfCmd != null)
                        {
                            checkIfCmd.Dispose();
                            checkIfCmd = null;
                        }
                        
                        if (insertCmd != null)
                        {
                            insertCmd.Dispose();
                            insertCmd = null;
                        }
                        if (updateCmd != null)
                        {
                            updateCmd.Dispose();
                            updateCmd = null;
                        }
                    }
                }
            }



            return out_value;


        }//InsertCatalogueObjects


        /// <summary>
        /// Imports rows in one transaction, building commands again each time the table name
        /// changes from the previous row. With forceInsert, each table's rows are deleted
        /// (optionally filtered by whereCondition) when its run starts, and every row is then
        /// inserted without a check. Otherwise each row is checked and updated or inserted. Rows of
        /// one table must therefore be contiguous: with forceInsert, the order A, A, B, A deletes A
        /// twice and keeps only the last A row.
        /// </summary>
        public int InsertSystemTableDataRows(List<DataRow> rows, bool forceInsert, string whereCondition)
        {
            int out_value = 0;

            using (DbConnection connection = CreateConnection())
            {

                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    DbCommand checkIfCmd = null;
                    DbCommand insertCmd = null;
                    DbCommand updateCmd = null;

                    DataRow current_row = null;

                    try
                    {
                        string currentTable = null;
                        string column_list_to_update = string.Empty;

                        foreach (DataRow row in rows)
                        {
                            current_row = row;

                            // Commands are cached by table name, not by DataTable instance, so
                            // rows from separate one-row tables of the same type share commands
                            // built from the first row's schema.
                            if (currentTable == null || !currentTable.Equals((row.Table.TableName)))
                            {
                                currentTable = row.Table.TableName;
                                column_list_to_update = string.Empty;

                                if (forceInsert == false)
                                {

                                    if (checkIfCmd != null)
                                    {
                                        checkIfCmd.Dispose();
                                        checkIfCmd = null;
                                    }
                                    checkIfCmd = MilleBridgeUtility.BuildIfExistCommand(connection, transaction, row.Table, "1");
                                    
                                    

                                    if (updateCmd != null)
                                    {
                                        updateCmd.Dispose();
                                        updateCmd = null;
                                    }

                                    if (row.Table.TableName.Equals(typeof(MilleBridge.DBModel.elenco_tabelle).Name))
                                    {
                                        // For elenco_tabelle, the list "|tableid|" goes to
                                        // BuildUpdateCommand as the columns to update; every other
                                        // table uses an empty list.
                                        column_list_to_update = "|tableid|";
                                    }



                                    updateCmd = MilleBridgeUtility.BuildUpdateCommand(connection, transaction, row.Table, Provider, column_list_to_update);
                                }
                                else
                                {
                                    DbCommand deleteCmd = connection.CreateCommand();
                                    deleteCmd.Transaction = transaction;
                                    deleteCmd.CommandType = CommandType.Text;
                                    deleteCmd.CommandText = "DELETE FROM " + row.Table.TableName + (string.IsNullOrEmpty(whereCondition) ? "" : " WHERE " + whereCondition);
                                    deleteCmd.ExecuteNonQuery();
                                    deleteCmd.Dispose();
                                }


                               
                                

                                if (insertCmd != null)
                                {
                                    insertCmd.Dispose();
                                    insertCmd = null;
                                }
                                insertCmd = MilleBridgeUtility.BuildInsertCommand(connection, transaction, row.Table, Provider);
                            }

                            object result = null;
                            DbCommand dbcmd = null;

                            // In forceInsert mode no check runs, so result stays null and the
                            // insert command is always chosen.
                            if (forceInsert == false)
                            {
                                MilleBridgeUtility.setParameterOncommand(checkIfCmd, row);

                                result = checkIfCmd.ExecuteScalar();
                            }

                            if (result == null)
                            {
                                dbcmd = insertCmd;
                            }
                            else
                            {
                                dbcmd = updateCmd;
                            }


                            if (dbcmd != null)
                            {
                                MilleBridgeUtility.setParameterOncommand(dbcmd, row);                                
                                out_value += dbcmd.ExecuteNonQuery();
                            }

                        }//foreach


                        // Committing once makes the import all or nothing: a failure on any row
                        // undoes the deletes, updates and inserts of every table before it.
                        transaction.Commit();
                    }
                    catch (DbException ex)
                    {
                        out_value = -1;
                        transaction.Rollback();

                        // current_row is the row being processed when the failure happened; it is
                        // set before any command for that row runs.
                        BuildErrorDetail(current_row);
                        _last_error = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        out_value = -1;
                        transaction.Rollback();
                        BuildErrorDetail(current_row);
                        _last_error = ex.Message;
                    }
                    finally
                    {
                        if (checkIfCmd != null)
                        {
                            checkIfCmd.Dispose();
                            checkIfCmd = null;
                        }
                        if (insertCmd != null)
                        {
                            insertCmd.Dispose();
                            insertCmd = null;
                        }
                        if (updateCmd != null)
                        {
                            updateCmd.Dispose();
                            updateCmd = null;
                        }
                    }//try
                }//using transaction
            }//using



            return out_value;
        }//InsertSystemTableDataRows

        /// <summary>
        /// Formats a row as "Row data -&gt;" followed by one "name : value " line per column, e.g.
        /// "codice : 12 " then "nome : X ", using the column order of the row's table.
        /// </summary>
        private string BuildErrorDetail(DataRow current_row)
        {
            StringBuilder erroreDetail = new StringBuilder();
            erroreDetail.Append("Row data ->");
            erroreDetail.Append(Environment.NewLine);

            foreach (DataColumn colonna in current_row.Table.Columns)
            {

                erroreDetail.AppendFormat("{0} : {1} ", colonna.ColumnName, current_row[colonna.ColumnName]);
                erroreDetail.Append(Environment.NewLine);
            }


            return erroreDetail.ToString();
        }

 
        #endregion SyncLocal
    }//class
}//namespace
