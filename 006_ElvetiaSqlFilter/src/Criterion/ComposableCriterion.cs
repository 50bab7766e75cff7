/*
 * Wraps a criterion so it can be extended in place: And and Or replace the wrapped criterion, and
 * rendering always uses the latest one.
 */
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class ComposableCriterion : ICriterion
	{
    protected ICriterion _crit;

    public ComposableCriterion(ICriterion crit)
		{
      _crit = crit;
		}
    public ICriterion And(ICriterion criterion)
    {
      // Returns the new composite rather than this wrapper, so further And or Or calls must go
      // through the wrapper itself.
      _crit = new CompositeExpression("AND", _crit, criterion);
      return _crit;
    }

    public ICriterion Or(ICriterion criterion)
    {
      _crit = new CompositeExpression("OR", _crit, criterion);
      return _crit;
    }

    public SqlString ToSqlString(IDialect dialect)
    {
      return _crit.ToSqlString(dialect);
    }
  }
}
