/*
 * Assembles a database command from a base query, an optional rendered filter and optional
 * trailing text, then copies the filter's parameters onto the command. Each piece goes on its own
 * line. So a query, a filter "a = @p0" and "ORDER BY a" become four lines: the query, WHERE, the
 * condition and the ordering.
 */
using System.Text;
using System.Data.Common;
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Criterion;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Driver
{
  public class GenericCommandComposer
  {
    public static DbCommand GenerateDbCommand(IDialect dialect, DbConnection connection, DbTransaction transaction, string query, ICriterion filter, string sortAndGroup)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine(query);

      SqlString filterString = null;
      if (filter != null)
      {
        // The filter renders exactly once, here, so the parameter names in the SQL text match the
        // ones copied onto the command below.
        filterString = filter.ToSqlString(dialect);
        sb.AppendLine("WHERE");
        sb.AppendLine(filterString.Sql);
      }

      if (!string.IsNullOrEmpty(sortAndGroup))
        sb.AppendLine(sortAndGroup);

      // The command is returned to the caller without being disposed.
      DbCommand command = connection.CreateCommand();
      if (transaction != null)
        command.Transaction = transaction;
      string sql = sb.ToString();
      command.CommandText = sql;

      // Add parameters
      if (filterString != null && filterString.SqlParameters != null)
      {
        foreach (Elvetia.SqlFilter.SqlCommand.SqlParameter sqlParameter in filterString.SqlParameters)
        {
          DbParameter parameter = command.CreateParameter();
          parameter.DbType = sqlParameter.Type;
          parameter.Value = sqlParameter.Value;
          parameter.ParameterName = sqlParameter.Name;
          command.Parameters.Add(parameter);
        }
      }

      return command;
    }
  }
}
