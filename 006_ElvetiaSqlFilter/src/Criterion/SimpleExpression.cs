/*
 * Renders a binary comparison between a field and one typed parameter, with the operator text
 * supplied by the caller and mapped through the dialect.
 */
using System;
using Elvetia.SqlFilter.SqlCommand;
using System.Data;

using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class SimpleExpression : ICriterion
  {
    private String _fieldName;
    private DbType _dbType;
    private Object _fieldValue;
    private String _op;

    public SimpleExpression(string fieldName, DbType dbType, Object fieldValue, string op)
    {
      _fieldName = fieldName;
      _dbType = dbType;
      _fieldValue = fieldValue;
      _op = op;
    }

    public SqlString ToSqlString(IDialect dialect)
    {
      string op = dialect.GetOperator(_op);
      // Each render draws a new name, so rendering the same criterion twice with one dialect gives
      // @p0 the first time and then @p1.
      string parameter = dialect.GetNewParameter();

      return new SqlString(
        string.Format("{0} {1} {2}", _fieldName, op, parameter),
        new SqlParameter[] { new SqlParameter(_dbType, parameter, _fieldValue) });
    }
  }
}
