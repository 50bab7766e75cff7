/*
 * Looks up country, citizenship and ASL data in either a PostgreSQL database or a local SQLite
 * file, INAIL.db3. The constructor picks the backend once by probing PostgreSQL with the caller's
 * connection parameters, and falls back to the file when the probe fails or finds nothing. Each
 * query method then opens its own short-lived connection through CreateConnection and prefixes
 * table names with "inail_" only on PostgreSQL. Query methods catch and log every exception, so
 * callers get an empty or default result instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Beans;
using log4net;

namespace MilleBridge
{
    /// <summary>
    /// Gestisce la tabella di conversione dei valori belfiore della nazione di nascita
    /// </summary>
    public class InailDataManager
    {
        /// <summary>
        /// Invariant names handed to DbProviderFactories.GetFactory, which throws if the provider
        /// is not registered; the Equals checks in the query methods compare against
        /// PROVIDER_NAME_POSTGRES to choose the table prefix.
        /// </summary>
        private const string PROVIDER_NAME_SQLITE  = "System.Data.SQLite";
        private const string PROVIDER_NAME_POSTGRES = "Npgsql";

        /// <summary>
        /// With Path empty, the SQLite data source is the bare file name, with no directory.
        /// </summary>
        private const string Nome = "INAIL.db3";
        private const string Path = "";
        private readonly ILog            logger = LogManager.GetLogger(typeof(InailDataManager));
        /// <summary>
        /// Both fields are settled in the constructor and read by every connection afterwards, so
        /// the backend choice is fixed for the object's lifetime.
        /// </summary>
        private readonly string          _providerName;
        private readonly string          _connectionString;

        // ── Helper DB-agnostico ──────────────────────────────────────────────

        private string SafeGetString(DbDataReader r, string column)
            => r.IsDBNull(r.GetOrdinal(column)) ? "" : r[column].ToString();

        /// <summary>
        /// PostgreSQL values are assigned first because UsePostgres calls CreateConnection, which
        /// reads these fields; only a negative probe overwrites both.
        /// </summary>
        public InailDataManager(Utility.DBConnectionParams connectionParams)
        {
            _providerName   = PROVIDER_NAME_POSTGRES;
            _connectionString = connectionParams.ConnectionString();

            if (!UsePostgres())
            {
                _providerName     = PROVIDER_NAME_SQLITE;
                // With Path empty this yields "INAIL.db3", giving the connection string "Data
                // Source=INAIL.db3;Version=3;".
                var strPathFile   = string.IsNullOrEmpty(Path) ? Nome : System.IO.Path.Combine(Path, Nome);
                _connectionString = "Data Source=" + strPathFile + ";Version=3;";
            }
        }

        /// <summary>
        /// Returns a new, unopened connection; the caller opens it and disposes it with using.
        /// </summary>
        private DbConnection CreateConnection()
        {
            var conn = DbProviderFactories.GetFactory(_providerName).CreateConnection();
            conn.ConnectionString = _connectionString;
            return conn;
        }

        // ── Rilevazione automatica DB ────────────────────────────────────────

        private bool UsePostgres()
        {
            // Any failure here, such as an unregistered provider, a bad connection string, an
            // unreachable server or a missing systable, counts as a negative result.
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // inail_nazionicittadinanze = dataset nazioni → PostgreSQL, non INAIL.db3
                        cmd.CommandText = "SELECT count(*) FROM systable WHERE table_name = @table";
                        var p = cmd.CreateParameter();
                        p.ParameterName = "@table";
                        p.Value         = "inail_nazionicittadinanze";
                        cmd.Parameters.Add(p);
                        // ExecuteScalar returns the row count; a value above zero means the
                        // country table exists in PostgreSQL.
                        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (Exception)
            {
                // Postgres non configurato → usa sempre INAIL.db3
                return false;
            }
        }

        /// <summary>
        /// Compone la lista delle nazioni leggendo la tabella di conversione
        /// </summary>
        public List<NazioneCittadinanza> GetListNazioni()
        {
            // Stays empty if the connection or query fails, since the catch only logs.
            var list = new List<NazioneCittadinanza>();
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The table name is built from constants alone:
                        // "inail_nazionicittadinanze" on PostgreSQL, "nazionicittadinanze" on
                        // SQLite.
                        cmd.CommandText   = "SELECT sigla, denominazione, cittadinanza, codicebelfiore FROM " +
                                             (_providerName.Equals(PROVIDER_NAME_POSTGRES) ? "inail_" : "") + "nazionicittadinanze";
                        cmd.CommandType   = System.Data.CommandType.Text;
                        var r             = cmd.ExecuteReader();
                        // The NazioneCittadinanza constructor takes sigla, codicebelfiore,
                        // denominazione, cittadinanza, which is not the SELECT column order.
                        while (r.Read())
                            list.Add(new NazioneCittadinanza(SafeGetString(r, "sigla"), SafeGetString(r, "codicebelfiore"),
                                                             SafeGetString(r, "denominazione"), SafeGetString(r, "cittadinanza")));
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Rows read before a failure stay in the returned list.
                logger.Error(this, ex);
            }
            return list;
        }

        /// <summary>
        /// Restiuisce la nazione corrispondente al belfiore in input
        /// </summary>
        public List<NazioneCittadinanza> GetNazioneFromBelfiore(string codiceBelfiore)
        {
            // A list is returned because nothing in the query limits a code to a single row; an
            // empty list means no match or an error.
            var list = new List<NazioneCittadinanza>();
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText   = "SELECT sigla, denominazione, cittadinanza, codicebelfiore FROM " +
                                             (_providerName.Equals(PROVIDER_NAME_POSTGRES) ? "inail_" : "") + "nazionicittadinanze " +
                                             "WHERE UPPER(codicebelfiore) = @belfiore";
                        cmd.CommandType   = System.Data.CommandType.Text;
                        var p             = cmd.CreateParameter();
                        p.ParameterName   = "@belfiore";
                        // Both sides are uppercased, so "z404" and "Z404" match the same row; a
                        // null argument throws here, inside the try, and ends up logged with an
                        // empty list returned.
                        p.Value           = codiceBelfiore.ToUpper();
                        cmd.Parameters.Add(p);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                                list.Add(new NazioneCittadinanza(SafeGetString(r, "sigla"), SafeGetString(r, "codicebelfiore"),
                                                                 SafeGetString(r, "denominazione"), SafeGetString(r, "cittadinanza")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return list;
        }

        /// <summary>
        /// Restituisce sigla e descrizione della nazione in input
        /// </summary>
        public KeyValuePair<string, string> GetNazioneFromDescrizione(string nomeNazione)
        {
            // The default pair has null Key and Value; it is returned for no match, for an
            // ambiguous match and on error.
            var nazione = new KeyValuePair<string, string>();
            // This runs before the try, so a null name throws to the caller instead of being
            // logged.
            nomeNazione = nomeNazione.ToUpperInvariant();
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT sigla, denominazione FROM " +
                                           (_providerName.Equals(PROVIDER_NAME_POSTGRES) ? "inail_" : "") + "nazionicittadinanze " +
                                           "WHERE UPPER(denominazione) = @den";
                        cmd.CommandType = System.Data.CommandType.Text;
                        var p           = cmd.CreateParameter();
                        p.ParameterName = "@den";
                        p.Value         = nomeNazione.ToUpper();
                        cmd.Parameters.Add(p);
                        using (var r = cmd.ExecuteReader())
                        {
                            // Tri-state counter: null means no rows, true exactly one, false two
                            // or more; for two rows it goes null, true, false, and the pair is
                            // then reset.
                            bool? first     = null;
                            while (r.Read())
                            {
                                if (first == null) first = true;
                                else if (first == true) first = false;
                                var description = SafeGetString(r, "denominazione");
                                nazione = new KeyValuePair<string, string>(SafeGetString(r, "sigla"), description);
                            }
                            if (first == false) nazione = new KeyValuePair<string, string>();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return nazione;
        }

        /// <summary>
        /// Returns every asl value for the given istat code; the match is exact, with no
        /// uppercasing, and an error gives an empty list.
        /// </summary>
        public List<string> GetAslFromIstat(string Istat)
        {
            var list = new List<string>();
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT asl FROM " + (_providerName.Equals(PROVIDER_NAME_POSTGRES) ? "inail_" : "") +
                                           "istatasl WHERE istat = @istat";
                        cmd.CommandType = System.Data.CommandType.Text;
                        var p           = cmd.CreateParameter();
                        p.ParameterName = "@istat";
                        p.Value         = Istat;
                        cmd.Parameters.Add(p);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                                list.Add(SafeGetString(r, "asl"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return list;
        }

        /// <summary>
        /// Restituisce la cittadinanza dello stato estero associato alla descrizione in input
        /// </summary>
        public string GetCittadinanzaFromDescrizione(string nomeNazione)
        {
            // Empty for no match, an ambiguous match or an error, so callers cannot tell these
            // cases apart.
            var cittadinanza = string.Empty;
            // Outside the try, so a null name throws to the caller.
            nomeNazione = nomeNazione.ToUpperInvariant();
            try
            {
                using (var conn = CreateConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText  = "SELECT cittadinanza FROM " + (_providerName.Equals(PROVIDER_NAME_POSTGRES) ? "inail_" : "") +
                                            "nazionicittadinanze WHERE UPPER(denominazione) = @den";
                        cmd.CommandType  = System.Data.CommandType.Text;
                        var p            = cmd.CreateParameter();
                        p.ParameterName  = "@den";
                        p.Value          = nomeNazione.ToUpper();
                        cmd.Parameters.Add(p);
                        using (var r = cmd.ExecuteReader())
                        {
                            // Same tri-state as in GetNazioneFromDescrizione: a single matching
                            // row keeps its cittadinanza, more than one clears it.
                            bool? first      = null;
                            while (r.Read())
                            {
                                if (first == null) first = true;
                                else if (first == true) first = false;
                                cittadinanza = SafeGetString(r, "cittadinanza");
                            }
                            if (first == false) cittadinanza = string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            // For example, one row with denominazione "FRANCIA" returns its cittadinanza, while
            // two such rows return an empty string.
            return cittadinanza;
        }
    }
}
