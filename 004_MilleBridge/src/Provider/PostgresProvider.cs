/*
 * Implements IProvider for PostgreSQL through Npgsql. It keeps no schema: ReadTableSchema does
 * nothing, and ConditionalParseParameter emits untyped '@col AS col' items. The conditional insert
 * is a data-modifying CTE that inserts only when no matching row exists. PrepareParameter sets
 * each parameter's DbType from its CLR type.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using log4net;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Dialect;
using Elvetia.SqlFilter.Driver;

namespace MilleBridge.Provider
{





    public class PostgresProvider : IProvider
    {
        private IDialect dialect = new PostGreSqlDialect();


        private int timeout;

        public PostgresProvider(int timeout)
        {
            this.timeout = timeout;
        }


        public DbDataReader readerDbParameter(DbConnection connection,string sql, Dictionary<string,Object> parameters)
        {
            using (DbCommand command = connection.CreateCommand())
            {

                // The command timeout is raised to at least timeout, and a larger driver default
                // is kept.
                if (command.CommandTimeout < timeout) {
                    command.CommandTimeout = timeout;
                }
            

                // A null dictionary simply means the command has no parameters.
                if(parameters != null)
                {
                    foreach (KeyValuePair<string, Object> kvParam in parameters)
                    {
                        command.Parameters.Add(CreateParameter(command,kvParam.Key, kvParam.Value));
                    }
                }
                
    

                command.CommandText = sql;

                return command.ExecuteReader();
            }

        }

        private DbParameter CreateParameter(DbCommand Command, string Name, Object value)
        {
            DbParameter par = Command.CreateParameter();
            par.ParameterName = Name;
            // ADO.NET expects DBNull.Value, not null, for a database NULL, so null values are
            // converted here.
            par.Value = value == null ? DBNull.Value : value;
            return par;
        }


        public string ManageDatabaeKeyword(string columnName)
        {
           // No column names are quoted for PostgreSQL; every name comes back unchanged.
           return columnName;
        }

        public string ConditionalSqlInsert()
        {
            // Inserts the row only if no row matches #INNER_PK#, and leaves an existing row
            // unchanged. In PostgreSQL the outer SELECT sees the snapshot from before the CTE's
            // insert, so it returns data_upd only when the row already existed and returns no row
            // after a fresh insert.
            return "WITH pippo as ( INSERT INTO #TABLENAME# (#COLUMNS#) " +
                                "(SELECT #VALUES# WHERE NOT EXISTS " +
                                                       "(Select 1 From #TABLENAME# tbl " +
                                                            "WHERE #INNER_PK#))) " +
                                                            "Select data_upd From #TABLENAME# tbl WHERE #OUTER_PK#";
        }

        public string ConditionalParseParameter(string columnName)
        {
            // For example, 'nome' gives @nome AS nome, with no CAST added.
            return "@" + columnName + " AS " + columnName;
        }

        /// <summary>
        /// Nothing is read because no casts are built for this provider.
        /// </summary>
        public void ReadTableSchema(DbConnection connection, DbTransaction transaction, string tablename)
        {
            
        }

        public DbDataReader GetReader(DbConnection connection, string sql, ICriterion filter, string sortAndGroup)
        {
            using (DbCommand command = GenericCommandComposer.GenerateDbCommand(GetDialect(), connection, null, sql, filter, sortAndGroup))
            {
                return command.ExecuteReader();

            }
        }


        public IDialect GetDialect()
        {
            return dialect;
        }

        public void PrepareParameter(DbParameter param, Type DataType)
        {

            // Maps the CLR type name to DbType with a case-insensitive parse, e.g. Int32 ->
            // DbType.Int32 and String -> DbType.String. A nullable type maps as its underlying
            // type; byte[] and char, which have no DbType member of the same name, are mapped here.
            Type baseType = Nullable.GetUnderlyingType(DataType) ?? DataType;
            // Nullable.GetUnderlyingType throws ArgumentNullException for a null DataType. A type
            // with no DbType member of the same name, such as TimeSpan, makes Enum.Parse throw
            // ArgumentException.
            if (baseType == typeof(byte[]))
                param.DbType = DbType.Binary;
            else if (baseType == typeof(char))
                param.DbType = DbType.StringFixedLength;
            else
                param.DbType = (DbType)Enum.Parse(typeof(DbType), baseType.Name, true);

        }
    }
}
