/*
 * Renders a parameterless null test on one field, such as "Email IS NULL".
 */
using Elvetia.SqlFilter.SqlCommand;
using Elvetia.SqlFilter.Dialect;

namespace Elvetia.SqlFilter.Criterion
{
    public class NullExpression : ICriterion
    {
        private readonly string _fieldName;
        public NullExpression(string fieldName)
        {
            _fieldName = fieldName;
        }
        public SqlString ToSqlString(IDialect dialect)
        {
            string isnull = dialect.GetOperator("IS NULL");
            // No parameter is created here, so this test uses up no parameter name from the
            // dialect.
            return new SqlString(string.Format("{0} {1}", _fieldName, isnull));
        }
    }
}
