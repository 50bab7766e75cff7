/*
 * Renders a negated pattern match of a field against one string parameter, switching to the
 * case-insensitive form when that was requested.
 */
using System;
using Elvetia.SqlFilter.SqlCommand;
using System.Data;

using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class NotLikeExpression : ICriterion
  {
    private String _fieldName;
    private String _fieldValue;

    private bool _caseInsensitive;
    
    public NotLikeExpression(string fieldName, string fieldValue, bool caseInsensitive)
    {
      _fieldName = fieldName;
      _fieldValue = fieldValue;
      _caseInsensitive = caseInsensitive;
    }

    public SqlString ToSqlString(IDialect dialect)
    {
      // Both operator names pass through the dialect, and the dialects shown return them exactly
      // as written.
      string like = _caseInsensitive ? dialect.GetOperator("NOT ILIKE") : dialect.GetOperator("NOT LIKE");
      string parameter = dialect.GetNewParameter();

      // The pattern is bound unchanged as a DbType.String parameter, so the caller must supply any
      // wildcards.
      return new SqlString(
        string.Format("{0} {1} {2}", _fieldName, like, parameter),
        new SqlParameter[] { new SqlParameter(DbType.String, parameter, _fieldValue) });
    }
  }
}
