namespace Elvetia.SqlFilter.Dialect
{
  /// <summary>
  /// Same naming and operator handling as PostGreSqlDialect.
  /// </summary>
  public class SqlServerDialect : IDialect
	{
    int i = 0;
    public string GetOperator(string op)
		{
			return op;
		}

    /// <summary>
    /// Get a new Parameter name
    /// </summary>
    /// <returns>The parameter named beggin with "@"</returns>
    public string GetNewParameter()
		{
      return "@p"+i++;
		}
	}
}
