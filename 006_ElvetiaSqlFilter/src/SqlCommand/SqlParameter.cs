/*
 * Holds one bound value: its DbType, the name used in the SQL text and the value itself, which are
 * later copied onto a provider parameter.
 */
using System;
using System.Data;

namespace Elvetia.SqlFilter.SqlCommand
{
  public class SqlParameter
  {
    #region Private properties
    DbType _dbType;
    string _name;
    object _value;
    #endregion

    #region Access
    public DbType Type
    {
      get { return _dbType; }
    }

    public string Name
    {
      get { return _name; }
    }

    public object Value
    {
      get { return _value; }
    }
    #endregion

    #region Constructors
    /// <summary>
    /// The name has to match the placeholder that appears in the generated SQL.
    /// </summary>
    public SqlParameter(DbType dbType, string name, object value)
    {
      _name = name;
      _dbType = dbType;
      _value = value;
    }
    #endregion
  }
}
