namespace Elvetia.SqlFilter.Dialect
{
    /// <summary>
    /// The counter is per instance and never resets, so a reused instance keeps issuing higher
    /// numbers.
    /// </summary>
    public class PostGreSqlDialect : IDialect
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
            // Post-increment yields "@p0", "@p1", "@p2" on successive calls.
            return "@p"+i++;
        }
    }
}
