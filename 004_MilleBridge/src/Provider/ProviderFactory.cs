/*
 * Picks an IProvider by an exact, case-sensitive match of providerName against 'Npgsql' or
 * 'System.Data.SqlClient'. Any other name falls back to FirebirdProvider, and a null name throws
 * NullReferenceException.
 */
namespace MilleBridge.Provider
{
    public class ProviderFactory
    {

        public static IProvider GetProvider(string providerName, int timeout)
        {
            if (providerName.Equals("Npgsql"))
            {
                return new PostgresProvider(timeout);
            }
            else if (providerName.Equals("System.Data.SqlClient"))
            {
                return new ProviderSqlServer(timeout);
            }
            else
            {
                return new FirebirdProvider(timeout);
            }

        }
    }
}
