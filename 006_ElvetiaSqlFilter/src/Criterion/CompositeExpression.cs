/*
 * Joins any number of criteria with one operator, rendering each child in parentheses and
 * gathering the children's parameters in the same order the children were rendered.
 */
using System.Collections.Generic;
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class CompositeExpression : ICriterion
  {
    private string _op;
    private ICriterion[] _expressions;

    public CompositeExpression(string op, params ICriterion[] expressions)
    {
      _op = op;
      _expressions = expressions;
    }

    public SqlString ToSqlString(IDialect dialect)
    {
      string sql = "";
      bool first = true;
      List<SqlParameter> sqlParameterList = new List<SqlParameter>();
      // Children render in array order, and that order fixes the parameter numbering: two equality
      // children under AND give "(a = @p0) AND (b = @p1)".
      foreach (ICriterion expression in _expressions)
      {
        SqlString sqlString = expression.ToSqlString(dialect);
        if (!first)
          sql += " " + dialect.GetOperator(_op) + " ";
        sql += "(" + sqlString.Sql + ")";
        first = false;
        if(sqlString.SqlParameters != null && sqlString.SqlParameters.Length > 0)
          sqlParameterList.AddRange(sqlString.SqlParameters);
      }
      // With no parameters, or with no children (which leaves an empty string), the text-only
      // constructor is used and SqlParameters stays null.
      if(sqlParameterList.Count == 0)
      return new SqlString(sql);
      return new SqlString(sql, sqlParameterList.ToArray());
    }
  }
}
