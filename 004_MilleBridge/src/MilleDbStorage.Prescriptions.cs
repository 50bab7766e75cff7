/*
 * Queries the bridge database for users, managed table lists, update timestamps, the schema
 * version, the region code and the prescription queue. It also loads queued prescriptions with
 * their related rows into the class's cached lists. Each public method opens its own connection
 * through CreateConnection and disposes it before returning, so the methods share no connection,
 * only those cached lists. RecuperaPrescrizioni and FRecuperaPrescrizioni empty the lists with
 * ClearCache and refill them in a fixed order: queue rows, then impegnative and patients per row,
 * then lines and their child tables per impegnativa, and finally the fetched queue rows are
 * updated. Several read methods swallow every exception and return a default (the Unix-epoch
 * DateTime, -1, zeros, an empty dictionary or the fallback version string), so callers cannot tell
 * a failure from an empty result.
 */
using Eu.Teltaza.MilleCommons.Beans.Beans;
using MilleBridge.DBModel;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        /// <summary>
        /// Self-joins users to return every user whose accesso_pubblico equals that of the user
        /// with the given id, that user included. With a null or empty id the join is left out and
        /// all users are returned. Under standard SQL equality a NULL accesso_pubblico matches
        /// nothing, so such a user gets an empty list.
        /// </summary>
        public List<users> LoadUsersNetWorkMedicine(string userid)
        {
            using (DbConnection cnn = CreateConnection())
            {
                //es. SELECT u1.* FROM users u1 JOIN users u2 on u2.accesso_pubblico = u1.accesso_pubblico AND u2.userid = 123
                string qry = "select u1.* from users u1 ";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                // @ID is added only together with the JOIN that references it, so the query never
                // carries an unused parameter.
                if (!string.IsNullOrEmpty(userid))
                {
                    qry += " JOIN users u2 on u2.accesso_pubblico = u1.accesso_pubblico AND u2.userid = @ID ";
                    parameters.Add("@ID", userid);
                }
                List<users> lstUsers = null;
                using (DbDataReader dr = this.reader(cnn, qry, parameters))
                {
                    // The reader is disposed here, before the connection that produced it.
                    lstUsers = MilleBridgeUtility.DataReaderMapToList<users>(dr);
                }
                return lstUsers;
            }
        }
        /// <summary>
        /// Lists the nome_tabella values of table_names_managed for the given tipo whose liveupdate
        /// holds the text 'true', sorted by name. Returns an empty list, never null, when nothing
        /// matches.
        /// </summary>
        public List<string> TablesListToUpdate(string tipo)
        {
            using (DbConnection cnn = CreateConnection())
            {
                string qry = "SELECT nome_tabella FROM table_names_managed WHERE tipo = @tipo and liveupdate = 'true' ORDER BY nome_tabella";
                Dictionary<string, object> parameters = new Dictionary<string, object>() { { "@tipo", tipo } };
                List<string> lst = new List<string>();
                using (DbDataReader dr = reader(cnn, qry, parameters))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // The direct cast throws InvalidCastException when nome_tabella is
                            // NULL in a matching row, and nothing here catches it.
                            lst.Add((string)dr["nome_tabella"]);
                        }
                    }
                }
                return lst;
            }
        }
        /// <summary>
        /// Works like TablesListToUpdate but filters only on upd_mode, with no liveupdate check.
        /// </summary>
        public List<string> TablesListByUpdateMode(string upd_mode)
        {
            using (DbConnection cnn = CreateConnection())
            {
                string qry = "SELECT nome_tabella FROM table_names_managed WHERE upd_mode = @upd_mode ORDER BY nome_tabella";
                Dictionary<string, object> parameters = new Dictionary<string, object>() { { "@upd_mode", upd_mode } };
                List<string> lst = new List<string>();
                using (DbDataReader dr = reader(cnn, qry, parameters))
                {
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            lst.Add((string)dr["nome_tabella"]);
                        }
                    }
                }
                return lst;
            }
        }
        /// <summary>
        /// Recupera la massima data di aggiornamento della tabella passata come parametro senza filtri.
        /// </summary>
        /// <param name="table_name">Tabella di cui recuperare il massimo data_upd</param>
        /// <returns>La data di aggiornamento</returns>
        public DateTime GetMaxUpdDateTimeFromTable(string table_name)
        {
            // Passing null makes the overload below build the query without a WHERE clause.
            return GetMaxUpdDateTimeFromTable(table_name, null);
        }
        /// <summary>
        /// Recupera la massima data di aggiornamento della tabella passata come parametro con un filtro.
        /// </summary>
        /// <param name="table_name">Tabella di cui recuperare il massimo data_upd</param>
        /// <param name="where_condition">Condizione per il where, es. "data_upd = '2020-05-05'"</param>
        /// <returns>La data di aggiornamento</returns>
        public DateTime GetMaxUpdDateTimeFromTable(string table_name, string where_condition)
        {
            // For the table cprobl the maximum of frequenza is read instead of data_upd, and it is
            // later turned into a DateTime by frequenza2dataupd. Every other table uses
            // max(data_upd).
            string query = table_name != "cprobl" ? 
                $"select max(data_upd) from {table_name}" :
                $"select max(frequenza) from {table_name}";
            if (!string.IsNullOrEmpty(where_condition))
            {
                // The table name and condition are spliced into the SQL text as given, so the
                // condition must be a complete, valid SQL predicate written by the caller.
                query += $" where {where_condition}";
            }

            // This Unix-epoch value is returned unchanged when the table has no matching rows,
            // when the maximum is NULL, or when any exception occurs, for example a missing table
            // or column.
            DateTime defval = new DateTime(1970,1,1,0,0,0);
            object ret;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        ret = cmd.ExecuteScalar();
                    }
                }
                // max() over zero rows yields SQL NULL, which ExecuteScalar reports as
                // DBNull.Value. Both that and a null result keep the default.
                if (ret != null && ret != DBNull.Value)
                {
                    // For cprobl a maximum frequenza of 90 becomes the fixed base of
                    // frequenza2dataupd plus 90 minutes.
                    defval = table_name != "cprobl" ?
                        Convert.ToDateTime(ret) :
                        frequenza2dataupd(Convert.ToInt32(ret));
                }
            }
            catch
            {
                /* do nothing */
            }
            return defval;
        }
        /// <summary>
        /// Recupera la prima data di aggiornamento di una tabella a seconda di una condizione e un ordinamento.
        /// </summary>
        /// <param name="table_name">Tabella di cui recuperare il data_upd</param>
        /// <param name="where_condition">Condizione per il where, es. "data_upd = '2020-05-05'"</param>
        /// <param name="order_condition">Ordinazione, es. "data_upd desc".</param>
        /// <returns>La data di aggiornamento</returns>
        public DateTime GetFirstDateTimeFromTable(string table_name, string where_condition, string order_condition)
        {
            // Returned when no row matches, when the first data_upd is NULL, or when the query
            // throws.
            DateTime defval = new DateTime(1970, 1, 1, 0, 0, 0);
            string query = $"select data_upd from {table_name}";
            if (!string.IsNullOrEmpty(where_condition))
            {
                query += $" where {where_condition}";
            }
            if (!string.IsNullOrEmpty(order_condition))
            {
                // ExecuteScalar keeps only the first column of the first row, so order_condition
                // decides which data_upd comes back. "data_upd desc" gives the latest and
                // "data_upd" the earliest; without an order the database may return any matching
                // row.
                query += $" order by {order_condition}";
            }

            object ret;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        ret = cmd.ExecuteScalar();
                    }
                }
                if (ret != null && ret != DBNull.Value)
                {
                    defval = Convert.ToDateTime(ret);
                }
            }
            catch
            {
                /* do nothing */
            }
            return defval;
        }
        /// <summary>
        /// Restituisce il dataupd di una specifica opzione, se non trovata restituisce 01/01/1970
        /// </summary>
        /// <param name="optName">Nome dell'opzione</param>
        /// <returns>La data di aggiornamento</returns>
        public DateTime GetUpdDateTimeFromUserOpzioni(string idMedico, string optName)
        {
            // Returns data_upd of the user_opzioni row matching both userid and opzione, or this
            // Unix-epoch default when there is no such row or the query fails.
            DateTime defval = new DateTime(1970, 1, 1, 0, 0, 0);
            string query = "select data_upd from user_opzioni where userid = @userid and opzione = @opzione";
            object ret;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = query;
                        DbParameter paramUser = cmd.CreateParameter();
                        paramUser.ParameterName = "@userid";
                        // Null arguments are sent as empty strings rather than as null parameter
                        // values.
                        paramUser.Value = idMedico ?? string.Empty;
                        cmd.Parameters.Add(paramUser);
                        DbParameter paramOpt = cmd.CreateParameter();
                        paramOpt.ParameterName = "@opzione";
                        paramOpt.Value = optName ?? string.Empty;
                        cmd.Parameters.Add(paramOpt);
                        // If several rows match, only the first row's data_upd is read.
                        ret = cmd.ExecuteScalar();
                    }
                }
                if (ret != null && ret != DBNull.Value)
                {
                    defval = Convert.ToDateTime(ret);
                }
            }
            catch
            {
                /* do nothing */
            }
            return defval;
        }
        /// <summary>
        /// Turns a count of minutes into a DateTime by adding it to the fixed base below. For
        /// example, 1440 gives the base plus one day, and a negative value gives a time before the
        /// base.
        /// </summary>
        private DateTime frequenza2dataupd(int frequenza)
        {
            DateTime dtIni = new DateTime(2000, 1, 1);
            return dtIni.AddMinutes(frequenza);
        }
        /// <summary>
        /// Restituisce la verione schema caricata - DEPRECATED, vedere GetSchemaVersionLight
        /// </summary>
        /// <returns></returns>
        [Obsolete("GetSchemaVersion is deprecated, please use GetSchemaVersionLight instead.")]
        public string GetSchemaVersion()
        {
            // Fallback returned when no 'schema' key is found or when any step throws.
            string ret = "13.00";
            using (DbConnection cnn = CreateConnection())
            {
                try
                {
                    // lstTables[0] throws on a schema with no tables, and the catch then keeps the
                    // fallback. No return value of GetTablesSchema is used here.
                    List<string> lstTables = GetDbSchemaTablesList(cnn, "public");
                    GetTablesSchema(cnn, lstTables[0]);
                    // Find returns null when no table is named versione, so the read is skipped
                    // and the fallback kept.
                    if (!string.IsNullOrEmpty(lstTables.Find(o=>o.Equals("versione"))))
                    {
                        //INIZIO lettura tavola versione
                        string where = " chiave = 'schema'";
                        List<versione> lstvers = null;
                        using (DbDataReader dr = readerFromWhere(cnn, nameof(versione), where, ""))
                        {
                            lstvers = MilleBridgeUtility.DataReaderMapToList<versione>(dr);
                        }
                        if (lstvers.Count > 0)
                        {
                            // Only the first row's valore is used when several rows have chiave
                            // 'schema'. A null valore is returned as null.
                            ret = lstvers[0].valore;
                        }
                        //FINE lettura tavola versione
                    }
                }
                catch
                {
                    /* do nothing */
                }
            }
            return ret;
        }
        /// <summary>
        /// Restituisce la verione schema caricata
        /// </summary>
        /// <returns></returns>        
        public string GetSchemaVersionLight()
        {
            // Unlike GetSchemaVersion, this queries versione directly without listing tables. If
            // the table is missing, the query throws and the catch keeps this fallback.
            string ret = "13.00";
            using (DbConnection cnn = CreateConnection())
            {
                try
                {
                    //INIZIO lettura tavola versione
                    string where = " chiave = 'schema'";
                    List<versione> lstvers = null;
                    using (DbDataReader dr = readerFromWhere(cnn, nameof(versione), where, ""))
                    {
                        lstvers = MilleBridgeUtility.DataReaderMapToList<versione>(dr);
                    }
                    if (lstvers.Count > 0)
                    {
                        ret = lstvers[0].valore;
                    }
                    //FINE lettura tavola versione
                }
                catch
                {
                    /* do nothing */
                }
            }
            return ret;
        }
        /// <summary>
        /// Looks up the cached _users list by userid and returns that user's ut_cf, which may
        /// itself be null. When no user matches, the fixed literal below is returned instead.
        /// </summary>
        private string _getUserCfFormId(string user_id)
        {
            string ret = "|!£$%&()=?^_[]{}";
            users us = _users.Find(o => o.userid == user_id);
            if (us != null)
            {
                ret = us.ut_cf;
            }
            return ret;
        }
        /// <summary>
        /// Normalises one status token to a plain integer string: surrounding spaces and single
        /// quotes are trimmed, the rest is parsed with the invariant culture and re-rendered. So "
        /// '03' " becomes "3". Non-numeric or empty text throws FormatException and out-of-range
        /// values throw OverflowException, so the status text later spliced into SQL is always a
        /// plain integer.
        /// </summary>
        private static string StatusValue(string status)
        {
            return int.Parse(status.Trim().Trim('\'').Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Applies StatusValue to every comma-separated token, so "'0', 1,'8'" becomes "0,1,8". A
        /// single bad or empty token, as in "1,,2", makes the whole call throw.
        /// </summary>
        private static string StatusList(string status)
        {
            return string.Join(",", status.Split(',').Select(StatusValue));
        }
        /// <summary>
        /// True when any figure in the list has the given ut_code, found by a linear search.
        /// </summary>
        private bool CanGetPatient(List<figure> figure, string ut_code)
        {
            return figure.Find(o => o.ut_code == ut_code) != null;
        }

        /// <summary>
        /// True when the list already holds a patient with this codice. The retrieval methods use
        /// it to add each patient and its nos_002 rows only once per call.
        /// </summary>
        private bool PatientExists(List<pazienti> pazienti, string codice)
        {
            return (pazienti.Find(o => o.codice == codice) != null);
        }
        /// <summary>
        /// Torna il numero di prescrizioni in stato specifico
        /// </summary>
        /// <param name="userid">Medico di riferimento</param>
        /// <param name="status">Stato</param>
        /// <param name="dataset">0=Tutti, 1=Solo versioni 1 dataset, 2=Solo versioni 2 dataset</param>
        /// <returns></returns>
        public int CountPrescrizioni(string userid, string status, int dataset= 0)
        {
            // Stays -1 when the query or the status parsing throws, or when the scalar comes back
            // null. Otherwise it is the converted scalar returned by ScalarFromWhere.
            int result = -1;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    string where = " receiver_id = " + Quote(userid) +
                        " and status in ( " + StatusList(status) + ") and printed = false";
                    // dataset 1 or 2 restricts dataset_version to values starting with "1." or
                    // "2.". Any other value, including the default 0, adds no filter.
                    if (dataset==1)
                    {
                        where +=" and dataset_version like '1.%'";
                    }
                    if (dataset == 2)
                    {
                        where += " and dataset_version like '2.%'";
                    }
                    object ret = ScalarFromWhere(cnn, "app_queue", where);
                    // A DBNull scalar is not null, so Convert.ToInt32 throws on it and the catch
                    // keeps -1.
                    if (ret != null ) result = Convert.ToInt32(ret);
                }
            }
            catch
            {
                /* do nothing */ 
            }
            return result;
        }

        /// <summary>
        /// Torna il numero di prescrizioni in stato specifico su un solo giro di query
        /// </summary>
        /// <param name="userid">Medico di riferimento</param>
        /// <param name="status">Stato</param>
        /// <param name="dataset">0=Tutti, 1=Solo versioni 1 dataset, 2=Solo versioni 2 dataset</param>
        /// <returns></returns>
        public Dictionary<int, int> MultiCountPrescrizioni(string userid, string status, int dataset = 0)
        {
            // Statuses with no matching rows are absent from the dictionary. A failure part-way
            // through leaves the entries already added.
            Dictionary<int, int> result = new Dictionary<int, int>();
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    // count(id) with "group by status" yields one row per status present, with the
                    // count first and the status second; these are read as dr[0] and dr[1].
                    string sql = $"select count(id), status from app_queue where ";
                    string where = " receiver_id = " + Quote(userid) +
                        " and status in ( " + StatusList(status) + ") and printed = false";
                    if (dataset == 1)
                    {
                        where += " and dataset_version like '1.%'";
                    }
                    if (dataset == 2)
                    {
                        where += " and dataset_version like '2.%'";
                    }
                    sql += where+ " group by status";
                    using (DbCommand dbc = cnn.CreateCommand())
                    {
                        dbc.CommandText = sql;
                        using (DbDataReader dr = dbc.ExecuteReader())
                        {
                            if (dr.HasRows)
                            {
                                while (dr.Read())
                                {
                                    // The count is unboxed as long and the status as int, so the
                                    // provider must return exactly those types. Otherwise the cast
                                    // throws, and the catch returns what was collected so far.
                                    int count = Convert.ToInt32((long)dr[0]);
                                    int key = (int)dr[1];
                                    if (key != -1 && count != -1)
                                    {
                                        // The group by makes each status appear once, so Add never
                                        // meets a duplicate key.
                                        result.Add(key, count);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                /* do nothing */
            }
            return result;
        }

        /// <summary>
        /// Returns five counts of unprinted app_queue rows for the user, one per entry of statuses
        /// and in the same order. For example, res[4] is the count for status 8.
        /// </summary>
        public int[] CountAllPrescrizioni(string userid, int dataset = 0)
        {
            int countAmb = 0;
            int[] statuses = { 0, 1, 2, 3, 8 };
            int[] res = new int[5];
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    // Runs one ScalarFromWhere call per status over the same connection. An
                    // exception ends the loop and leaves the remaining slots at 0.
                    for (int i = 0; i < statuses.Length; i++)
                    {
                        string where = " receiver_id = " + Quote(userid) +
                            " and status = " + statuses[i].ToString() + " and printed = false";
                        if (dataset == 1)
                        {
                            where += " and dataset_version like '1.%'";
                        }
                        if (dataset == 2)
                        {
                            where += " and dataset_version like '2.%'";
                        }
                        object ret = ScalarFromWhere(cnn, "app_queue", where);
                        // Reset on each pass, so a null scalar stores 0 rather than the previous
                        // status's count.
                        countAmb = 0;
                        if (ret != null)
                        {
                            countAmb = Convert.ToInt32(ret);
                        }
                        res[i] = countAmb;
                    }
                }
            }
            catch
            {
                /* do nothing */
            }
            return res;
        }
        /// <summary>
        /// Empties every cached list that the two retrieval methods fill, so data from a previous
        /// call never mixes with the next batch.
        /// </summary>
        public void ClearCache()
        {
            _app_queue.Clear();
            _app_queue_light.Clear();
            _cart_impegnative.Clear();
            _cart_righe_impegnative.Clear();
            _cart_terap.Clear();
            _cart_accert.Clear();
            _cart_riabil.Clear();
            _pazienti.Clear();
            _nos021.Clear();
        }

        /// <summary>
        /// Reads the elenco_tabelle rows whose tabella matches 'opzioni_regione' case-insensitively
        /// (ilike), stores them in _elenco_tabelle and returns the chiave1 of the last row. Returns
        /// an empty string when no row matches.
        /// </summary>
        public string GetRecuperaCodiceRegione()
        {
            string query = "tabella  ilike 'opzioni_regione'";
            string ret = string.Empty;
            using (DbConnection cnn = CreateConnection())
            {
                using (DbDataReader dr = readerFromWhere(cnn, nameof(elenco_tabelle), query, ""))
                {
                   // The field is replaced rather than appended to, so it holds only the rows from
                   // the latest call.
                   _elenco_tabelle = MilleBridgeUtility.DataReaderMapToList<elenco_tabelle>(dr);
                }
                if (_elenco_tabelle.Count > 0)
                {
                    foreach (elenco_tabelle oTab in _elenco_tabelle)
                    {
                        // Each iteration overwrites ret, so with several rows the last one read
                        // wins.
                        ret = oTab.chiave1;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes the code into chiave1 of every elenco_tabelle row whose tabella matches
        /// 'opzioni_regione' with LIKE. No row is inserted when none matches.
        /// </summary>
        public void SetCodiceRegione(string regione)
        {
            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand dbc = cnn.CreateCommand())
                {
                    dbc.CommandText = "UPDATE elenco_tabelle set chiave1=@regione where tabella like 'opzioni_regione'";
                    DbParameter param = dbc.CreateParameter();
                    param.ParameterName = "@regione";
                    param.Value = regione;
                    dbc.Parameters.Add(param);
                    dbc.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Maps a three-character region code to its name, e.g. "030" gives "Lombardia" and "042"
        /// gives "Trento". Leading zeros must be present, so "30" matches nothing. An unknown or
        /// null code falls to the default and gives an empty string.
        /// </summary>
        public string NomeRegioneFromCode(string codeRegione)
        {
            string nome = string.Empty;
            switch (codeRegione)
            {
                case "130":
                    nome = "Abruzzo";
                    break;
                case "170":
                    nome = "Basilicata";
                    break;
                case "041":
                    nome = "Bolzano";
                    break;
                case "180":
                    nome = "Calabria";
                    break;
                case "150":
                    nome = "Campania";
                    break;
                case "080":
                    nome = "EmiliaRomagna";
                    break;
                case "060":
                    nome = "FriuliVeneziaGiulia";
                    break;
                case "120":
                    nome = "Lazio";
                    break;
                case "070":
                    nome = "Liguria";
                    break;
                case "030":
                    nome = "Lombardia";
                    break;
                case "110":
                    nome = "Marche";
                    break;
                case "140":
                    nome = "Molise";
                    break;
                case "010":
                    nome = "Piemonte";
                    break;
                case "160":
                    nome = "Puglia";
                    break;
                case "200":
                    nome = "Sardegna";
                    break;
                case "190":
                    nome = "Sicilia";
                    break;
                case "090":
                    nome = "Toscana";
                    break;
                case "042":
                    nome = "Trento";
                    break;
                case "100":
                    nome = "Umbria";
                    break;
                case "020":
                    nome = "Valdaosta";
                    break;
                case "050":
                    nome = "Veneto";
                    break;

                default:
                    nome = string.Empty;
                    break;
            }
            return nome;
        }
        /// <summary>
        /// Chains the stored-code lookup and the name mapping, so it returns an empty string when
        /// no code is stored or the code is unknown.
        /// </summary>
        public string GetRecuperaNomeRegione()
        {
            return NomeRegioneFromCode(GetRecuperaCodiceRegione());
        }
        /// <summary>
        /// Recupera dati prelevandoli da diverse tabelle
        /// </summary>
        public void FRecuperaPrescrizioni(string userid_, string status, 
            int limit, bool bReset = true, int dataset = 0, string newStatus = "")
        {
            // The cached lists are emptied first, so afterwards they hold only this batch's data.
            ClearCache();

            string user_id = userid_;
            using (DbConnection cnn = CreateConnection())
            {
                // Only these seven columns are read, into lighter app_queue_light rows rather than
                // the full app_queue rows RecuperaPrescrizioni loads.
                string select = " id, patient_id, prescription_id, status, info, data_ext, dataset_version ";
                string where = " receiver_id = " + Quote(user_id) +
                    " and status in ( " + StatusList(status) + ") and printed = false";
                string order = " patient_id,date_upd";
                if (limit > 0 )
                {
                    // The limit is appended to the ORDER BY text, so the row cap relies on
                    // readerColsFromWhere placing the order string last. A limit of 0 or below
                    // reads every matching row.
                    order += " limit " + limit.ToString(); ;
                }
                if (dataset == 1)
                {
                    where += " and dataset_version like '1.%'";
                }
                if (dataset == 2)
                {
                    where += " and dataset_version like '2.%'";
                }

                using (DbDataReader dataReader = readerColsFromWhere(cnn, nameof(app_queue), select, where, order))
                {
                    // Each column is cast directly, so a NULL in any of them throws
                    // InvalidCastException. This method has no catch, so the exception reaches the
                    // caller after the cached lists have been cleared.
                    while (dataReader.Read())
                    {
                        app_queue_light row = new app_queue_light();
                        row.id = (Guid)dataReader["id"];
                        row.patient_id = (string)dataReader["patient_id"];
                        row.prescription_id = (string)dataReader["prescription_id"];
                        row.status = (int)dataReader["status"];
                        row.info = (string)dataReader["info"];
                        row.data_ext = (string)dataReader["data_ext"];
                        row.dataset_version = (string)dataReader["dataset_version"];
                        _app_queue_light.Add(row);
                    }
                }
                foreach (app_queue_light oapp_q in _app_queue_light)
                {
                    // A patient_id longer than 22 characters, or a prescription_id longer than 7,
                    // is passed through HexToString before use. Shorter ids are used as stored.
                    string pazienti_id = oapp_q.patient_id.Length > 22 ?
                        oapp_q.patient_id.HexToString() : oapp_q.patient_id;

                    string prest_id = oapp_q.prescription_id.Length > 7 ?
                        oapp_q.prescription_id.HexToString() : oapp_q.prescription_id;

                    // Impegnative for this patient and prescription are appended for every queue
                    // row, so one impegnativa is added twice when two queue rows point to it.
                    using (DbDataReader dataReader = reader(cnn, nameof(cart_impegnative), pazienti_id, prest_id))
                    {
                        List<cart_impegnative> lstCartImp = MilleBridgeUtility.DataReaderMapToList<cart_impegnative>(dataReader); 
                        foreach (cart_impegnative impegnativa in lstCartImp)
                        {
                            _cart_impegnative.Add(impegnativa);
                        }                        
                    }                    
                    List<pazienti> lstpazienti = null;
                    // Patient rows are looked up by the converted patient id, and the same id is
                    // used for the nos_002 lookup below.
                    using (DbDataReader dataReader = reader(cnn, nameof(pazienti), pazienti_id))
                    {
                        lstpazienti = MilleBridgeUtility.DataReaderMapToList<pazienti>(dataReader);
                    }
                    foreach (pazienti pat in lstpazienti)
                        {
                            // A patient codice already cached in this call is skipped, so
                            // _pazienti and _nos021 get no repeats when several queue rows share a
                            // patient.
                            if (!PatientExists(_pazienti, pat.codice))
                            {
                                _pazienti.Add(pat);
                                using (DbDataReader dataReader = reader(cnn, nameof(nos_002), pazienti_id))
                                {
                                    List<pazienti_nos021> list_pazienti_nos021 = MilleBridgeUtility.DataReaderMapToList<pazienti_nos021>(dataReader);
                                    foreach (pazienti_nos021 nos in list_pazienti_nos021)
                                    {
                                        _nos021.Add(nos);
                                    }
                                }
                            }
                        }
                }

                // This pass runs only after every queue row has been processed, so it sees all
                // impegnative collected above. Lines are matched by codice and by rowid_imp equal
                // to the impegnativa's rowid.
                foreach (cart_impegnative oimp in _cart_impegnative)
                {
                    where = " codice = " + Quote(oimp.codice) + " and rowid_imp = " + Quote(oimp.rowid);
                    List<cart_righe_impegnative> lstRighe = null;
                    using (DbDataReader dataReader = readerFromWhere(cnn, nameof(cart_righe_impegnative), where, ""))
                    {
                        lstRighe = MilleBridgeUtility.DataReaderMapToList<cart_righe_impegnative>(dataReader);
                    }
                        foreach (cart_righe_impegnative riga in lstRighe)
                        {
                            _cart_righe_impegnative.Add(riga);
                            // tipo_operaz picks the child table for each line: ACC reads
                            // cart_accert, RIA reads cart_riabil and TER reads cart_terap, each by
                            // the line's codice and rowid_tar. Any other value loads only the line
                            // itself.
                            if (oimp.tipo_operaz == "ACC")
                            {
                                    using (DbDataReader childReader = reader(cnn, nameof(cart_accert), riga.codice, riga.rowid_tar))
                                {
                                    List<cart_accert> cart_acertList = MilleBridgeUtility.DataReaderMapToList<cart_accert>(childReader);
                                    foreach (cart_accert accert in cart_acertList)
                                    {
                                        _cart_accert.Add(accert);
                                    }
                                }
                            }
                            if (oimp.tipo_operaz == "RIA")
                            {
                                using (DbDataReader childReader = reader(cnn, nameof(cart_riabil), riga.codice, riga.rowid_tar))
                                {
                                    List<cart_riabil> lstResult = MilleBridgeUtility.DataReaderMapToList<cart_riabil>(childReader);
                                    foreach (cart_riabil riabil in lstResult)
                                    {
                                        _cart_riabil.Add(riabil);
                                    }
                                }
                            }
                            if (oimp.tipo_operaz == "TER")
                            {
                                using (DbDataReader childReader = reader(cnn, nameof(cart_terap), riga.codice, riga.rowid_tar))
                                {
                                    List<cart_terap> lstcart_terap = MilleBridgeUtility.DataReaderMapToList<cart_terap>(childReader);
                                    foreach (cart_terap terap in lstcart_terap)
                                    {
                                        _cart_terap.Add(terap);
                                    }
                                }
                            }
                        }                    
                }

                // aggiornamento di printed
                if (_app_queue_light.Count > 0)
                {    
                    where = " id in (";
                    // Builds the id list from every fetched row's Guid, and the Substring below
                    // cuts the trailing comma, so two rows give " id in ('a','b')". The Count
                    // check above keeps the list from being empty.
                    foreach (app_queue_light row in _app_queue_light)
                    {
                        where = where + "'" + row.id.ToString() + "',";
                    }
                    where = where.Substring(0, where.Length - 1);
                    where += ")";
                    // The status changes only when newStatus is non-empty and differs textually
                    // from the requested status string. This runs before the printed update, and
                    // its WHERE has no printed filter.
                    if (newStatus != "" && newStatus != status)
                    {
                        string updateSql = "update app_queue " +
                                    "set status =  " + StatusValue(newStatus) +
                                    " where " + where;
                        ExecSqlCmd(cnn, updateSql);
                    }

                    // With bReset the fetched rows are marked printed, so the next call with the
                    // same filter no longer returns them. Passing false leaves them in the queue.
                    if (bReset)
                    {
                        string updateSql = "update app_queue " +
                                    "set printed = true " +
                                    " where " + where + " and printed = false";
                        ExecSqlCmd(cnn, updateSql);
                    }
                }
            }
        }
        /// <summary>
        /// Recupera dati prelevandoli da diverse tabelle
        /// </summary>
        public void RecuperaPrescrizioni(string userid_, string status,
            int limit, bool bReset = true, int dataset = 0, string newStatus = "")
        {
            // Follows the same flow as FRecuperaPrescrizioni, but maps full app_queue rows instead
            // of seven columns.
            ClearCache();
            string user_id = userid_;
            using (DbConnection cnn = CreateConnection())
            {
                string where = " receiver_id = " + Quote(user_id) +
                    " and status in ( " + StatusList(status) + ") and printed = false";
                string order = " patient_id,date_upd";
                if (limit > 0)
                {
                    order +=" limit " + limit.ToString(); ;
                }

                if (dataset == 1)
                {
                    where += " and dataset_version like '1.%'";
                }
                if (dataset == 2)
                {
                    where += " and dataset_version like '2.%'";
                }
                using (DbDataReader dataReader = readerFromWhere(cnn,nameof(app_queue),where, order))
                {
                    // Replaces the list instance that ClearCache emptied with the newly mapped
                    // rows.
                    _app_queue = MilleBridgeUtility.DataReaderMapToList<app_queue>(dataReader);
                }
                foreach (app_queue oapp_q in _app_queue)
                {
                    // Uses the same id rule: ids longer than 22 or 7 characters go through
                    // HexToString.
                    string pazienti_id = oapp_q.patient_id.Length > 22 ?
                        oapp_q.patient_id.HexToString() : oapp_q.patient_id;

                    string prest_id = oapp_q.prescription_id.Length > 7 ?
                        oapp_q.prescription_id.HexToString() : oapp_q.prescription_id;

                    using (DbDataReader dataReader = reader(cnn, nameof(cart_impegnative), pazienti_id, prest_id))
                    {
                        List<cart_impegnative> lstCartImp = MilleBridgeUtility.DataReaderMapToList<cart_impegnative>(dataReader);
                        foreach(cart_impegnative impegnativa in lstCartImp)
                        {
                            _cart_impegnative.Add(impegnativa);
                        }
                    }

                    List<pazienti> lstpazienti = null;
                    using (DbDataReader dataReader = reader(cnn, nameof(pazienti), pazienti_id))
                    {
                        lstpazienti = MilleBridgeUtility.DataReaderMapToList<pazienti>(dataReader);
                    }
                    foreach (pazienti pat in lstpazienti)
                    {
                            // nos_002 rows are loaded only the first time a patient codice is seen
                            // in this call.
                            if (!PatientExists(_pazienti, pat.codice))
                            {
                                _pazienti.Add(pat);
                                using (DbDataReader dataReader = reader(cnn, nameof(nos_002), pazienti_id))
                                {
                                    List<pazienti_nos021> list_pazienti_nos021 = MilleBridgeUtility.DataReaderMapToList<pazienti_nos021>(dataReader);
                                    foreach (pazienti_nos021 nos in list_pazienti_nos021)
                                    {
                                        _nos021.Add(nos);
                                    }
                                }
                            }

                    }

                }

                foreach (cart_impegnative oimp in _cart_impegnative)
                {
                    where = " codice = " + Quote(oimp.codice) + " and rowid_imp = " + Quote(oimp.rowid);
                    List<cart_righe_impegnative> lstRighe = null;
                    using (DbDataReader dataReader = readerFromWhere(cnn, nameof(cart_righe_impegnative), where, ""))
                    {
                        lstRighe = MilleBridgeUtility.DataReaderMapToList<cart_righe_impegnative>(dataReader);
                    }
                        foreach (cart_righe_impegnative riga in lstRighe)
                        {
                            _cart_righe_impegnative.Add(riga);
                            // Uses the same child-table dispatch on tipo_operaz as in
                            // FRecuperaPrescrizioni.
                            if (oimp.tipo_operaz == "ACC")
                            {
                                using (DbDataReader childReader = reader(cnn, nameof(cart_accert), riga.codice, riga.rowid_tar))
                                {
                                    foreach (cart_accert accert in MilleBridgeUtility.DataReaderMapToList<cart_accert>(childReader))
                                    {
                                        _cart_accert.Add(accert);
                                    }
                                }
                            }
                            if (oimp.tipo_operaz == "RIA")
                            {
                                using (DbDataReader childReader = reader(cnn, nameof(cart_riabil), riga.codice, riga.rowid_tar))
                                {
                                    List<cart_riabil> lstcart_riabil = MilleBridgeUtility.DataReaderMapToList<cart_riabil>(childReader);
                                    foreach (cart_riabil riabil in lstcart_riabil)
                                    {
                                        _cart_riabil.Add(riabil);
                                    }
                                }
                            }
                            if (oimp.tipo_operaz == "TER")
                            {
                                using (DbDataReader childReader = reader(cnn, nameof(cart_terap), riga.codice, riga.rowid_tar))
                                {
                                    List<cart_terap> lstcart_terap = MilleBridgeUtility.DataReaderMapToList<cart_terap>(childReader);
                                    foreach (cart_terap terap in lstcart_terap)
                                    {
                                        _cart_terap.Add(terap);
                                    }
                                    
                                }
                            }
                        }
                }

                if (_app_queue.Count > 0)
                {
                    where = " id in (";
                    foreach (app_queue row in _app_queue)
                    {
                        where = where + "'" + row.id.ToString() + "',";
                    }
                    where = where.Substring(0, where.Length - 1);
                    where += ")";
                    // Same rule as above: the status update needs a non-empty, different newStatus
                    // and runs before the printed update.
                    if (newStatus != "" && newStatus != status)
                    {
                        string updateSql = "update app_queue " +
                                    "set status =  " + StatusValue(newStatus) +
                                    " where " + where;
                        ExecSqlCmd(cnn, updateSql);
                    }

                    // bReset false leaves the fetched rows unprinted so they can be read again.
                    if (bReset)
                    {
                        string updateSql = "update app_queue " +
                                    "set printed = true " +
                                    " where " + where + " and printed = false";
                        ExecSqlCmd(cnn, updateSql);
                    }
                }

            }

        }
        /// <summary>
        /// NEW ripsristini non esegue reset
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="not_in_status"></param>
        /// <param name="myReleaseTime"></param>
        /// <param name="oppositeReleaseTime"></param>
        /// <param name="newReleaseTime"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public string GetPrescriptions(string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime, List<string> not_in_status, int limit, out DateTime newReleaseTime)
        {
            // Pages app_queue rows for one receiver by time_last and returns them as JSON, with
            // newReleaseTime set to the last row's time_last. A caller can pass that value as
            // myReleaseTime to continue after it. No status or printed flag is changed.
            string lstJson = string.Empty;
            // Stays at this fixed early value when no row is found.
            newReleaseTime = new DateTime(1900, 1, 1);
            List<app_queue> apque = new List<app_queue>();
            using (DbConnection cnn = CreateConnection())
            {
                string notInstatus = string.Empty;
                // Each excluded status is passed through Quote and joined with commas, and the
                // last comma is removed. A null or empty list adds no status filter.
                if (not_in_status != null && not_in_status.Count > 0)
                {
                    notInstatus = " and status not in (";
                    foreach (string cod in not_in_status)
                    {
                        notInstatus += Quote(cod) + ",";
                    }
                    notInstatus = notInstatus.Remove(notInstatus.LastIndexOf(","));
                    notInstatus += ") ";
                }
                string whereAfterMy = "and time_last > @time_last";
                string whereAfterOpp = "and time_last = @time_last";
                string order = " order by time_last";
                // Rows must be strictly later than myReleaseTime and not exactly at
                // oppositeReleaseTime, ordered by time_last so the last row carries the largest
                // value.
                string query = "select * from app_queue where receiver_id = @userId " + notInstatus
                                                + whereAfterMy + "  and time_last <> @release_time" + order;
                if (limit > 0)
                {
                    // A limit of 0 or below adds no LIMIT clause.
                    query += " limit " + limit.ToString();
                }
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("@userId", userId);
                parameters.Add("@time_last", myReleaseTime);
                parameters.Add("@release_time", oppositeReleaseTime);
                using (DbDataReader dr = reader(cnn, query, parameters))
                {
                    apque = MilleBridgeUtility.DataReaderMapToList<app_queue>(dr);
                }
                if (apque.Count > 0)
                {
                    // Because of the ordering, the last row holds the greatest time_last read.
                    newReleaseTime = apque.Last().time_last;
                    // A full page may have cut off rows sharing its final time_last, so every row
                    // with exactly that time_last is read without a limit, merged in, and
                    // deduplicated by id, keeping the first occurrence. With limit 3 and rows at
                    // t1, t2, t3a, t3b, the first query gives t1, t2, t3a and the second gives
                    // t3a, t3b, so the result holds all four and t3b is not skipped by a later
                    // call asking for times after t3.
                    if (apque.Count == limit)
                    {
                        query = "select * from app_queue where receiver_id = @userId " + notInstatus
                                                + whereAfterOpp + "  and time_last <> @release_time" + order;
                        // Only @time_last changes; @userId and @release_time keep their values for
                        // the second query.
                        parameters["@time_last"] = newReleaseTime;
                        using (DbDataReader dr = reader(cnn, query, parameters))
                        {
                            apque.AddRange(MilleBridgeUtility.DataReaderMapToList<app_queue>(dr));
                        }
                        apque = apque.GroupBy(x => x.id)
                                        .Select(x => x.First())
                                        .ToList();
                    }
                    // Rows are serialised with Newtonsoft.Json. With no rows the method returns an
                    // empty string, not an empty JSON array.
                    lstJson = Newtonsoft.Json.JsonConvert.SerializeObject(apque);
                }
            }
            return lstJson;
        }
    }

   

}
