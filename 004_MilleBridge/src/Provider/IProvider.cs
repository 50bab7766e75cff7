/*
 * Declares database-specific operations: readers built from named parameters or from an ICriterion
 * filter plus sort and group text, engine-specific column naming and insert SQL, schema reads
 * inside a transaction, parameter typing, and the IDialect in use.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Dialect;
using SyncMLContract;

namespace MilleBridge.Provider
{
    public interface IProvider
    {
        DbDataReader readerDbParameter(DbConnection connection, string sql, Dictionary<string, object> parameters);

        DbDataReader GetReader(DbConnection connection, string sql, ICriterion filter, string sortAndGroup);

        string ManageDatabaeKeyword(string columnName);

        string ConditionalSqlInsert();

        string ConditionalParseParameter(string columnName);

        void ReadTableSchema(DbConnection connection, DbTransaction transaction, string tablename);

        void PrepareParameter(DbParameter param, Type DataType);

        IDialect GetDialect();
    }
}
