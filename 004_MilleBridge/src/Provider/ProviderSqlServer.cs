using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Dialect;
using Elvetia.SqlFilter.Driver;

namespace MilleBridge.Provider
{
    /// <summary>
    /// SQL Server implementation ("System.Data.SqlClient"): like PostgreSQL, parameters are bound
    /// without casts and schema reading is not needed; filters are composed with the SQL Server
    /// dialect.
    /// </summary>
    public class ProviderSqlServer : IProvider
    {
        private IDialect dialect = new SqlServerDialect();

        private int timeout;

        public ProviderSqlServer(int timeout)
        {
            this.timeout = timeout;
        }

        /// <summary>
        /// The command timeout is only raised to the configured value, never lowered. A null
        /// parameters dictionary is allowed, and null values are sent as DBNull.Value.
        /// </summary>
        public DbDataReader readerDbParameter(DbConnection connection, string sql, Dictionary<string, Object> parameters)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                if (command.CommandTimeout < timeout)
                {
                    command.CommandTimeout = timeout;
                }

                if (parameters != null)
                {
                    foreach (KeyValuePair<string, Object> kvParam in parameters)
                    {
                        command.Parameters.Add(CreateParameter(command, kvParam.Key, kvParam.Value));
                    }
                }

                command.CommandText = sql;

                return (DbDataReader)command.ExecuteReader();
            }
        }

        private DbParameter CreateParameter(DbCommand Command, string Name, Object value)
        {
            DbParameter par = Command.CreateParameter();
            par.ParameterName = Name;
            par.Value = value == null ? DBNull.Value : value;
            return par;
        }

        public string ManageDatabaeKeyword(string columnName)
        {
            return columnName;
        }

        /// <summary>
        /// Same result as the PostgreSQL template: the first statement reads data_upd of the row
        /// matching #OUTER_PK# (no row when the record is new, so the scalar is null), the second
        /// inserts the values only when no row matches #INNER_PK#.
        /// </summary>
        public string ConditionalSqlInsert()
        {
            return "SELECT data_upd FROM #TABLENAME# tbl WHERE #OUTER_PK#; " +
                   "INSERT INTO #TABLENAME# (#COLUMNS#) " +
                   "SELECT #VALUES# WHERE NOT EXISTS " +
                        "(SELECT 1 FROM #TABLENAME# tbl WHERE #INNER_PK#)";
        }

        public string ConditionalParseParameter(string columnName)
        {
            return "@" + columnName + " AS " + columnName;
        }

        public void ReadTableSchema(DbConnection connection, DbTransaction transaction, string tablename)
        {

        }

        public DbDataReader GetReader(DbConnection connection, string sql, ICriterion filter, string sortAndGroup)
        {
            using (DbCommand command = GenericCommandComposer.GenerateDbCommand(GetDialect(), connection, null, sql, filter, sortAndGroup))
            {
                return (DbDataReader)command.ExecuteReader();
            }
        }

        public IDialect GetDialect()
        {
            return dialect;
        }

        /// <summary>
        /// Maps the CLR type name to the DbType of the same name (case-insensitive), as the
        /// PostgreSQL provider does.
        /// </summary>
        public void PrepareParameter(DbParameter param, Type DataType)
        {
            param.DbType = (DbType)Enum.Parse(typeof(DbType), DataType.Name, true);
        }
    }
}
