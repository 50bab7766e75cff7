/*
 * Pairs SQL text with the parameters its placeholders refer to, and both are set only in the
 * constructor.
 */
namespace Elvetia.SqlFilter.SqlCommand
{
  /// <summary>
  /// Encapsulates an SQL statement with its parameters.
  /// </summary>
  public class SqlString
  {
    #region Private properties
    string _sql;
    SqlParameter[] _sqlParameters;
    #endregion

    #region Constructors
    /// <summary>
    /// Leaves SqlParameters null, and callers check for that before reading it.
    /// </summary>
    public SqlString(string sql)
    {
      _sql = sql;
    }
    /// <summary>
    /// Chains to the text-only constructor, then keeps the given array without copying it.
    /// </summary>
    public SqlString(string sql, params SqlParameter[] sqlParameters) : this(sql)
    {
      _sqlParameters = sqlParameters;
    }
    #endregion

    #region Access
    public string Sql
    {
      get { return _sql; }
    }

    public SqlParameter[] SqlParameters
    {
      get { return _sqlParameters; }
    }
    #endregion
  }
}
