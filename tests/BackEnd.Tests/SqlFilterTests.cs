/*
 * Builds criteria with Restrictions, lets GenericCommandComposer add them to a PostgreSQL query
 * over the pg_type catalog, and checks the rows returned. A second test checks that a missing
 * filter leaves the command with no WHERE and no parameters.
 */
using System.Collections.Generic;
using System.Data;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Dialect;
using Elvetia.SqlFilter.Driver;
using Xunit;

namespace BackEnd.Tests
{
    public class SqlFilterTests
    {
        /// <summary>
        /// Runs the filter against pg_type with ORDER BY typname and returns the names in that
        /// order.
        /// </summary>
        static List<string> Names(ICriterion filter)
        {
            var names = new List<string>();
            using (var cnn = Db.Open())
            using (var cmd = GenericCommandComposer.GenerateDbCommand(new PostGreSqlDialect(), cnn, null,
                "SELECT typname FROM pg_type", filter, "ORDER BY typname"))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) names.Add(r.GetString(0));
            return names;
        }

        [Fact]
        public void CriteriaBecomeParametersAndFilterRows()
        {
            // ILike("BOOL") matches "bool" regardless of case but not "_bool", which pg_type also
            // holds, so no wildcards are added. With Eq on int4 and "text" excluded, the result is
            // bool and int4.
            var filter = Restrictions.And(
                Restrictions.Or(Restrictions.Eq("typname", DbType.String, "int4"), Restrictions.ILike("typname", "BOOL")),
                Restrictions.IsNotNull("typname"),
                Restrictions.NotIn("typname", DbType.String, new List<object> { "text" }));
            Assert.Equal(new[] { "bool", "int4" }, Names(filter));
        }

        [Fact]
        public void NoFilterAddsNoWhere()
        {
            using (var cnn = Db.Open())
            using (var cmd = GenericCommandComposer.GenerateDbCommand(new PostGreSqlDialect(), cnn, null, "SELECT 1", null, null))
            {
                Assert.DoesNotContain("WHERE", cmd.CommandText);
                Assert.Empty(cmd.Parameters);
            }
        }
    }
}
