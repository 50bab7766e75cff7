/*
 * Renders a field-not-in-list test, binding each value as its own parameter of one shared DbType,
 * in the same way as the IN criterion.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
  public class NotInExpression : ICriterion
  {
    private String _fieldName;
    private DbType _dbType;
    private List<object> _fieldValues;

    public NotInExpression(String fieldName, DbType dbType, List<object> fieldValues)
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
      // Names are taken in order with commas between them, so values [5, 7] with a fresh dialect
      // give "Code NOT IN ( @p0, @p1 )".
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

      // An empty list renders empty parentheses and no parameters, while a null list throws in the
      // loop before this point.
      return new SqlString(
        string.Format("{0} {1} ( {2} )", _fieldName, dialect.GetOperator("NOT IN"), list),
        parameterList.ToArray());
    }
  }
}
