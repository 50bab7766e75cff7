/*
 * Reads patients, doctors and related rows from PostgreSQL tables such as pazienti, nos_002, users
 * and figure, and turns them into model objects or text. Most public methods open their own
 * connection with CreateConnection. Private helpers take an open connection and return a live
 * reader, which the caller must read and dispose before that connection closes. Readers become
 * typed lists through MilleBridgeUtility mapping, or through GetListFigure and NewFigura. The
 * network patient and doctor searches try one query path first and fall back to a second on any
 * exception. Some methods swallow failures and return empty results, while others log or rethrow.
 */
using Beans;
using Elvetia.SqlFilter.Criterion;
using MilleBridge.DBModel;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        /// <summary>
        /// Everyone user on network load: only published user, guest doctors and user active
        /// </summary>
        private IDataReader FindNetworkPatients(DbConnection connection, Dictionary<string, string> mapFilter, bool onlyMine, string userId, bool mostraDeceduti, bool mostraRevocati, bool mostraSoloSSN, int maxresult, List<string> equalsField)
        {
            // The reader outlives the using block that disposes the command. The caller owns it
            // and must consume it while the connection is still open.
            DbDataReader reader = null;
            // The WHERE clause is built as SQL text. Only fixed fragments and filter keys that
            // passed IsColumnName go into it; every filter value is bound as a parameter.
            string where = "";
            using (DbCommand command = connection.CreateCommand())
            {
                where = where + "WHERE u1.userid = @ID and u.userid " + (onlyMine ? " = " : " <> ") + " u1.userid ";

                // u1 is the requesting user bound to @ID, and u is the patient's doctor. With
                // onlyMine the two must be the same user; otherwise they must be different doctors
                // in the same accesso_pubblico group. In that case rows whose authorization tipo
                // is 'titolare' are dropped. coalesce turns a missing authorization into 'non reg'
                // so those rows still pass, because a bare NULL != 'titolare' would evaluate to
                // NULL and filter them out.
                if (!onlyMine)
                {
                    where += "and coalesce(au.tipo, 'non reg') != 'titolare' ";
                }

                // A null or empty mapFilter adds no field conditions, so only the group, status
                // and LIMIT rules apply.
                if (mapFilter != null && mapFilter.Count > 0)
                {
                    #region Query parametrica

                    foreach (KeyValuePair<string, string> kvp in mapFilter)
                    {
                        // Entries with a null or empty value are skipped entirely: they add no
                        // condition and no parameter.
                        if (!string.IsNullOrEmpty(kvp.Value))
                        {
                            // The key is concatenated into the SQL as a column reference and also
                            // forms the parameter name. One bad key aborts the whole search with
                            // ArgumentException before anything runs.
                            if (!IsColumnName(kvp.Key))
                            {
                                throw new ArgumentException("Nome di campo non valido nel filtro: " + kvp.Key, "mapFilter");
                            }
                            where += "AND ";
                            // Each parameter is named after its key, so two entries cannot
                            // collide: dictionary keys are unique.
                            DbParameter param = CreateParameter(command, "@" + kvp.Key, DbType.String);
                            where += kvp.Key;
                            // Keys listed in equalsField get an exact match. For example,
                            // {codice_fiscale: X} with codice_fiscale in the list appends "AND
                            // codice_fiscale = @codice_fiscale" and binds X unchanged. A null
                            // equalsField sends every key to the ilike branch.
                            if (equalsField != null && equalsField.Contains(kvp.Key))
                            {
                                where = where + " = @" + kvp.Key + " ";
                                param.Value = kvp.Value;
                            }
                            else
                            {
                                where = where + " ilike @" + kvp.Key + " ";
                                // The appended % makes ilike a case-insensitive prefix match: the
                                // value "ros" matches both "Rossi" and "ROSA".
                                param.Value = kvp.Value + "%";
                            }
                            command.Parameters.Add(param);
                        }
                    }

                    #endregion
                }

                // Parametrizzo paramentro deceduti
                if (!mostraDeceduti)
                {
                    where += " AND pazienti.decesso is null ";
                }

                // Parametrizzo paramentro revocati
                if (!mostraRevocati)
                {
                    where += " AND nos_002.pa_drevoca is null ";
                }

                // Parametrizzo paramentro SSN
                if (mostraSoloSSN)
                {
                    where += " AND pazienti.pa_convenzione in ('S', 'E') ";
                }

                where += @"group by pazienti.codice, pazienti.cognome, pazienti.nome, pazienti.codice_fiscale, pazienti.nascita, u.userid, u.nomeuser, u.cognomeuser, u.ut_cf, pazienti.pa_convenzione, nos_002.pa_drevoca, pazienti.decesso ";

                // A negative maxresult, such as the default -1 passed through
                // SearchNetworkPatient, adds no LIMIT; zero returns no rows. The LIMIT follows the
                // GROUP BY, so it counts grouped patient-doctor rows, not joined authorization
                // rows.
                if (maxresult >= 0)
                {
                    where += "LIMIT @maxresult";
                    DbParameter param = CreateParameter(command, "@maxresult", DbType.Int32);
                    param.Value = maxresult;
                    command.Parameters.Add(param);
                }

                // u1 matches on an equal accesso_pubblico value, with two NULLs also counting as
                // equal, so the requester sees patients of doctors in the same group. The left
                // join adds active authorizations of three tipos. GROUP BY folds them into one row
                // per patient and doctor, and privacy keeps the highest code: a patient with
                // 'collaboratori' and 'esterni' rows gets 3, one with none gets 0. When onlyMine
                // is false the WHERE has already removed 'titolare' rows, so privacy is never 1
                // there.
                string sql = @"select pazienti.codice, pazienti.cognome, pazienti.nome, pazienti.codice_fiscale, pazienti.nascita, u.userid, u.nomeuser, u.cognomeuser, u.ut_cf as cfMedico, max(case when au.tipo is null then 0 
                                                                                                                                                                                    when au.tipo = 'titolare' then 1
                                                                                                                                                                                    when au.tipo = 'collaboratori' then 2
                                                                                                                                                                                    when au.tipo = 'esterni' then 3
                                                                                                                                                                       end) as privacy, @ID as IdMedicoRichiedente, 
                                                                                                                                                                       pazienti.pa_convenzione as TipoConvenzione, 
                                                                                                                                                                       nos_002.pa_drevoca as DataRevoca, 
                                                                                                                                                                       pazienti.decesso as DataDecesso from nos_002 JOIN pazienti USING(codice) JOIN users u on nos_002.pa_medi = u.userid 
JOIN users u1 on u.accesso_pubblico = u1.accesso_pubblico or (u.accesso_pubblico is null and u1.accesso_pubblico is null)
left outer join autorizzazioni au on nos_002.codice = au.codice and au.attivata = '1' AND au.tipo in ('collaboratori', 'esterni', 'titolare') " + where;

                command.CommandText = sql;
                // @ID appears twice in the SQL, in the WHERE and as IdMedicoRichiedente, and is
                // bound once here as a string.
                DbParameter idParameter = CreateParameter(command, "@ID", DbType.String);
                idParameter.Value = userId;
                command.Parameters.Add(idParameter);
                reader = command.ExecuteReader();
            }
            return reader;
        }

        /// <summary>
        /// Accepts only non-empty names made of letters, digits, underscores and dots. For example,
        /// "pazienti.cognome" passes, while "nome desc" fails because of the space.
        /// char.IsLetterOrDigit also accepts non-ASCII Unicode letters.
        /// </summary>
        private static bool IsColumnName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (char c in name)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '.'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Lists other users who share at least one accesso_pubblico value with userId, excluding
        /// userId itself. As with FindNetworkPatients, the returned reader belongs to the caller.
        /// </summary>
        private IDataReader FindDoctorsMyAFT(DbConnection connection, string userId)
        {
            DbDataReader reader = null;
            using (DbCommand command = connection.CreateCommand())
            {
                // PostgreSQL folds unquoted identifiers to lower case, so aALtri and aAltri name
                // the same alias. DISTINCT keeps a colleague who shares several accesso_pubblico
                // values from appearing once per shared value.
                string sql = @"select DISTINCT u.* from users u join users_accessi_pubblici aALtri on u.userid = aALtri.userid 
                                                                join users_accessi_pubblici aIO on aAltri.accesso_pubblico = aIO.accesso_pubblico 
                                                                where aIO.userid = @ID
                                                                and aIO.userid <> u.userid ";

                command.CommandText = sql;
                DbParameter param = CreateParameter(command, "@ID", DbType.String);
                param.Value = userId;
                command.Parameters.Add(param);
                reader = command.ExecuteReader();
            }
            return reader;
        }

        /// <summary>
        /// Builds a search over living patients joined to nos_002 from surname, name and fiscal
        /// code. The result is a reader from the base reader helper, which the caller must dispose.
        /// </summary>
        [Obsolete]
        private DbDataReader readerFindPatients(DbConnection connection, string cognome, string nome, string codice_fiscale)
        {
            string join_filter = string.Empty;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // All three arguments must be non-null, since their Length is read. Any criterion
            // shorter than 3 characters is cleared, so it adds no filter.
            if (cognome.Length < 3)
                cognome = string.Empty;
            if (nome.Length < 3)
                nome = string.Empty;
            if (codice_fiscale.Length < 3)
                codice_fiscale = string.Empty;
            if (nome.Length < 3)
                nome = string.Empty;
            // A fiscal code of exactly 16 characters is matched exactly, and surname and name are
            // then ignored.
            if (codice_fiscale.Length == 16)
            {
                join_filter = " codice_fiscale = @codice_fiscale";
                parameters.Add("@codice_fiscale", codice_fiscale);
            }
            else
            {
                // Otherwise the remaining criteria are joined with AND as prefix matches. For
                // example, cognome "Ro", nome "Mario" and codice_fiscale "RSS" produce " nome
                // ilike @nome and codice_fiscale like @codice_fiscale" with "Mario%" and "RSS%".
                // The surname is dropped for being too short.
                if (!String.IsNullOrEmpty(cognome))
                {
                    join_filter = " cognome ilike @cognome";
                    parameters.Add("@cognome", cognome + "%");
                }
                if (!String.IsNullOrEmpty(nome))
                {
                    join_filter = String.IsNullOrEmpty(join_filter) ? " nome ilike @nome" : join_filter + " and nome ilike @nome";
                    parameters.Add("@nome", nome + "%");
                }
                if (!String.IsNullOrEmpty(codice_fiscale))
                {
                    // The fiscal code uses like, which in PostgreSQL is case-sensitive, while the
                    // name fields use case-insensitive ilike.
                    join_filter = String.IsNullOrEmpty(join_filter) ? " codice_fiscale like @codice_fiscale" : join_filter + " and codice_fiscale like @codice_fiscale";
                    parameters.Add("@codice_fiscale", codice_fiscale + "%");
                }
            }
            // When every criterion is empty, no extra condition is added and all living patients
            // with a nos_002 row are returned.
            if (!String.IsNullOrEmpty(join_filter))
                join_filter = " and " + join_filter;
            String realSql = @"select pazienti.*, nos_002.* 
                                from pazienti,nos_002 
                                where 
                                (pazienti.codice = nos_002.codice) 
                                and  (pazienti.decesso is NULL) " + join_filter;
            return reader(connection, realSql, parameters);
        }

        /// <summary>
        /// Returns figure rows whose fi_medi is the given doctor, leaving out the fi_funz value
        /// that Utils.TipoUtenteToString yields for TipoUtente.Undefined.
        /// </summary>
        public List<Figura> GetFigureFromMedico(IdMwUser codiceMedico)
        {
            List<Figura> list = new List<Figura>();
            // Any exception, including a connection failure, is swallowed, and the method returns
            // the empty list created above.
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        string sql = @"SELECT * FROM figure WHERE fi_funz != @fi_funz AND fi_medi = @fi_medi";
                        AddParameter(command, "@fi_funz", DbType.String, Utils.TipoUtenteToString(Eu.Teltaza.MilleCommons.Beans.TipoUtente.Undefined));
                        AddParameter(command, "@fi_medi", DbType.String, codiceMedico.IdStr);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // GetListFigure can return a partial list: rows mapped before a
                            // failing row are kept.
                            list = GetListFigure(reader);
                        }
                    }

                }
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Returns figure rows with fi_funz 'C' whose ut_code is the given user. NewFigura maps
        /// that letter to TipoUtente.Collaboratore. Errors give an empty list.
        /// </summary>
        public List<Figura> GetTitolariFromCollaboratore(string codiceCollaboratore)
        {
            List<Figura> list = new List<Figura>();
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        string sql = @"SELECT * FROM figure WHERE fi_funz = 'C' AND ut_code = @ut_user";
                        AddParameter(command, "@ut_user", DbType.String, codiceCollaboratore);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            list = GetListFigure(reader);
                        }
                    }

                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns figure rows with fi_funz 'S' whose ut_code is the given user. NewFigura maps 'S'
        /// to TipoUtente.Guardia. Errors give an empty list.
        /// </summary>
        public List<Figura> GetAssociantiFromTitolare(string codiceTitolare)
        {
            List<Figura> list = new List<Figura>();
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        string sql = @"SELECT * FROM figure WHERE fi_funz = 'S' AND ut_code = @ut_user";
                        AddParameter(command, "@ut_user", DbType.String, codiceTitolare);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            list = GetListFigure(reader);
                        }
                    }

                }
            }
            catch { }
            return list;
        }

        public string EsportaSingoloDatoThales(string userid, string da_data, string sql_th)
        {
            StringBuilder _sb_result = new StringBuilder("");
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    // Double quote character used to wrap text, date and fallback values.
                    string aDoppieVirgolette = "\"";
                    string sql = sql_th;

                    using (DbCommand command = connection.CreateCommand())
                    {
                        AddParameter(command, "@titolare_id", DbType.String, userid);
                        AddParameter(command, "@da_data", DbType.String, da_data);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            _sb_result.Clear();

                            while (reader.Read())
                            {
                                // FieldCount is read on every row, and every row yields the same
                                // number of tab-separated fields.
                                int fields = reader.FieldCount;
                                for (int idx = 0; idx < fields; idx++)
                                {
                                    string value = "";
                                    // A SQL NULL becomes an empty field, so a NULL in the middle
                                    // of a row shows up as two adjacent tabs.
                                    if (!reader.IsDBNull(idx))
                                    {
                                        // The CLR type name is lowercased for the switch; for
                                        // example, System.String becomes "system.string".
                                        String x = reader.GetFieldType(idx).ToString().ToLower();
                                        switch (x)
                                        {
                                            case "system.string":
                                                // Inner double quotes become single quotes so they
                                                // cannot end the quoted field: O"Brien is written as
                                                // "O'Brien".
                                                value = aDoppieVirgolette + reader.GetString(idx).Replace("\"", "'") + aDoppieVirgolette;
                                                break;
                                            case "integer":
                                                value = "1";
                                                break;
                                            case "system.datetime":
                                                DateTime d = reader.GetDateTime(idx);
                                                // Only the date part is written; the time of day is
                                                // dropped.
                                                value = aDoppieVirgolette + d.ToString("yyyy-MM-dd") + aDoppieVirgolette;
                                                break;
                                            case "system.decimal":
                                                // decimal.ToString follows the current culture, so a
                                                // comma decimal separator is turned into a dot: 12,5
                                                // becomes 12.5. Decimals are left unquoted.
                                                value = reader.GetDecimal(idx).ToString().Replace(",", ".");
                                                break;
                                            case "system.int32":
                                                value = reader.GetInt32(idx).ToString();
                                                break;
                                            default:
                                                // Any other type is formatted with the invariant
                                                // culture and quoted; for example, a bigint 42 is
                                                // written as "42".
                                                value = aDoppieVirgolette + Convert.ToString(reader.GetValue(idx), System.Globalization.CultureInfo.InvariantCulture).Replace("\"", "'") + aDoppieVirgolette;
                                                break;
                                        }
                                    }

                                    // Example: a row ("Rossi", 12.5, NULL, 3) becomes "Rossi" in
                                    // quotes, then tab, 12.5, tab, an empty field, tab, 3, and
                                    // then Environment.NewLine.
                                    if (idx < fields - 1)
                                    {
                                        _sb_result.AppendFormat("{0}\t", value);
                                    }
                                    else
                                    {
                                        _sb_result.Append(value);
                                        _sb_result.Append(Environment.NewLine);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return _sb_result.ToString();
        }

        /// <summary>
        /// Produces the same text format as the overload above, but on the caller's connection,
        /// which must already be usable and is left open here.
        /// </summary>
        public string EsportaSingoloDatoThales(DbConnection connection, string userid, string da_data, string sql_th)
        {
            StringBuilder _sb_result = new StringBuilder("");
            try
            {
                string aDoppieVirgolette = "\"";
                string sql = sql_th;

                using (DbCommand command = connection.CreateCommand())
                {
                    AddParameter(command, "@titolare_id", DbType.String, userid);
                    AddParameter(command, "@da_data", DbType.String, da_data);
                    command.CommandType = CommandType.Text;
                    command.CommandText = sql;
                    command.Prepare();

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        _sb_result.Clear();

                        while (reader.Read())
                        {
                            int fields = reader.FieldCount;
                            for (int idx = 0; idx < fields; idx++)
                            {
                                string value = "";
                                if (!reader.IsDBNull(idx))
                                {
                                    String x = reader.GetFieldType(idx).ToString().ToLower();
                                    switch (x)
                                    {
                                        case "system.string":
                                            value = aDoppieVirgolette + reader.GetString(idx).Replace("\"", "'") + aDoppieVirgolette;
                                            break;
                                        case "integer":
                                            value = "1";
                                            break;
                                        case "system.datetime":
                                            DateTime d = reader.GetDateTime(idx);
                                            value = aDoppieVirgolette + d.ToString("yyyy-MM-dd") + aDoppieVirgolette;
                                            break;
                                        case "system.decimal":
                                            value = reader.GetDecimal(idx).ToString().Replace(",", ".");
                                            break;
                                        case "system.int32":
                                            value = reader.GetInt32(idx).ToString();
                                            break;
                                        default:
                                            value = aDoppieVirgolette + Convert.ToString(reader.GetValue(idx), System.Globalization.CultureInfo.InvariantCulture).Replace("\"", "'") + aDoppieVirgolette;
                                            break;
                                    }
                                }

                                if (idx < fields - 1)
                                {
                                    _sb_result.AppendFormat("{0}\t", value);
                                }
                                else
                                {
                                    _sb_result.Append(value);
                                    _sb_result.Append(Environment.NewLine);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return _sb_result.ToString();
        }

        /// <summary>
        /// Maps every remaining row of reader through NewFigura. The first exception stops the loop
        /// and is swallowed, and the rows mapped up to that point are returned.
        /// </summary>
        private List<Figura> GetListFigure(DbDataReader reader)
        {
            List<Figura> list = new List<Figura>();
            try
            {
                while (reader.Read())
                {
                    Figura f = NewFigura(reader);
                    list.Add(f);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Builds one Figura from the current row. It expects fi_medi, ut_code, fi_funz, data_upd
        /// and time_last columns, as in the SELECT * queries on figure.
        /// </summary>
        private Figura NewFigura(DbDataReader reader)
        {
            try
            {
                // A DataException is thrown when either indexer returns null; it is rethrown and
                // ends GetListFigure's loop.
                if (reader["fi_medi"] == null || reader["ut_code"] == null)
                    throw new DataException("I campi fi_medi e ut_code non possono essere nulli");

                Figura ret = new Figura();

                ret.CodiceMedico = IdMwUser.GetIdMw((string)reader["fi_medi"]);
                ret.CodiceUtente = IdMwUser.GetIdMw((string)reader["ut_code"]);
                // fi_funz may come back as an integer, which is cast straight to TipoUtente, or as
                // a letter code.
                if (reader["fi_funz"] is int)
                    ret.TipoUtente = (Eu.Teltaza.MilleCommons.Beans.TipoUtente)reader["fi_funz"];
                else
                {
                    switch (reader["fi_funz"].ToString())
                    {
                        case "T":
                            ret.TipoUtente = Eu.Teltaza.MilleCommons.Beans.TipoUtente.Medico;
                            break;
                        case "S":
                            ret.TipoUtente = Eu.Teltaza.MilleCommons.Beans.TipoUtente.Guardia;
                            break;
                        case "C":
                        case "I":
                            ret.TipoUtente = Eu.Teltaza.MilleCommons.Beans.TipoUtente.Collaboratore;
                            break;
                        case "A":
                            ret.TipoUtente = Eu.Teltaza.MilleCommons.Beans.TipoUtente.Undefined;
                            break;
                        // Any other letter leaves TipoUtente as Figura's default.
                        default:
                            break;
                    }
                }
                // data_upd may be a DBNull, a string or a date. Strings are parsed with
                // Convert.ToDateTime, which uses the current culture.
                if (reader["data_upd"] is System.DBNull)
                    ret.DataUpd = null;
                else if (reader["data_upd"].GetType().Name.ToLower() == "string")
                    ret.DataUpd = Convert.ToDateTime(reader["data_upd"]);
                else
                    ret.DataUpd = (System.DateTime?)reader["data_upd"];

                // time_last follows the same three cases as data_upd.
                if (reader["time_last"] is System.DBNull)
                    ret.TimeLast = null;
                else if (reader["time_last"].GetType().Name.ToLower() == "string")
                    ret.TimeLast = Convert.ToDateTime(reader["time_last"]);
                else
                    ret.TimeLast = (System.DateTime?)reader["time_last"];

                return ret;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Runs raw SQL on a new connection and returns the first column of the first row. The
        /// result is null when there is no row and DBNull.Value when that value is SQL NULL.
        /// Exceptions propagate.
        /// </summary>
        public object ScalarExecute(string sql)
        {
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (DbCommand com = connection.CreateCommand())
                    {
                        com.CommandText = sql;
                        com.CommandType = CommandType.Text;
                        return com.ExecuteScalar();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Esegue una query e restituisce il numero di record impattati
        /// </summary>
        /// <param name="sql">istruzione sql da eseguire non deve avere parametri di input/output</param>
        /// <returns>numero di record impattati dalla modifica</returns>
        public int SqlExecute(string sql)
        {
            // The -1 start value is returned only if ExecuteNonQuery itself reports -1, because
            // exceptions are rethrown rather than caught.
            int ret = -1;
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (DbCommand com = connection.CreateCommand())
                    {
                        com.CommandText = sql;
                        ret = com.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return ret;
        }

        /// <summary>
        /// Esegue una query e restituisce il numero di record impattati
        /// </summary>
        /// <param name="sql">istruzione sql da eseguire non deve avere parametri di input/output</param>
        /// <returns>numero di record impattati dalla modifica o -1 se la query fallisce</returns>
        private int ExecSqlCmd(DbConnection connection, string sql)
        {
            // Runs raw SQL on the caller's connection. Exceptions are logged and not raised, so -1
            // covers both a failed statement and a provider that reports no row count.
            int ret = -1;
            try
            {
                using (DbCommand com = connection.CreateCommand())
                {
                    com.CommandText = sql;
                    ret = com.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }
            return ret;
        }

        /// <summary>
        /// Opens a connection, reads table_name filtered by sql_where and ordered by sql_orderby,
        /// and maps each row to a dictionary through MilleBridgeUtility.DataReaderMapToDictionary
        /// with the requested column list.
        /// </summary>
        internal List<Dictionary<string, object>> readerFromWhere(string table_name, List<string> request, string sql_where, string sql_orderby = "")
        {
            List<Dictionary<string, object>> lista = new List<Dictionary<string, object>>();
            using (DbConnection connection = CreateConnection())
            {
                using (IDataReader reader = readerFromWhere(connection, table_name, sql_where, sql_orderby))
                {
                    lista = MilleBridgeUtility.DataReaderMapToDictionary(reader, request);
                }
            }
            return lista;
        }

        private object GetMaxTimeLastByTableName(DbConnection connection, string table_name, string codice)
        {
            object ret;
            // table_name is concatenated into the text, so it must name a table that has time_last
            // and codice columns.
            String sql = "select Max(time_last) from " + table_name + " where codice = @codice";
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                DbParameter param = CreateParameter(command, "@codice", DbType.String);
                // A null codice is bound as DBNull. codice = NULL then matches nothing, and max
                // over no rows returns DBNull.Value.
                param.Value = (object)codice ?? DBNull.Value;
                command.Parameters.Add(param);
                ret = command.ExecuteScalar();
            }
            return ret;
        }

        private object ScalarFromWhere(DbConnection connection, string table_name, string sql_where)
        {
            object ret;
            // sql_where is inserted after "where " as raw text, so it must be a complete non-empty
            // condition. The count comes back boxed, as Int64 for PostgreSQL's bigint count.
            String sql = "select count(1) from " + table_name + " where " + sql_where;
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                ret = command.ExecuteScalar();
            }
            return ret;
        }

        private object ScalarFromWhere(DbConnection connection, string table_name, string field, string sql_where)
        {
            object ret;
            // Returns field from the first matching row, or null when no row matches. Any further
            // matches are ignored.
            String sql = "select " + field + " from " + table_name + " where " + sql_where;
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                ret = command.ExecuteScalar();
            }
            return ret;
        }

        /// <summary>
        /// Replaces the shared _lista_pazienti field with the patients found by readerFindPatients,
        /// so that search's 3-character and 16-character rules apply to the inputs.
        /// </summary>
        public void LoadPatientList(string codice_fiscale, string cognome, string nome, string target_list)
        {
            using (DbConnection connection = CreateConnection())
            {
                using (DbDataReader reader = readerFindPatients(connection, cognome, nome, codice_fiscale))
                {
                    _lista_pazienti = MilleBridgeUtility.DataReaderMapToList<pazienti_nos02>(reader);
                }
                if (!string.IsNullOrEmpty(target_list))
                {
                    // target_list is tested with string.Contains, a substring check: a patient is
                    // kept when the lowercased value from _getUserCfFormId for its pa_medi occurs
                    // anywhere in target_list.
                    _lista_pazienti = _lista_pazienti.FindAll(p => target_list.Contains(_getUserCfFormId(p.pa_medi).ToLower()));
                }
            }

        }

        /// <summary>
        /// Restituisce la lista dei codici dei pazienti caricati
        /// </summary>
        public List<string> GetPatientCodeListFromUser()
        {
            List<string> lista = new List<string>();
            using (DbConnection connection = CreateConnection())
            {
                // An empty where clause reads every pazienti row. The cast to string below throws
                // if any codice is NULL.
                using (IDataReader reader = readerFromWhere(connection, "pazienti", string.Empty, ""))
                {
                    while (reader.Read())
                    {
                        lista.Add((string)reader["codice"]);
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Restituisce la lista dei codici dei pazienti del medico indicato
        /// </summary>
        public List<string> GetPatientCodeListFromUser(string userid)
        {
            List<string> lista = new List<string>();
            using (DbConnection connection = CreateConnection())
            {
                // userid is passed through Quote and concatenated into the filter on
                // nos_002.pa_medi.
                using (IDataReader reader = readerFromWhere(connection, "nos_002", " pa_medi = " + Quote(userid), ""))
                {
                    while (reader.Read())
                    {
                        lista.Add((string)reader["codice"]);
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Restituisce la regione contenente la provincia passata
        /// </summary>
        /// <param name="provincia"></param>
        /// <returns></returns>
        public string GetRegioneFromProvincia(string provincia)
        {
            String ret = String.Empty;
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    object o = null;
                    // Looks up the comu_diz row with tipo '03' whose code2 is the province and
                    // returns its code4.
                    String sql = " select code4 from comu_diz WHERE tipo='03' AND code2 = @code2";
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        DbParameter param = CreateParameter(command, "@code2", DbType.String);
                        param.Value = (object)provincia ?? DBNull.Value;
                        command.Parameters.Add(param);
                        o = command.ExecuteScalar();
                    }
                    // With no row or an error the result stays empty. A SQL NULL also ends up as
                    // an empty string, because Convert.ToString of DBNull.Value returns "".
                    if (o != null)
                    {
                        ret = Convert.ToString(o);
                    }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Restituisce il codice famiglia del paziente passato
        /// </summary>
        public string GetCodiceFamigliaFromCodice(string codice)
        {
            String ret = String.Empty;
            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    object o = null;
                    // Reads cod_fam for the patient code. As with GetRegioneFromProvincia, no row,
                    // NULL or an error all yield an empty string.
                    String sql = " select cod_fam from nos_002 where codice = @codice";
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        DbParameter param = CreateParameter(command, "@codice", DbType.String);
                        param.Value = (object)codice ?? DBNull.Value;
                        command.Parameters.Add(param);
                        o = command.ExecuteScalar();
                    }
                    if (o != null)
                    {
                        ret = Convert.ToString(o);
                    }
                }
            }
            catch { }
            return ret;
        }
        /// <summary>
        /// restituisce la lista dei codici dei pazienti con il codice famiglia passato
        /// </summary>
        public List<string> LoadCodiciFamigliari(string codice_famiglia)
        {
            List<string> ret = new List<string>();
            using (DbConnection connection = CreateConnection())
            {
                // codice_famiglia is quoted with Quote and compared for equality, so every nos_002
                // row in that family is returned, including the patient it was looked up from.
                string sql_filter = "cod_fam = " + Quote(codice_famiglia);
                using (DbDataReader reader = readerFromWhere(connection, "nos_002", sql_filter, ""))
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // GetString throws on a NULL codice, and that exception is not caught
                            // here.
                            string codice_cambiato = reader.GetString(reader.GetOrdinal("codice"));
                            ret.Add(codice_cambiato);
                        }
                    }
                }
            }
            return ret;
        }

        public pazienti_nos02 LoadPatientInfo(string codice_fiscale)
        {
            // Returns null without querying for null or short codes, in line with
            // readerFindPatients, which would otherwise clear a code under 3 characters and return
            // every patient.
            if (string.IsNullOrEmpty(codice_fiscale) || codice_fiscale.Length < 3)
                return null;
            using (DbConnection connection = CreateConnection())
            {
                // The query matches a fiscal code as a prefix, so only a patient with exactly
                // this code is taken.
                using (DbDataReader reader = readerFindPatients(connection, string.Empty, string.Empty, codice_fiscale))
                {
                    // The comparison is ordinal and case-sensitive. If several patients share the
                    // code, the first one the reader returns wins.
                    List<pazienti_nos02> list = MilleBridgeUtility.DataReaderMapToList<pazienti_nos02>(reader).FindAll(p => codice_fiscale.Equals(p.codice_fiscale));
                    if (list.Count > 0)
                    {
                        return list[0];
                    }
                    else
                        return null;
                }
            }
        }

        public List<pazienti_nos02> LoadPatientsInfoFromIdentifiers(List<string> idList)
        {
            // A null or empty list returns null rather than an empty list, so callers must check
            // for null.
            if (idList == null)
                return null;
            else if (idList.Count == 0)
                return null;

            // Restrictions.In takes a List of object, so the ids are copied into one. Duplicate
            // ids are passed along as given.
            List<object> idListObject = new List<object>();
            foreach (string s in idList)
            {
                idListObject.Add(s);
            }

            ICriterion f = null;

            // A single id becomes an equality criterion and several ids become an IN list.
            // LoadData then applies the criterion to the pazienti-nos_002 join.
            if (idList.Count == 1)
                f = Restrictions.Eq("codice", DbType.String, idList[0]);
            else if (idList.Count > 1)
                f = Restrictions.In("codice", DbType.String, idListObject);

            string query = @"select pazienti.*, nos_002.* from pazienti join nos_002 using(codice) ";

            return LoadData<pazienti_nos02>(query, f);
        }

        /// <summary>
        /// Same shape as LoadPatientsInfoFromIdentifiers, but it filters on pa_medi and selects
        /// every column of the join. Null or empty input returns null.
        /// </summary>
        [Obsolete("usare UserAdapter")]
        public List<pazienti_nos02> LoadPatientsFromPaMedi(List<string> liMedici)
        {
            if (liMedici == null)
                return null;
            else if (liMedici.Count == 0)
                return null;

            List<object> idListObject = new List<object>();
            foreach (string s in liMedici)
            {
                idListObject.Add(s);
            }

            ICriterion filter = null;

            if (idListObject.Count == 1)
                filter = Restrictions.Eq("pa_medi", DbType.String, liMedici[0]);
            else if (idListObject.Count > 1)
                filter = Restrictions.In("pa_medi", DbType.String, idListObject);

            string query = @"select * from pazienti join nos_002 using(codice) ";

            return LoadData<pazienti_nos02>(query, filter);
        }


        /// <summary>
        /// Runs FindPatients with the given criterion and limit on a new connection, and maps the
        /// rows to pazienti_nos02.
        /// </summary>
        public List<pazienti_nos02> SearchPatient(ICriterion filter, int maxresult)
        {
            using (DbConnection connection = CreateConnection())
            {
                List<pazienti_nos02> lista = null;
                using (IDataReader reader = FindPatients(connection, filter, maxresult))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<pazienti_nos02>(reader);
                }
                return lista;
            }
        }

        /// <summary>
        /// Search network patients 
        /// </summary>
        ///<param name="mapFilter"></param>
        ///<param name="maxresult"></param>
        public List<PazienteNet> SearchNetworkPatient(Dictionary<String, String> mapFilter, Boolean onlyMine, string userID, int maxresult = -1, List<string> equalsFields = null)
        {
            // Flag combinations: with onlyMine, every patient is shown, including those with a
            // decesso, a pa_drevoca or any convenzione. Otherwise patients with a decesso are
            // hidden and only pa_convenzione 'S' or 'E' is kept. mostraRevocati is true in both
            // cases, so the pa_drevoca filter is never applied from here.
            bool mostraDeceduti = false;
            bool mostraRevocati = true;
            bool mostraSoloSSN = true;
            if (onlyMine)
            {
                mostraDeceduti = true;
                mostraRevocati = true;
                mostraSoloSSN = false;
            }

            //1) in caso di AFT vado più veloce e scalo la query stored
            try
            {
                // The try covers both the query and the mapping, so an error while reading rows
                // also triggers the fallback below.
                using (DbConnection connection = CreateConnection())
                {
                    using (IDataReader reader = FindNetworkPatientsForAFT_New(connection, mapFilter, onlyMine, userID, mostraDeceduti, mostraRevocati, mostraSoloSSN, maxresult, equalsFields))
                    {
                        return MilleBridgeUtility.DataReaderMapToList<PazienteNet>(reader);
                    }
                }
            }
            catch
            {
                //2) in caso di problemi (funzione db non ancora sincronizzata) passo la query vecchio stile
                try
                {
                    // The fallback opens a fresh connection and runs FindNetworkPatients with the
                    // same arguments. Its errors are logged and rethrown.
                    using (DbConnection connection = CreateConnection())
                    {
                        using (IDataReader reader = FindNetworkPatients(connection, mapFilter, onlyMine, userID, mostraDeceduti, mostraRevocati, mostraSoloSSN, maxresult, equalsFields))
                        {
                            return MilleBridgeUtility.DataReaderMapToList<PazienteNet>(reader);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(this, e);
                    throw e;
                }
            }
        }

        /// <summary>
        ///  Funzione APPOGGIO per testare la stored Postgres.
        /// </summary>
        public List<PazienteNet> TESTSearchNetworkPatientAFT(Dictionary<String, String> mapFilter, Boolean onlyMine, string userID, int maxresult = -1, List<string> equalsFields = null)
        {
            // Uses the same flag rules as SearchNetworkPatient, but calls
            // FindNetworkPatientsForAFT with no fallback, logging and rethrowing any error.
            bool mostraDeceduti = false;
            bool mostraRevocati = true;
            bool mostraSoloSSN = true;
            if (onlyMine)
            {
                mostraDeceduti = true;
                mostraRevocati = true;
                mostraSoloSSN = false;
            }

            try
            {
                using (DbConnection connection = CreateConnection())
                {
                    using (IDataReader reader = FindNetworkPatientsForAFT(connection, mapFilter, onlyMine, userID, mostraDeceduti, mostraRevocati, mostraSoloSSN, maxresult, equalsFields))
                    {
                        return MilleBridgeUtility.DataReaderMapToList<PazienteNet>(reader);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(this, e);
                throw e;
            }
        }

        /// <summary>
        /// Get network user list without read user list on mw_dati
        /// </summary>
        public List<users> GetMyNetwork(string userid)
        {
            // Reads colleagues through FindDoctorsMyAFT. Any exception, including one raised
            // during mapping, switches to LoadUsersNetWorkMedicine for the same user.
            try
            { 
                using (DbConnection connection = CreateConnection())
                {
                    using (IDataReader reader = FindDoctorsMyAFT(connection, userid))
                    {
                        return MilleBridgeUtility.DataReaderMapToList<users>(reader);
                    }
                }
            }
            catch
            {
                return LoadUsersNetWorkMedicine(userid);
            }
        }

        public pazienti LoadPatientInfoFromCodice(string codice)
        {
            using (DbConnection connection = CreateConnection())
            {
                List<pazienti> lista = null;
                // Uses the base reader overload that takes a table name and a patient code.
                using (DbDataReader reader = this.reader(connection, "pazienti", codice))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<pazienti>(reader);
                }
                // Mapping is expected to return a list, possibly empty; the first row is returned,
                // or null when there are none.
                if (lista.Count > 0)
                {
                    return lista[0];
                }
                else
                    return null;
            }
        }

        public users LoadUserInfo(string userId)
        {
            using (DbConnection connection = CreateConnection())
            {
                List<users> lista = null;
                // userId is quoted with Quote and concatenated. Only the first matching users row
                // is returned.
                using (DbDataReader reader = readerFromWhere(connection, "users", " userid = " + Quote(userId), ""))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<users>(reader);
                }
                if (lista.Count > 0)
                {
                    return lista[0];
                }
                else
                    return null;
            }
        }

        public ut_story LoadUt_storyInfo(string userId)
        {
            using (DbConnection connection = CreateConnection())
            {
                List<ut_story> lista = null;
                // No ORDER BY is given, so when a user has several ut_story rows, which one comes
                // first depends on the database.
                using (DbDataReader reader = readerFromWhere(connection, "ut_story", " userid = " + Quote(userId), ""))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<ut_story>(reader);
                }
                if (lista.Count > 0)
                {
                    return lista[0];
                }
                else
                    return null;
            }
        }

        public users LoadUserInfoByCF(string codiceFiscale)
        {
            using (DbConnection connection = CreateConnection())
            {
                // The fiscal code is bound as a parameter. If several users share it, the first
                // row returned wins.
                string sql = "select * from users where ut_cf = @ut_cf";
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("@ut_cf", codiceFiscale);
                List<users> lista = null;
                using (DbDataReader reader = base.reader(connection, sql, param))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<users>(reader);
                }
                if (lista.Count > 0)
                {
                    return lista[0];
                }
                else
                    return null;
            }
        }

        public List<users> LoadUsersOspiti(string userid)
        {
            // A non-empty userid narrows the result to the guest users linked to that user through
            // figure. Null or empty returns every user with sono_ospite 'S'.
            if (!String.IsNullOrEmpty(userid))
            {
                return LoadMieiOspiti(userid);
            }

            using (DbConnection connection = CreateConnection())
            {
                string sql = "select u1.* from users u1 where u1.sono_ospite = 'S' ";
                List<users> lista = null;
                using (DbDataReader reader = base.reader(connection, sql, new Dictionary<string, object>()))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<users>(reader);
                }
                return lista;
            }
        }

        private List<users> LoadMieiOspiti(string userid)
        {
            using (DbConnection connection = CreateConnection())
            {
                // uIo is the given user. The figure rows with uIo as ut_code and another fi_medi
                // lead to uAltri, who must have sono_ospite 'S'. There is no DISTINCT, so a guest
                // reached through several figure rows appears once per row.
                string sql = "select uAltri.* from users uIo join figure on uIo.userid = figure.ut_code AND uIo.userid <> figure.fi_medi join users uAltri on figure.fi_medi = uAltri.userid AND uAltri.sono_ospite = 'S'" +
                    "where uIo.userid = @ID";
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("@ID", userid);
                List<users> lista = null;
                using (DbDataReader reader = base.reader(connection, sql, param))
                {
                    lista = MilleBridgeUtility.DataReaderMapToList<users>(reader);
                }
                return lista;
            }
        }

    }
}
