/*
 * Renders a pattern match of a field against one string parameter, using the case-insensitive
 * operator when that was requested.
 */
using System;
using Elvetia.SqlFilter.SqlCommand;
using System.Data;

using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class LikeExpression : ICriterion
  {
    private String _fieldName;
    private String _fieldValue;

    private bool _caseInsensitive;

    public LikeExpression(string fieldName, string fieldValue, bool caseInsensitive)
    {
      _fieldName = fieldName;
      _fieldValue = fieldValue;
      _caseInsensitive = caseInsensitive;
    }

    public SqlString ToSqlString(IDialect dialect)
    {
      // The operator name goes through the dialect, and the dialects shown return it unchanged, so
      // the SQL contains ILIKE or LIKE as written.
      string like = _caseInsensitive ? dialect.GetOperator("ILIKE") : dialect.GetOperator("LIKE");
      string parameter = dialect.GetNewParameter();

      // The pattern is bound exactly as given, so any wildcards must already be in it, and it is
      // always typed DbType.String.
      return new SqlString(
        string.Format("{0} {1} {2}", _fieldName, like, parameter),
        new SqlParameter[] { new SqlParameter(DbType.String, parameter, _fieldValue) });
    }
  }
}
