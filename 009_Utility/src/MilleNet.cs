using System;
using System.Data;
using System.Data.Common;

namespace Utility
{
    /// <summary>
    /// MilleNet central registry: for each user (userid or tax code) the back end that
    /// hosts their data. Reads the millenet_utenti table (userid, codice_fiscale,
    /// backend_ip_address, backend_db_name, backend_port_number, backend_user_name,
    /// backend_user_password, regione) of the database given by the connection parameters.
    /// </summary>
    public class MilleNet : IDisposable
    {
        private readonly DBConnectionParams connectionParams;
        private DbConnection connection;

        public string BackendIpAddress { get; private set; }
        public string BackendDbName { get; private set; }
        public int BackendPortNumber { get; private set; }
        public string BackendUserName { get; private set; }
        public string BackendUserPassword { get; private set; }
        public string Region { get; private set; }

        public MilleNet(DBConnectionParams connectionParams)
        {
            this.connectionParams = connectionParams;
        }

        /// <summary>
        /// Looks up the user by tax code (isCodiceFiscale) or by userid and loads their back end.
        /// If the user is not found, the properties stay empty.
        /// </summary>
        public void Retrieve(string username, bool isCodiceFiscale)
        {
            BackendIpAddress = null;
            BackendDbName = null;
            BackendPortNumber = 0;
            BackendUserName = null;
            BackendUserPassword = null;
            Region = null;

            if (connection == null)
            {
                connection = DbProviderFactories.GetFactory(connectionParams.Provider).CreateConnection();
                connection.ConnectionString = connectionParams.ConnectionString();
                connection.Open();
            }

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT backend_ip_address, backend_db_name, backend_port_number, backend_user_name, backend_user_password, regione " +
                    "FROM millenet_utenti WHERE " + (isCodiceFiscale ? "upper(codice_fiscale) = upper(@utente)" : "userid = @utente");
                DbParameter p = command.CreateParameter();
                p.ParameterName = "@utente";
                p.DbType = DbType.String;
                p.Value = (object)username ?? DBNull.Value;
                command.Parameters.Add(p);

                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        BackendIpAddress = reader.IsDBNull(0) ? null : reader.GetString(0);
                        BackendDbName = reader.IsDBNull(1) ? null : reader.GetString(1);
                        BackendPortNumber = reader.IsDBNull(2) ? 5432 : Convert.ToInt32(reader.GetValue(2));
                        BackendUserName = reader.IsDBNull(3) ? null : reader.GetString(3);
                        BackendUserPassword = reader.IsDBNull(4) ? null : reader.GetString(4);
                        Region = reader.IsDBNull(5) ? null : reader.GetString(5);
                    }
                }
            }
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }
}
