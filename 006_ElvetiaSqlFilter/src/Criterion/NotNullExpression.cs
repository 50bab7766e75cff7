/*
 * Renders a parameterless not-null test on one field, such as "Email IS NOT NULL".
 */
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
    public class NotNullExpression : ICriterion
    {
        private readonly string _fieldName;
        public NotNullExpression(string fieldName)
        {
            _fieldName = fieldName;
        }
        public SqlString ToSqlString(IDialect dialect)
        {
            string notnull = dialect.GetOperator("IS NOT NULL");
            // Uses the text-only SqlString, so SqlParameters is null and an enclosing composite
            // adds nothing for it.
            return new SqlString(string.Format("{0} {1}", _fieldName, notnull));
        }
    }
}
