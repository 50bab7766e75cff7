/*
 * Implements IProvider for Firebird. It runs parameterized readers with a minimum command timeout,
 * passes filtered queries to GenericCommandComposer, and builds an update-or-insert as a MERGE
 * template. Each value in that MERGE is cast to the column's declared type, which ReadTableSchema
 * reads from the system tables and caches for the last table read. ReadTableSchema must therefore
 * run for a table before ConditionalParseParameter is used for its columns. Before the first call
 * currentSchema is null, and the lookup throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using log4net;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Driver;
using Elvetia.SqlFilter.Dialect;

namespace MilleBridge.Provider
{
    public class FirebirdProvider : IProvider
    {
        /// <summary>
        /// Maps Firebird's numeric field-type codes from the system tables to type names that can
        /// be used in a CAST; any code not listed becomes 'UNKNOWN', and VARCHAR and CHAR carry their
        /// length.
        /// </summary>
        const string SELECT_SCHEMA_TABLE = "SELECT lower(r.RDB$FIELD_NAME) AS column_name, " +
                                           "CASE f.RDB$FIELD_TYPE " +
                                               " WHEN 261 THEN 'CLOB' " +
                                               "WHEN 14 THEN 'CHAR('||f.RDB$FIELD_LENGTH||')' " +
                                               " WHEN 40 THEN 'CSTRING' " +
                                               "WHEN 11 THEN 'D_FLOAT' " +
                                               " WHEN 27 THEN 'DOUBLE' " +
                                               "WHEN 10 THEN 'FLOAT' " +
                                               " WHEN 16 THEN CASE WHEN f.RDB$FIELD_SCALE < 0 THEN 'NUMERIC(18,'||(-f.RDB$FIELD_SCALE)||')' ELSE 'BIGINT' END " +
                                               "WHEN 8 THEN 'INTEGER' " +
                                               " WHEN 9 THEN 'QUAD' " +
                                               "WHEN 7 THEN 'SMALLINT' " +
                                               " WHEN 12 THEN 'DATE' " +
                                               " WHEN 13 THEN 'TIME' " +
                                               " WHEN 35 THEN 'TIMESTAMP' "+
                                               "WHEN 37 THEN 'VARCHAR('||f.RDB$FIELD_LENGTH||')' " +
                                               " ELSE 'UNKNOWN' " +
 	                                           "END AS column_type " +
                                           " FROM RDB$RELATION_FIELDS r " +
                                           "LEFT JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME " +
                                           " WHERE r.RDB$RELATION_NAME= @tableName";

        /// <summary>
        /// Column names that ManageDatabaeKeyword wraps in double quotes. Matching is exact and
        /// case-sensitive, so 'LEVEL' passes through unquoted.
        /// </summary>
        private List<string> FirebirdKeyWordToQuote = new List<String>
        {
            "auto",
            "level"
        };

        /// <summary>
        /// Name of the table whose types currentSchema holds. It starts empty, so ReadTableSchema
        /// with an empty name returns early and leaves currentSchema null.
        /// </summary>
        private string currentTable = String.Empty;
        /// <summary>
        /// Maps lowercase column names to CAST type text, for example 'nome' to 'VARCHAR(50)'. It
        /// is null until ReadTableSchema first queries.
        /// </summary>
        private Dictionary<string, string> currentSchema;

        private IDialect dialect = new PostGreSqlDialect();
        private int timeout;

        public FirebirdProvider(int timeout)
        {
            this.timeout = timeout;
        }

        public string ManageDatabaeKeyword(string columnName)
        {
            if (FirebirdKeyWordToQuote.Contains(columnName)) {
                columnName = "\"" + columnName + "\"";
            }

            return columnName;
        }


        public DbDataReader readerDbParameter(DbConnection connection,string sql, Dictionary<string,Object> parameters)
        {
            DbCommand command = connection.CreateCommand();

            // This only raises the timeout: with a default of 30 and a timeout of 60 it becomes
            // 60, while with a timeout of 10 it stays 30.
            if (command.CommandTimeout < timeout) {
                command.CommandTimeout = timeout;
            }

            // parameters must not be null here. Each pair becomes one parameter whose value is
            // passed unchanged.
            foreach (KeyValuePair<string, Object> kvParam in parameters)
            {
                command.Parameters.Add(CreateParameter(command,kvParam.Key, kvParam.Value));
            }

            command.CommandText = sql;

            // The command is not disposed here; the caller owns the returned reader and must close
            // it.
            return command.ExecuteReader();

        }

        private DbParameter CreateParameter(DbCommand Command, string Name, Object value)
        {
            DbParameter par = Command.CreateParameter();
            par.ParameterName = Name;
            par.Value = value;
            return par;
        }

        public string ConditionalSqlInsert()
        {
            // A Firebird MERGE needs a source row set, so the values are selected from
            // RDB$DATABASE, which has exactly one row. A matched row is updated and an unmatched
            // one is inserted. The #NAME# markers are plain text and are not filled in here.
            return "MERGE INTO #TABLENAME# tbl USING (SELECT #VALUES# FROM RDB$DATABASE)dt ON #OUTER_PK# " +
                                     "WHEN matched THEN UPDATE SET #UPDATECOLUMNS# " +
                                     "WHEN NOT matched THEN INSERT (#COLUMNS#) VALUES (#DATACOLUMNS#)";
        }

        public string ConditionalParseParameter(string columnName)
        {
           // For example, 'nome' cached as VARCHAR(50) yields CAST( @nome AS VARCHAR(50)) AS nome,
           // which gives the source column the table's own type.
           return "CAST( @" + columnName + " AS " + ReadTypeFromSchema(columnName) + ") AS " + columnName;
        }

        private string ReadTypeFromSchema(string columnName)
        {
            // Keys are lowercase, so an uppercase name misses here and an empty string is
            // returned.
            if (currentSchema.ContainsKey(columnName)) {
                return currentSchema[columnName];
            }
            return "";
        }

        public void ReadTableSchema(DbConnection connection, DbTransaction transaction, string tablename)
        {
            // Only the last table is cached, so reading A, then B, then A again runs three
            // queries.
            if (tablename.Equals(currentTable))
            {
                return;
            }

            currentTable = tablename;
            currentSchema = new Dictionary<string, string>();

            using (DbCommand commandQuery = connection.CreateCommand())
            {

                if (transaction != null)
                {
                    commandQuery.Transaction = transaction;
                }

                commandQuery.CommandText = SELECT_SCHEMA_TABLE;
                // The name is uppercased because Firebird stores unquoted table names in uppercase
                // in RDB$RELATION_NAME.
                MilleBridgeUtility.AddParametertOnCommand(commandQuery, "@tableName", tablename.ToUpper());

                using (DbDataReader reader = commandQuery.ExecuteReader())
                {

                    if (reader.HasRows)
                    {

                        while (reader.Read())
                        {
                            // Both values are trimmed because the system-table name columns are
                            // fixed-length CHAR and come back padded with blanks.
                            currentSchema.Add(((string)reader[0]).Trim(), ((string)reader[1]).Trim());
                        }
                    }
                }

            }

        }

        public DbDataReader GetReader(DbConnection connection, string sql, ICriterion filter, string sortAndGroup)
        {


            // The command is built with this instance's dialect and no transaction, and it is not
            // disposed; the returned reader is the caller's to close.
            DbCommand command = GenericCommandComposer.GenerateDbCommand(dialect, connection, null, sql, filter, sortAndGroup);

            return command.ExecuteReader();
        }

        public IDialect GetDialect()
        {
            return dialect;
        }

        /// <summary>
        /// Leaves the parameter as given; no DbType is set for Firebird.
        /// </summary>
        public void PrepareParameter(DbParameter param, Type DataType)
        {
           
        }
    }
}
