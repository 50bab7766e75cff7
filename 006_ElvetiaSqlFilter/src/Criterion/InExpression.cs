/*
 * Renders a field-in-list test, giving each value its own dialect-named parameter, with one DbType
 * shared by all the values.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class InExpression : ICriterion
  {
    private String _fieldName;
    private DbType _dbType;
    private List<object> _fieldValues;

    public InExpression(String fieldName, DbType dbType, List<object> fieldValues)
    {
      _fieldName = fieldName;
      _dbType = dbType;
      _fieldValues = fieldValues;
    }

    public SqlString ToSqlString(IDialect dialect)
    {
      List<SqlParameter> parameterList = new List<SqlParameter>();
      string list = "";
      int index = 0;
      // Each value takes the next parameter name, and a comma goes after every value but the last,
      // so [1, 2, 3] with a fresh dialect gives "Id IN ( @p0, @p1, @p2 )".
      foreach (object fieldValue in _fieldValues)
      {
        index++;
        string parameter = dialect.GetNewParameter();
        parameterList.Add(new SqlParameter(_dbType, parameter, fieldValue));
        list += parameter;
        if (index < _fieldValues.Count)
          list += ", ";
      }
      list = list.Trim();
      
      // An empty list yields empty parentheses and an empty parameter array, while a null list
      // throws in the loop above.
      return new SqlString(
        string.Format("{0} {1} ( {2} )", _fieldName, dialect.GetOperator("IN"), list),
        parameterList.ToArray());
    }
  }
}
