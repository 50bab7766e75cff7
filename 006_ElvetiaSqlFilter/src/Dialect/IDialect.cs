/*
 * Supplies operator text and fresh parameter names to every criterion while it renders.
 */
using Elvetia.SqlFilter.Criterion;
namespace Elvetia.SqlFilter.Dialect
{
  public interface IDialect
  {
    string GetOperator(string op);
    string GetNewParameter();
  }
}
