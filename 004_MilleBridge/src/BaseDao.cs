/*
 * Builds ADO.NET connections, data readers and parameters for its subclasses from connection
 * settings that come either directly or from an INI section. It also keeps time-limited lock keys
 * in the "tables" table. Each constructor resolves the provider factory, connection string and
 * IProvider once, and every later call reuses them. CreateConnection opens a new connection on
 * each call. When the provider type name contains "postgres", it also runs a session setup that
 * copies the latest quadro_users "cornice" into a temporary table. Lock keys hold an expiry
 * timestamp in chiave1: LockKeyProgress writes it and InProgress compares it with the current
 * time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Utility;
using System.Reflection;
using System.IO;
using MilleBridge.Provider;
using Utility.IniFiles.Light;

namespace MilleBridge
{
    public class BaseDao
    {
        /// <summary>
        /// Factory picked by the provider name; CreateConnection, CreateDataAdapter and
        /// CreateCommandBuilder all use it.
        /// </summary>
        private DbProviderFactory _providerFactory;
        private string _connectionString;
        /// <summary>
        /// Provider helper that runs the reader calls and the keyword handling; it is also exposed
        /// to subclasses through the Provider property.
        /// </summary>
        private IProvider provider;
        protected IProvider Provider => provider;
        /// <summary>
        /// When true, each new connection gets the quadro_users setup in CheckQuadro before it is
        /// returned.
        /// </summary>
        private bool bCheckQuadro;
        public DbProviderFactory ProviderFactory
        {
            get { return _providerFactory; }
        }
        public string ConnectionString
        {
            get { return _connectionString; }
        }
        public BaseDao(DBConnectionParams cnn_parameters)
        {
            this._providerFactory = DbProviderFactories.GetFactory(cnn_parameters.Provider);
            this._connectionString = cnn_parameters.ConnectionString();
            this.provider = MilleBridge.Provider.ProviderFactory.GetProvider(cnn_parameters.Provider, cnn_parameters.TimeOut);
            // The quadro check is turned on only when the provider's type name contains
            // "postgres", compared in lower case.
            bCheckQuadro = provider.GetType().FullName.ToLower().Contains("postgres");
        }

        /// <summary>
        /// Reads the INI file "freenetsrv.ini" from the folder of the executing assembly and uses
        /// the section named dns_name. The rest of the setup is the same as in the other
        /// constructors.
        /// </summary>
        [Obsolete("Usare BaseDao(string dns_name, string cfg_file) per maggiore flessibilità")]
        public BaseDao(string dns_name)
        {
            string cfg_file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "freenetsrv.ini");
            DBConnectionParams cnn_parameters = GetParamsFromMillePs_dsn(dns_name, cfg_file);
            this._providerFactory = DbProviderFactories.GetFactory(cnn_parameters.Provider);
            this._connectionString = cnn_parameters.ConnectionString();
            this.provider = MilleBridge.Provider.ProviderFactory.GetProvider(cnn_parameters.Provider, cnn_parameters.TimeOut);
            bCheckQuadro = provider.GetType().FullName.ToLower().Contains("postgres");

        }
        /// <summary>
        /// NOTA: BaseDAO non può disporre del DB Connection pertanto nel passaggio dei parametri dns_name e cfg_file utilizzare: 
        /// dns_name -> x -> indirizzo di comunicazione con database es.  10.0.0.198;
        /// cfg_file -> y -> *.ini file contenente le restanti informazioni di connessione al database = Utility.FreendbSc.RRS_CFG_FILE;
        /// cosi facendo sarà possibile la comunicazione con il database.
        /// 
        /// </summary>
        /// <param name="dns_name"></param>
        /// <param name="cfg_file"></param>
        public BaseDao(string dns_name, string cfg_file)
        {
            // cnn_parameters is null when cfg_file does not exist, because
            // GetParamsFromMillePs_dsn returns null in that case.
            DBConnectionParams cnn_parameters = GetParamsFromMillePs_dsn(dns_name, cfg_file);
            this._providerFactory = DbProviderFactories.GetFactory(cnn_parameters.Provider);
            this._connectionString = cnn_parameters.ConnectionString();
            this.provider = MilleBridge.Provider.ProviderFactory.GetProvider(cnn_parameters.Provider, cnn_parameters.TimeOut);
            bCheckQuadro = provider.GetType().FullName.ToLower().Contains("postgres");
        }

        /// <summary>
        /// Unlike AddParameter, this sets only the type and name and does not add the parameter to
        /// the command. The caller must set Value and add it.
        /// </summary>
        protected DbParameter CreateParameter(DbCommand Command, string Name, DbType Type)
        {
            DbParameter CmdParam = Command.CreateParameter();
            CmdParam.DbType = Type;
            CmdParam.ParameterName = Name;
            return CmdParam;
        }
        /// <summary>
        /// Adds an input parameter to the command. A null value is stored as DBNull.Value, so the
        /// database receives SQL NULL instead of an unset parameter.
        /// </summary>
        public static void AddParameter(DbCommand command, string name, DbType type, object value)
        {
            DbParameter p = command.CreateParameter();
            p.DbType = type;
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            p.Value = (value == null) ? DBNull.Value : value;
            command.Parameters.Add(p);
        }
        /// <summary>
        /// Runs aggiorna_users() only when the session already has its temporary quadro_users table
        /// and that function exists. In every other case it does nothing and returns true.
        /// </summary>
        private bool UpdateQuadro(DbConnection connection)
        {
            using (DbCommand c = connection.CreateCommand())
            {
                // pg_my_temp_schema() limits the lookup to this session's own temporary schema, so
                // a quadro_users table in another schema does not count here.
                string query = @"SELECT EXISTS (SELECT 1 FROM pg_class WHERE relnamespace=pg_my_temp_schema() AND relkind='r' AND relname='quadro_users' )";
                c.CommandText = query;
                if (Convert.ToBoolean(c.ExecuteScalar()))
                {
                    using (DbCommand checkFunctionCmd = connection.CreateCommand())
                    {
                        query = @"SELECT exists(select 1 from pg_proc where proname = 'aggiorna_users')";
                        checkFunctionCmd.CommandText = query;
                        if (Convert.ToBoolean(checkFunctionCmd.ExecuteScalar()))
                        {
                            using (DbCommand refreshCmd = connection.CreateCommand())
                            {
                                query = @"SELECT aggiorna_users()";
                                refreshCmd.CommandText = query;
                                refreshCmd.ExecuteNonQuery();
                                return true;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sets up quadro_users for the session. If the temporary table already exists, it only
        /// refreshes it through UpdateQuadro. Otherwise it copies the newest cornice from a regular
        /// quadro_users table into a new temporary one and calls prepara_ambiente_crypt() if that
        /// function exists. Returns true on every path.
        /// </summary>
        private bool CheckQuadro( DbConnection connection)
        {
            using (DbCommand c = connection.CreateCommand())
            {
                string query = @"SELECT EXISTS (SELECT 1 FROM pg_class WHERE relnamespace=pg_my_temp_schema() AND relkind='r' AND relname='quadro_users' )";
                c.CommandText = query;
                if (Convert.ToBoolean(c.ExecuteScalar()))
                {
                    return UpdateQuadro(connection);
                }
                else
                {
                    using (DbCommand findTableCmd = connection.CreateCommand())
                    {
                        // This has no schema filter, so a regular quadro_users table in any schema
                        // makes the check succeed.
                        query = @"SELECT EXISTS (SELECT 1 FROM pg_class WHERE relkind='r' AND relname='quadro_users' )";
                        findTableCmd.CommandText = query;
                        if (Convert.ToBoolean(findTableCmd.ExecuteScalar()))
                        {
                            using (DbCommand readCorniceCmd = connection.CreateCommand())
                            {
                                string cornice;
                                query = @"SELECT cornice FROM quadro_users ORDER BY versione DESC LIMIT 1";
                                readCorniceCmd.CommandText = query;
                                // Convert.ToString turns both "no row" (null) and a NULL column
                                // into an empty string. In either case the length check below
                                // skips the whole setup.
                                cornice = Convert.ToString(readCorniceCmd.ExecuteScalar());
                                if (cornice.Length > 0)
                                {
                                    using (DbCommand createTempCmd = connection.CreateCommand())
                                    {
                                        // Wraps the stored value in a fixed prefix and suffix
                                        // before it is written to the temporary table.
                                        cornice = "CRYPT_PREFIX_PLACEHOLDER" + cornice + "CRYPT_SUFFIX_PLACEHOLDER";
                                        // In PostgreSQL an unqualified quadro_users now resolves
                                        // to this temporary table first, so the INSERT below and
                                        // later queries in the session use the copy and not
                                        // public.quadro_users.
                                        query = "CREATE TEMPORARY TABLE IF NOT EXISTS quadro_users (LIKE public.quadro_users INCLUDING DEFAULTS )";
                                        createTempCmd.CommandText = query;
                                        createTempCmd.ExecuteNonQuery();
                                        using (DbCommand insertCorniceCmd = connection.CreateCommand())
                                        {
                                            DbParameter p = insertCorniceCmd.CreateParameter();
                                            // The copied value is always stored as versione 1,
                                            // whatever version it had in the source table.
                                            query = "INSERT INTO quadro_users(versione,cornice) VALUES(1,@cornice)";
                                            p.ParameterName = "@cornice";
                                            p.Value = cornice;
                                            insertCorniceCmd.Parameters.Add(p);
                                            insertCorniceCmd.CommandText = query;
                                            insertCorniceCmd.ExecuteNonQuery();
                                            using (DbCommand checkPrepCmd = connection.CreateCommand())
                                            {
                                                query = @"SELECT exists(select 1 from pg_proc where proname = 'prepara_ambiente_crypt')";
                                                checkPrepCmd.CommandText = query;
                                                if (Convert.ToBoolean(checkPrepCmd.ExecuteScalar()))
                                                {
                                                    using (DbCommand prepCmd = connection.CreateCommand())
                                                    {
                                                        query = @"SELECT prepara_ambiente_crypt()";
                                                        prepCmd.CommandText = query;
                                                        prepCmd.ExecuteNonQuery();
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }
        protected internal DbConnection CreateConnection()
        {
            // Sets the Npgsql legacy timestamp switch before any connection is created, on every
            // call. AppContext switches are process-wide.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            DbConnection conn = _providerFactory.CreateConnection();

            conn.ConnectionString = _connectionString;
            // The connection is already open when returned, and the caller owns it and must
            // dispose it. Any failure in the quadro setup propagates out of this method after the
            // open has succeeded.
            conn.Open();
            if (bCheckQuadro)
            {
                CheckQuadro(conn);
            }
            return conn;

        }

        protected internal DbDataAdapter CreateDataAdapter()
        {
            return _providerFactory.CreateDataAdapter();
        }
        protected internal DbCommandBuilder CreateCommandBuilder()
        {
            return _providerFactory.CreateCommandBuilder();
        }

        /// <summary>
        /// Reads HostName, DataBaseName, UserName, UserPassword and PortNumber from the dns_name
        /// section. Returns null if cfg_file does not exist. If reading the section throws, for
        /// example because the section or a key is missing, the catch fills in fixed local defaults
        /// with port 5432.
        /// </summary>
        private DBConnectionParams GetParamsFromMillePs_dsn(string dns_name, string cfg_file)
        {
            DBConnectionParams ret = null;
            if (File.Exists(cfg_file))
            {
                ret = new DBConnectionParams();
                IniFileLight ini_file = new IniFileLight(cfg_file);
                try
                {
                    ret.HostName = ini_file.Sections[dns_name]["HostName"].ToLower() == "localhost" ? "127.0.0.1" : ini_file.Sections[dns_name]["HostName"];
                    ret.DataBaseName = ini_file.Sections[dns_name]["DataBaseName"];
                    ret.UserName = ini_file.Sections[dns_name]["UserName"];
                    ret.UserPassword = ini_file.Sections[dns_name]["UserPassword"];
                    int port = 5432;
                    // A numeric PortNumber such as "5433" gives port 5433.
                    int.TryParse(ini_file.Sections[dns_name]["PortNumber"], out port);
                    ret.PortNumber = port;
                }
                catch
                {
                    ret.HostName = "127.0.0.1";
                    ret.DataBaseName = "milleps";
                    ret.UserName = "dba";
                    ret.UserPassword = "DB_PASSWORD_PLACEHOLDER";
                    ret.PortNumber = 5432;
                }
            }
            return ret;
        }
        /// <summary>
        /// Inizializzazione reader per select Sql-Like, si assume un database unico di struttura uniforme e sincronizzata tra sede ed rrs
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DbDataReader reader(DbConnection connection, string sql, Dictionary<string, object> parameters)
        {
            //Esempio in cui non ci preoccupiamo del database di provenienza = Database unico in comune sede, rrs
            return provider.readerDbParameter(connection, sql, parameters);
        }

        protected string ManageDatabaeKeyword(string columnName)
        {
            return Provider.ManageDatabaeKeyword(columnName);
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote. Example: O'Neil becomes
        /// 'O''Neil'. A null Value throws.
        /// </summary>
        protected string Quote(string Value)
        {
            return "'" + Value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Inizializza un recordset adanced.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="table_name"></param>
        /// <param name="sql_where"></param>
        /// <returns></returns>
        public DbDataReader readerFromWhere(DbConnection connection, string table_name, string sql_where, string sql_orderby = "")
        {
            string sql = "select * from " + table_name;
            if (!string.IsNullOrEmpty(sql_where))
            {
                sql = sql + " where " + sql_where;
            }

            if (!string.IsNullOrEmpty(sql_orderby))
            {
                sql = sql + " order by " + sql_orderby;
            }

            return reader(connection, sql, new Dictionary<string, object>());
        }

        /// <summary>
        /// Inizializza un recordset advanced.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="table_name"></param>
        /// <param name="sql_where"></param>
        /// <returns></returns>
        public DbDataReader readerColsFromWhere(DbConnection connection, string table_name, string cols, string sql_where, string sql_orderby = "")
        {
            string sql = "select " + cols + " from " + table_name;
            if (!string.IsNullOrEmpty(sql_where))
            {
                sql = sql + " where " + sql_where;
            }

            if (!string.IsNullOrEmpty(sql_orderby))
            {
                sql = sql + " order by " + sql_orderby;
            }

            return reader(connection, sql, new Dictionary<string, object>());
        }

        public bool IsRrsSyncInProgress()
        {
            // The sync lock is a "tables" row whose tabella is this fixed key. UpdateRrsSyncStatus
            // sets it.
            return InProgress("rrs_embedded_lock_sync");
        }

        public bool SyncMLInProgressCheck(SyncLockType lockType, string key)
        {
            // Paziente keys get the prefix "P_" and any other lock type gets "U_". Example:
            // Paziente with key "42" checks "P_42". The same mapping is used by
            // SyncMLInProgressSet and SyncMLInProgressReset.
            key = (lockType == SyncLockType.Paziente ? "P_" + key : "U_" + key);
            return InProgress(key);
        }
        
        /// <summary>
        /// Utilizzare DBModel.freendbsc.* E' rimasto per retrocompatibilità
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool InProgress(string key)
        {
            using (DbConnection connection = CreateConnection())
            {
                string whereClause = "tabella = " + Quote(key);
                List<DBModel.tables> rows;
                using (DbDataReader reader = this.readerFromWhere(connection, "tables", whereClause))
                {
                    rows = MilleBridgeUtility.DataReaderMapToList<DBModel.tables>(reader);
                }
                if (rows.Count > 0)
                {
                    // se c'è già presente la chiave non riprovo!
                    string valore = rows[0].chiave1 ?? string.Empty;
                    // Carriage returns and double quotes are stripped before parsing, so a stored
                    // value like "\"...\"\r" still parses.
                    valore = valore.Replace("\r", string.Empty);
                    valore = valore.Replace("\"", string.Empty);
                    if (string.IsNullOrEmpty(valore))
                        return false;
                    DateTime d = DateTime.Now;
                    // When parsing fails, TryParse sets d to DateTime.MinValue, so the comparison
                    // below returns false.
                    DateTime.TryParse(valore, out d);
                    return (d >= DateTime.Now);
                }
            }
            return false;

        }

        /// <summary>
        /// Sets the sync lock to expire minutesToAdd minutes after the current local time.
        /// </summary>
        public void UpdateRrsSyncStatus(double minutesToAdd)
        {
            this.LockKeyProgress("rrs_embedded_lock_sync", minutesToAdd);
        }

        public void SyncMLInProgressReset(SyncLockType lockType, string key)
        {
            key = (lockType == SyncLockType.Paziente ? "P_" + key : "U_" + key);
            // An expiry of "now" makes later InProgress checks return false, which releases the
            // lock.
            LockKeyProgress(key, 0);
        }

        public void SyncMLInProgressSet(SyncLockType lockType, string key, double minutesToAdd)
        {
            key = (lockType == SyncLockType.Paziente ? "P_" + key : "U_" + key);
            LockKeyProgress(key, minutesToAdd);
        }
        
        /// <summary>
        /// Utilizzare DBModel.freendbsc.* E' rimasto per retrocompatibilità
        /// </summary>
        /// <param name="key"></param>
        /// <param name="minutesToAdd"></param>
        public void LockKeyProgress(string key, double minutesToAdd)
        {
            using (DbConnection connection = CreateConnection())
            {
                string whereClause = "tabella = " + Quote(key);
                List<DBModel.tables> rows;
                using (DbDataReader reader = this.readerFromWhere(connection, "tables", whereClause))
                {
                    rows = MilleBridgeUtility.DataReaderMapToList<DBModel.tables>(reader);
                }
                string sql = string.Empty;
                DateTime dt = DateTime.Now;
                using (DbCommand command = connection.CreateCommand())
                {
                    if (rows.Count > 0)
                    {
                        sql = "UPDATE tables SET chiave1=@chiave1, data_upd=current_timestamp, time_last=current_timestamp where tabella = @tabella";
                        // The expiry is written with a fixed invariant-culture format so that
                        // DateTime.TryParse in InProgress can read it back.
                        BaseDao.AddParameter(command, "@chiave1", DbType.String, dt.AddMinutes(minutesToAdd).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                        BaseDao.AddParameter(command, "@tabella", DbType.String, key);
                    }
                    else
                    {
                        sql = "INSERT INTO tables(tabella, tableid, chiave1, data_upd, time_last) VALUES (@tabella, @tableid, @chiave1, current_timestamp, current_timestamp) ";
                        BaseDao.AddParameter(command, "@tabella", DbType.String, key);
                        // A new row gets a generated tableid. Updates leave the existing tableid
                        // unchanged.
                        BaseDao.AddParameter(command, "@tableid", DbType.String, MilleBridgeUtility.getUid6());
                        BaseDao.AddParameter(command, "@chiave1", DbType.String, dt.AddMinutes(minutesToAdd).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                    }
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.ExecuteNonQuery();
                }

            }
        }


        /// <summary>
        /// Uses its own connection and writes the current time as the expiry, so InProgress returns
        /// false for each affected key afterwards. Keys with the "U_" prefix keep their expiry.
        /// </summary>
        public void SyncMLInProgressResetAll()
        {
            using (DbConnection connection = CreateConnection())
            {
                string sql = string.Empty;
                DateTime dt = DateTime.Now;
                using (DbCommand command = connection.CreateCommand())
                {
                    // Releases every Paziente lock by setting its expiry to now. The underscore
                    // is escaped, so only tabella values starting with the P_ prefix are affected.
                    sql = "UPDATE tables SET chiave1=@chiave1, data_upd=current_timestamp, time_last=current_timestamp where tabella like 'P!_%' ESCAPE '!'";
                    BaseDao.AddParameter(command, "@chiave1", DbType.String, dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
