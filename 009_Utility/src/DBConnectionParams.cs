using System.Data.Common;

namespace Utility
{
    /// <summary>
    /// Connection parameters of a database: server, port, database, credentials, name of the
    /// ADO.NET provider (as DbProviderFactories and ProviderFactory know it: "Npgsql",
    /// "System.Data.SqlClient", otherwise Firebird) and command timeout in seconds.
    /// </summary>
    public class DBConnectionParams
    {
        public const string PROVIDER_NPGSQL = "Npgsql";
        public const string PROVIDER_SQLSERVER = "System.Data.SqlClient";

        public string HostName { get; set; }
        public string DataBaseName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string Provider { get; set; }
        public int TimeOut { get; set; }
        public string Region { get; set; }

        /// <summary>
        /// The clinical data database is PostgreSQL: the default provider is Npgsql on port
        /// 5432, with the ADO.NET default timeout (30 seconds).
        /// </summary>
        public DBConnectionParams()
        {
            Provider = PROVIDER_NPGSQL;
            PortNumber = 5432;
            TimeOut = 30;
        }

        /// <summary>
        /// The connection string in the provider's format, e.g. for Npgsql
        /// "Host=127.0.0.1;Port=5432;Database=milleps;Username=dba;Password=...;Command Timeout=30".
        /// </summary>
        public string ConnectionString()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            if (PROVIDER_SQLSERVER.Equals(Provider))
            {
                builder["Data Source"] = PortNumber > 0 ? HostName + "," + PortNumber : HostName;
                builder["Initial Catalog"] = DataBaseName;
                builder["User ID"] = UserName;
                builder["Password"] = UserPassword;
                if (TimeOut > 0)
                    builder["Connect Timeout"] = TimeOut;
            }
            else if (PROVIDER_NPGSQL.Equals(Provider))
            {
                builder["Host"] = HostName;
                builder["Port"] = PortNumber;
                builder["Database"] = DataBaseName;
                builder["Username"] = UserName;
                builder["Password"] = UserPassword;
                if (TimeOut > 0)
                    builder["Command Timeout"] = TimeOut;
            }
            else
            {
                // Firebird
                builder["DataSource"] = HostName;
                builder["Port"] = PortNumber;
                builder["Database"] = DataBaseName;
                builder["User"] = UserName;
                builder["Password"] = UserPassword;
                if (TimeOut > 0)
                    builder["Connection Timeout"] = TimeOut;
            }
            return builder.ConnectionString;
        }
    }
}
