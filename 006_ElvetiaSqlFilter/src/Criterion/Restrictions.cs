/*
 * Builds every kind of criterion and wraps each result in a ComposableCriterion, so callers can
 * keep adding And or Or conditions. The comparison methods differ only in the operator string they
 * hand to the simple expression. The list, pattern and null methods each map directly onto their
 * own expression type. Nothing is rendered here: SQL text and parameter names appear only when the
 * finished tree is given a dialect.
 */
using System.Data;
using System.Collections.Generic;
using Elvetia.SqlFilter.Criterion;

namespace Elvetia.SqlFilter.Criterion
{
  public class Restrictions
  {
    public static ComposableCriterion IsNull(string fieldName)
    {
      return new ComposableCriterion(new NullExpression(fieldName));
    }
    public static ComposableCriterion IsNotNull(string fieldName)
    {
      return new ComposableCriterion(new NotNullExpression(fieldName));
    }
    public static ComposableCriterion Eq(string fieldName, DbType dbType, object fieldValue)
    {
      return new ComposableCriterion(new SimpleExpression(fieldName, dbType, fieldValue, "="));
    }

    public static ComposableCriterion NotEq(string fieldName, DbType dbType, object fieldValue)
    {
      return new ComposableCriterion(new SimpleExpression(fieldName, dbType, fieldValue, "<>"));
    }

    public static ComposableCriterion Gt(string fieldName, DbType dbType, object fieldValue)
    {
      return new ComposableCriterion(new SimpleExpression(fieldName, dbType, fieldValue, ">"));
    }

    public static ComposableCriterion Ge(string fieldName, DbType dbType, object fieldValue)
    {
      return new ComposableCriterion(new SimpleExpression(fieldName, dbType, fieldValue, ">="));
    }

    public static ComposableCriterion Lt(string fieldName, DbType dbType, object fieldValue)
    {
      return new ComposableCriterion(new SimpleExpression(fieldName, dbType, fieldValue, "<"));
    }

    public static ComposableCriterion Le(string fieldName, DbType dbType, object fieldValue)
    {
      return new ComposableCriterion(new SimpleExpression(fieldName, dbType, fieldValue, "<="));
    }

    /// <summary>
    /// The pattern is passed untouched, so Like("Name", "Jo%") matches names that start with Jo,
    /// and ILike asks for the case-insensitive operator instead.
    /// </summary>
    public static ComposableCriterion Like(string fieldName, string fieldValue)
    {
      return new ComposableCriterion(new LikeExpression(fieldName, fieldValue, false));
    }

    public static ComposableCriterion ILike(string fieldName, string fieldValue)
    {
      return new ComposableCriterion(new LikeExpression(fieldName, fieldValue, true));
    }

    public static ComposableCriterion NotLike(string fieldName, string fieldValue)
    {
      return new ComposableCriterion(new NotLikeExpression(fieldName, fieldValue, false));
    }

    public static ComposableCriterion NotILike(string fieldName, string fieldValue)
    {
      return new ComposableCriterion(new NotLikeExpression(fieldName, fieldValue, true));
    }

    /// <summary>
    /// The list reference is stored, not copied, so changing the list before rendering changes the
    /// parameters that get created.
    /// </summary>
    public static ComposableCriterion In(string fieldName, DbType dbType, List<object> fieldValue)
    {
      return new ComposableCriterion(new InExpression(fieldName, dbType, fieldValue));
    }
    public static ComposableCriterion NotIn(string fieldName, DbType dbType, List<object> fieldValue)
    {
      return new ComposableCriterion(new NotInExpression(fieldName, dbType, fieldValue));
    }

    public static ComposableCriterion And(params ICriterion[] expressions)
    {
      return new ComposableCriterion(new CompositeExpression("AND", expressions));
    }
    public static ComposableCriterion Or(params ICriterion[] expressions)
    {
      return new ComposableCriterion(new CompositeExpression("OR", expressions));
    }
  }
}
