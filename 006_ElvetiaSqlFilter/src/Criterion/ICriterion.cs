/*
 * Every filter piece renders itself as SQL text plus its bound parameters, using the dialect for
 * operator text and parameter names.
 */
using Elvetia.SqlFilter.Dialect;
using Elvetia.SqlFilter.SqlCommand;

namespace Elvetia.SqlFilter.Criterion
{
  public interface ICriterion
  {
    SqlString ToSqlString(IDialect dialect);
  }
}
