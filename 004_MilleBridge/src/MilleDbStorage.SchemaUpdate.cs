/*
 * Keeps the database schema and patient data in order: it stores schema-update archives with a
 * SHA-512 checksum, applies upgrade scripts one by one, rebuilds the padded lookup keys of
 * transcod, reads transcoding, product, monograph and generic-table rows, finds duplicate patients
 * and merges a slave patient into a master. Most public methods open their own connection with
 * CreateConnection and dispose it on exit, while private helpers work on the connection, and for
 * merges the transaction, that their caller passes in. A merge runs a pa_medi check, then every
 * per-table helper in one transaction, then the delstory record or deletion and the token updates
 * after commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection.Emit;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge.DBModel;
using Npgsql;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Elvetia.SqlFilter.Criterion;
using Newtonsoft.Json;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        #region aggiornamento DB


        /// <summary>
        /// Returns a reader over database_schema_upd rows newer than the given major.minor pair,
        /// ordered by sql_orderby when one is given. For example, major 2 and minor 5 keep rows 3.0
        /// and 2.6 and drop 2.5 and 1.9. The caller must read and close the returned reader.
        /// </summary>
        private DbDataReader readerDatabaseSchemaUpd(DbConnection connection, Int32 major, Int32 minor, Boolean isVerify, string sql_orderby = "")
        {
            StringBuilder sql = new StringBuilder("select * from database_schema_upd");

            if (isVerify)
            {
                // With isVerify set, only the two version columns are fetched. Replace swaps the
                // only '*' in the builder at this point, which gives select major, minor from
                // database_schema_upd.
                sql.Replace("*", "major, minor");
            }

            // The version pair is compared in order: a higher major always qualifies, and minor
            // decides only within the same major. An exactly equal pair is excluded.
            sql.Append(" where major > @major")
                .Append(" or ( major = @major and minor > @minor )");

            if (!string.IsNullOrEmpty(sql_orderby))
            {
                // sql_orderby is appended as plain text, so it must already be a valid column list
                // such as major, minor.
                sql.Append(" order by ").Append(sql_orderby);
            }

            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql.ToString();

                DbParameter param = command.CreateParameter();
                // Both parameters are declared Int16, so major and minor go to the database as
                // 16-bit values even though they arrive as Int32.
                param.DbType = DbType.Int16;
                param.ParameterName = "major";
                param.Value = major;
                command.Parameters.Add(param);

                param = command.CreateParameter();
                param.DbType = DbType.Int16;
                param.ParameterName = "minor";
                param.Value = minor;
                command.Parameters.Add(param);

                return command.ExecuteReader();
            }
        }

        /// <summary>
        /// Stores a schema-update archive. It reads the file, hashes it and inserts one row holding
        /// the bytes, the checksum, the version pair and a generated file name. It returns true
        /// only when exactly one row was inserted, and every failure path returns false with a
        /// message in LastError.
        /// </summary>
        public Boolean InsertSchemaUpdate(string filePath, int major, int minor)
        {
            // data_upd is filled with current_date on the database side, so the row carries the
            // server's date rather than the client's.
            string sql = "INSERT INTO database_schema_upd(file_name, data_upd, blob_schema, major, minor, checksum)" +
                         "VALUES (@nome_file, current_date, @blob, @major, @minor, @checksum)";

            Byte[] fileBytes = null;
            String checkSum = null;
            string fileName = string.Empty; 

            Boolean result = false;
            // A missing file ends the call here, before any database work is done.
            if (!File.Exists(filePath))
            {
                LastError = "File on path " + filePath + " not exist";
                return result;
            }
            else
            {
                try
                {
                    fileBytes = File.ReadAllBytes(filePath);

                    //calcola checksum del file
                    SHA512Managed hasher = new SHA512Managed();
                    // The 64-byte SHA-512 digest becomes 128 uppercase hex characters once the
                    // dashes that BitConverter inserts are removed.
                    checkSum = BitConverter.ToString(hasher.ComputeHash(fileBytes)).Replace("-", string.Empty);

                    // The stored name is built from the version and is not taken from filePath.
                    // minor is zero-padded to two digits, so major 3 with minor 7 gives
                    // schema_update-3.07.zip, while major 3 with minor 12 gives
                    // schema_update-3.12.zip.
                    fileName = "schema_update-" + major + "." + ((minor < 10) ? "0" + minor : minor.ToString()) + ".zip";
                }
                catch
                {
                    // Any read or hash error is reported without the exception details and ends
                    // the call.
                    LastError = "Failed to load file on path " + filePath;
                    return result;
                }
            }

            using (DbConnection connection = CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;

                    AddParameter(command, "@nome_file", DbType.String, fileName);                
                    AddParameter(command, "@blob", DbType.Binary, fileBytes);
                    AddParameter(command, "@major", DbType.Int32, major);
                    AddParameter(command, "@minor", DbType.Int32, minor);
                    AddParameter(command, "@checksum", DbType.String, checkSum);

                    try
                    {
                        // The affected-row count must be exactly 1 for success. A database error
                        // is caught here and becomes a false result with LastError set.
                        if (command.ExecuteNonQuery() == 1)
                        {
                            result = true;
                        }
                    }
                    catch
                    {
                        LastError = " Failed to insert data into DB ";
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Aggiorna lo schema dopo i controlli eseguiti.
        /// Esegue in ordine gli script applicabili alla versione corrente e restituisce la nuova versione dello schema.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="currentDbVersion"></param>
        /// <returns></returns>
        public Version UpdateSchema(List<AggiornamentoSchema> data, Version currentDbVersion)
        {
            // latestVersion tracks the last version read from the database and starts as the
            // caller's value. newVersion collects the highest target version among the scripts
            // that were committed.
            Version latestVersion = currentDbVersion;
            Version newVersion = null;

            string logMsg = "";

            using (DbConnection connection = CreateConnection())
            {
                // Scripts are handled in list order, so the list needs to be ascending by starting
                // version for each step to find the database at the version that step expects.
                foreach (var scriptUpd in data)
                {
                    //verifica le versioni da aggiornare, script antecendeti alla versione corrente non devono essere eseguiti.
                    if (currentDbVersion.CompareTo(scriptUpd.DaRilascio) <= 0)
                    {
                        // Only scripts whose DaRilascio is not below the in-memory current version
                        // get here. With current version 1.2, a 1.1 script is skipped, while 1.2
                        // and 1.3 scripts proceed.
                        try
                        {
                            // Each script gets its own transaction. If anything throws before
                            // Commit, disposing the transaction rolls that script back.
                            using (DbTransaction trans = connection.BeginTransaction())
                            {
                                //recupera la versione attuale dello schema e la assegna come current_db_ver
                                //se la versione da aggiornare (old_ver) != to_schema_ver di DB, esce.
                                if (currentDbVersion.CompareTo(scriptUpd.DaRilascio) == 0 || (latestVersion = new Version(GetSchemaVersion())).CompareTo(scriptUpd.DaRilascio) == 0)
                                {
                                    //allinea la versione dello schema con lo script di aggiornamento
                                    currentDbVersion = latestVersion;
                                }
                                else
                                {
                                    // Reached when neither the in-memory version nor the value
                                    // from GetSchemaVersion equals the script's starting version.
                                    // Because of the short-circuit, GetSchemaVersion is queried
                                    // only when the in-memory value doesn't match. For example,
                                    // after a 1.2→1.3 script with current still 1.2, the next
                                    // script starting at 1.3 triggers a read. If the database
                                    // reports 1.3, both latestVersion and currentDbVersion move to
                                    // 1.3.
                                    throw new Exception("L'aggiornamento non è applicabile per disallineamento delle versioni");
                                }

                                //aggiorna la versione del DB per il prossimo step di aggiornamento
                                logMsg = "Aggiornamento schema v" + currentDbVersion + " to v" + scriptUpd.ARilascio + " (" + scriptUpd.note + ")";

                                //esegui lo script di aggiornamento
                                using (DbCommand command = connection.CreateCommand())
                                {
                                    command.CommandText = scriptUpd.script;
                                    command.ExecuteNonQuery();
                                }

                                //termina transazione        
                                logMsg += " -> OK";
                                logger.Info(logMsg);
                                // The OK line is logged before Commit. If Commit itself throws,
                                // the catch appends the failure mark to the same message, giving
                                // "... -> OK -> fallito".
                                trans.Commit();

                                // Keeps the highest ARilascio among committed scripts, so a later
                                // script with a lower target does not lower newVersion.
                                if (newVersion == null || scriptUpd.ARilascio.CompareTo(newVersion) > 0)
                                {
                                    newVersion = scriptUpd.ARilascio;
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            logMsg += " -> fallito";
                            logger.Error(logMsg);
                            // Scripts marked fallimento_ammesso are logged and passed over. Any
                            // other failure ends the whole update by rethrowing, and scripts
                            // committed earlier stay applied.
                            if (!scriptUpd.fallimento_ammesso)
                            {
                                throw ex;
                            }
                        }
                    }
                }

                // After the loop the stored version is read again. It replaces newVersion whenever
                // the two differ or no script was committed, so the returned value matches what
                // GetSchemaVersion reports.
                latestVersion = new Version(GetSchemaVersion());
                if (newVersion == null || latestVersion.CompareTo(newVersion) != 0)
                {
                    logger.InfoFormat("Aggiornamento schema: modificata versione attesa da {0} a {1}", newVersion != null ? newVersion.ToString() : String.Empty, latestVersion.ToString());
                    //se il numero di versione salvato nel database è diverso da quello ultima versione dello script eseguito, utilizza la versione presa dal DB (quindi dovrebbe andare a correggere gli errori di approssimazione)
                    newVersion = latestVersion;
                }
            }

            return newVersion;
        }

        /// <summary>
        /// Rebuilds the fixed-width composite keys of transcod with five full-table statements that
        /// share one command. Order matters: codice_mw is normalized first, so the two mw keys are
        /// built from its padded form.
        /// </summary>
        public void UpdateTranscodIndex()
        {
            using (DbConnection connection = CreateConnection())
            {
                // Trims codice_mw and left-pads it to four characters, so '12' becomes '  12'.
                // right keeps the last four characters, so '12345' becomes '2345'.
                string sql = "update transcod set codice_mw=right('    '||trim(codice_mw),4) ;";
                // No transaction is opened here, so each statement takes effect independently of
                // the ones that follow it.
                DbCommand command = connection.CreateCommand();
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // Each key joins upper-cased fields, and rpad pads or cuts every part to its
                // width. For example, tipo_cod 'ab' and codice_es 'x1' give 'AB' plus 14 spaces,
                // then 'X1' plus 14 spaces, 32 characters in all. A NULL part makes the whole
                // concatenation NULL.
                sql = "UPDATE transcod" +
                      " SET idx_tra_co_es = rpad(UPPER(tipo_cod), 16, ' ') || rpad(UPPER(codice_es), 16, ' ');";
                command.CommandText = sql;
                command.ExecuteNonQuery();


                sql = "UPDATE transcod" +
                    " SET idx_tra_co_mw = rpad(UPPER(tipo_cod), 16, ' ') || rpad(UPPER(codice_mw), 16, ' ');";
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // The branch keys add a three-character branca part to the 32-character prefix,
                // giving 35 characters.
                sql = "UPDATE transcod" +
                    " SET idx_tra_cb_mw = rpad(UPPER(tipo_cod), 16, ' ') || rpad(UPPER(codice_mw), 16, ' ') || rpad(UPPER(branca_mw), 3, ' ');";
                command.CommandText = sql;
                command.ExecuteNonQuery();

                sql = "UPDATE transcod" +
                    " SET idx_tra_cb_es = rpad(UPPER(tipo_cod), 16, ' ') || rpad(UPPER(codice_es), 16, ' ') || rpad(UPPER(branca_es), 3, ' ');";
                command.CommandText = sql;
                command.ExecuteNonQuery();
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }
        #endregion

        #region transcodifiche

        /// <summary>
        /// Metodo per la lettura delle transcodifiche.
        /// Il parametro opzionale codice Regione restituisce solo le transcodifiche della regione
        /// </summary>
        /// <param name="codiceRegione"></param>
        /// <returns></returns>
        public List<transcod> GetTranscode(string codiceRegione = null)
        {
            // With a region code, rows are filtered on tipo_cod built as REF_ plus the code plus
            // 000, so '080' matches 'REF_080000'. A null or empty code returns every row.
            List<transcod> transcodList = null;

            using (DbConnection connection = CreateConnection())
            {
                // The trailing space lets the WHERE clause be appended directly.
                string sql = "select * from transcod ";
                Dictionary<string, object> dbParams = new Dictionary<string, object>();
                if (!String.IsNullOrEmpty(codiceRegione))
                {
                    sql += "WHERE tipo_cod = @tipo_cod";
                    dbParams.Add("@tipo_cod", "REF_" + codiceRegione + "000");
                }

                // The rows are mapped inside the using block, while the connection is still open.
                transcodList = MilleBridgeUtility.DataReaderMapToList<transcod>(this.reader(connection, sql, dbParams));
            }

            return transcodList;
        }
        #endregion

        #region terapia

        /// <summary>
        /// Ricerca le informazioni delle terapie
        /// </summary>
        /// <param name="valuesList"></param>
        /// <param name="fieldOnDb"></param>
        /// <returns></returns>
        public List<mn_v_prodotti> LoadTerapiaInfo(List<string> valuesList, string fieldOnDb)
        {

            // FindTerapie returns null for a null or empty list. The using statement accepts that
            // null, and it is passed to DataReaderMapToList as it is.
            List<mn_v_prodotti> listTerapie = null;

            using (DbConnection connection = CreateConnection())
            {
                using (DbDataReader readerMapper = FindTerapie(connection, valuesList, fieldOnDb))
                {
                    listTerapie = MilleBridgeUtility.DataReaderMapToList<mn_v_prodotti>(readerMapper);
                }
            }

            return listTerapie;
        }

        /// <summary>
        /// Builds an IN query over mn_v_prodotti joined with mn_prodotti_fast,
        /// mn_v_tbl_prescrivibilita and mn_v_tbl_regime_ssn, filtering the column named by
        /// filterName on the given values.
        /// </summary>
        private DbDataReader FindTerapie(DbConnection connection, List<string> filterLst, string filterName)
        {
            if (filterLst == null || filterLst.Count <= 0)
            {
                return null;
            }

            string quoted = String.Empty;
            Dictionary<string, object> dbParams = new Dictionary<string, object>();
            // One parameter per value keeps the values out of the SQL text. Three values give
            // '@val0,@val1,@val2' in the list, with one dbParams entry for each name.
            for (int i = 0; i < filterLst.Count; i++)
            {
                string paramName = "@val" + i;
                quoted += paramName;
                dbParams.Add(paramName, filterLst[i]);
                if (i != filterLst.Count - 1)
                {
                    quoted += ",";
                }
            }

            // The inner joins drop any product that lacks a matching row in one of the three
            // joined tables. filterName goes into the text as written, so it must name a column of
            // the joined result. codice_prodotto, for example, exists in two joined tables and
            // needs a prefix such as mn_v_prodotti.codice_prodotto.
            string sql = "select * from mn_v_prodotti JOIN mn_prodotti_fast on mn_v_prodotti.codice_prodotto = mn_prodotti_fast.codice_prodotto JOIN mn_v_tbl_prescrivibilita on mn_v_tbl_prescrivibilita.id_prescrivibilita = mn_prodotti_fast.prescriv JOIN mn_v_tbl_regime_ssn on mn_v_tbl_regime_ssn.id_regime_ssn = mn_prodotti_fast.co_tabssn " +
            "WHERE " + filterName + " in (" + quoted + " )";

            return reader(connection, sql, dbParams);
        }

        #endregion terapia

        #region monografie

        /// <summary>
        /// Ricerca le informazioni delle monografie
        /// </summary>
        /// <param name="valuesList"></param>
        /// <param name="fieldOnDb"></param>
        /// <returns></returns>
        public List<mn_v_mono_testi> LoadMonografieInfo(List<string> valuesList, string fieldOnDb)
        {

            // Same flow as LoadTerapiaInfo, on mn_v_mono_testi. A null or empty list reaches the
            // mapper as a null reader.
            List<mn_v_mono_testi> listMonografie = null;

            using (DbConnection connection = CreateConnection())
            {
                using (DbDataReader readerMapper = FindMonografie(connection, valuesList, fieldOnDb))
                {
                    listMonografie = MilleBridgeUtility.DataReaderMapToList<mn_v_mono_testi>(readerMapper);
                }
            }

            return listMonografie;
        }

        /// <summary>
        /// Same IN-list construction as FindTerapie, but on mn_v_mono_testi alone with no joins.
        /// filterName must be one of that view's columns.
        /// </summary>
        private DbDataReader FindMonografie(DbConnection connection, List<string> filterLst, string filterName)
        {
            if (filterLst == null || filterLst.Count <= 0)
            {
                return null;
            }
            string quoted = String.Empty;
            Dictionary<string, object> dbParams = new Dictionary<string, object>();
            for (int i = 0; i < filterLst.Count; i++)
            {
                string paramName = "@val" + i;
                quoted += paramName;
                dbParams.Add(paramName, filterLst[i]);
                if (i != filterLst.Count - 1)
                {
                    quoted += ",";
                }
            }

            string sql = "select * from mn_v_mono_testi " +
                "where " + filterName + " in (" + quoted + " )";

            return reader(connection, sql, dbParams);
        }

        #endregion

        #region tabelle generiche

        /// <summary>
        /// Ricerca le informazioni delle tabelle generiche
        /// </summary>
        /// <param name="filtri"></param>
        /// <returns></returns>
        public List<mn_v_tbl_generica> LoadTableGenericaInfo( Dictionary<string, List<string>> filtri)
        {

            // Returns rows matching every filter at once. A null or empty dictionary reaches the
            // mapper as a null reader.
            List<mn_v_tbl_generica> listTableGenerica = null;

            using (DbConnection connection = CreateConnection())
            {
                using (DbDataReader readerMapper = FindFromTableGenerica(connection, filtri))
                {
                    listTableGenerica = MilleBridgeUtility.DataReaderMapToList<mn_v_tbl_generica>(readerMapper);
                }
            }

            return listTableGenerica;
        }

        /// <summary>
        /// No parameters are built here: the caller's text goes to readerFromWhere together with
        /// the view name and an empty last argument. The return sits inside the using block, so
        /// mapping finishes before the connection is disposed.
        /// </summary>
        public List<mn_v_tbl_generica> LoadTableGenericaInfoWithSql(string sql)
        {
            using (DbConnection connection = CreateConnection())
            {
                return MilleBridgeUtility.DataReaderMapToList<mn_v_tbl_generica>(readerFromWhere(connection, "mn_v_tbl_generica", sql, ""));
            }
        }

        /// <summary>
        /// Each dictionary key becomes an IN condition on the column with that name, and the
        /// conditions are joined with AND.
        /// </summary>
        private DbDataReader FindFromTableGenerica(DbConnection connection, Dictionary<string, List<string>> filtri)
        {
            if (filtri == null || filtri.Count <= 0)
            {
                return null;
            }

            string sql = "select * from mn_v_tbl_generica where ";
            Dictionary<string, object> dbParams = new Dictionary<string, object>();

            foreach (KeyValuePair<string, List<string>> kvp in filtri)
            {
                sql += kvp.Key + " in ( ";
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    // Parameter names use the running dbParams.Count, so numbering continues
                    // across keys and never repeats. {tipo:[A,B], cod:[X]} gives "tipo in ( @val0,
                    // @val1) AND cod in ( @val2) ".
                    string paramName = "@val" + dbParams.Count;
                    sql += paramName;
                    dbParams.Add(paramName, kvp.Value[i]);
                    if (i != kvp.Value.Count - 1)
                    {
                        sql += ", ";
                    }
                    else
                    {
                        sql += ") ";
                    }
                }
                sql += "AND ";
            }
            // Removes the four characters "AND " left after the last key, which leaves a trailing
            // space.
            sql = sql.Substring(0, sql.Length - 4);

            return reader(connection, sql, dbParams);
        }

        #endregion

        #region dispose
        /// <summary>
        /// The body is empty, so nothing is released here and Dispose only stops finalization.
        /// </summary>
        protected void Dispose(bool disposing)
        {

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Looks up the patient by its HexToString code, then checks for duplicates using that
        /// record's codice_fiscale, nome, cognome, nascita and pa_drevoca. It expects SearchPatient
        /// to return at least one row, because the first element is read directly; if several come
        /// back, only the first is used.
        /// </summary>
        public bool cerca_paziente_duplicati(string pazienteHex, string username, Beans.IdMwUser userid, out string codice_paziente_esistente)
        {
            string codicePaziente = pazienteHex.HexToString();
            var matr = Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice", DbType.String, codicePaziente);
            var pazienti = this.SearchPatient(matr, -1);

            using (DbConnection connection = CreateConnection())
            {
                return (paziente_cerca_duplicati(connection, pazienteHex, pazienti[0].codice_fiscale, pazienti[0].nome, pazienti[0].cognome, pazienti[0].nascita, pazienti[0].pa_drevoca, username, userid, out codice_paziente_esistente));
            }
        }


        /// <summary>
        /// Cerca paziente duplicati
        /// (in base a codice fiscale oppure a nome, cognome, data di nascita)
        /// </summary>
        /// <returns></returns>
        private bool paziente_cerca_duplicati(DbConnection connection, string codicePazienteHex, string codiceFiscale, string nome, string cognome, DateTime? nascita, DateTime? revoca, string username, Beans.IdMwUser userid, out string codice_paziente_esistente)
        {
            // Both results stay false and empty unless the query returns a row.
            bool esistente = false;
            codice_paziente_esistente = string.Empty;

            StringBuilder sqlstr = new StringBuilder();

            var codicePaziente = codicePazienteHex.HexToString();

            Dictionary<string, object> dbParams = new Dictionary<string, object> { { "@codice", codicePaziente } };

            sqlstr.Append("SELECT pazienti.codice as codice " +
                          "FROM pazienti " +
                          "INNER JOIN nos_002 ON nos_002.codice = pazienti.codice ");

            // Without a userid, the user is found by login name through users.nomepass. With one,
            // nos_002.pa_medi is compared to userid.IdStr directly. In both cases only patients
            // with the same pa_medi are candidates, and the caller's own code is excluded just
            // below.
            if (userid == null)
            {
                dbParams.Add("@username", username);
                sqlstr.Append(
                    " INNER JOIN users on users.userid = nos_002.pa_medi " +
                    " WHERE users.nomepass = @username ");
            }
            else
            {
                dbParams.Add("@userid", userid.IdStr);
                sqlstr.Append(
                    " WHERE nos_002.pa_medi = @userid ");
            }

            //non cerco pazienti doppi rispetto a quello chiamante
            sqlstr.Append(" AND pazienti.codice != @codice");

            //non cerco pazienti doppi in base a CF e dati anagrafici se uno dei due ha una data revoca
            if (revoca != null && !String.IsNullOrEmpty(revoca.ToString()))
            {
                // A revoked patient is compared only with patients revoked on the same date, and a
                // patient without a revocation date only with others without one.
                sqlstr.Append(" AND nos_002.pa_drevoca = @pa_drevoca");

                dbParams.Add("@pa_drevoca", revoca);

            }
            else
            {
                //tengo conto della presenza della data di revoca nel paziente che carico
                sqlstr.Append(" AND nos_002.pa_drevoca is null");
            }

            //se ho il CF, cerco pazienti doppi in base a quello o in base a nome + cognome + nascita + CF assente 
            if (!string.IsNullOrEmpty(codiceFiscale))
            {
                // With a fiscal code, a candidate matches either on the same codice_fiscale, or on
                // nome, cognome and, when known, nascita, provided the candidate's own
                // codice_fiscale is NULL or empty; COALESCE treats both alike.
                sqlstr.Append(" AND (pazienti.codice_fiscale = @codice_fiscale");
                // ILIKE compares case-insensitively. When nome has no % or _ in it, it acts as an
                // equality that ignores case.
                sqlstr.Append("      OR (pazienti.nome ILIKE @nome ");
                sqlstr.Append("          AND pazienti.cognome ILIKE @cognome");
                if (nascita.HasValue && !String.IsNullOrEmpty(nascita.ToString()))
                {
                    sqlstr.Append("      AND pazienti.nascita = @nascita");
                    dbParams.Add("@nascita", nascita);
                }

                // Closes both the inner name group and the outer OR group. The full form is AND
                // (codice_fiscale = @codice_fiscale OR (nome ILIKE @nome AND cognome ILIKE
                // @cognome [AND nascita = @nascita] AND COALESCE(codice_fiscale,'') = '')).
                sqlstr.Append("          AND COALESCE(pazienti.codice_fiscale, '') = '') )");

                sqlstr.Append(" ORDER BY CODICE");
                dbParams.Add("@codice_fiscale", codiceFiscale);
                dbParams.Add("@nome", nome);
                dbParams.Add("@cognome", cognome);
            }
            else //altrimenti cerco pazienti doppi in base a nome e cognome
            {
                // Without a fiscal code, the match is on nome, cognome and, if present, nascita,
                // whatever fiscal code the candidate has.
                sqlstr.Append(" AND pazienti.nome ILIKE @nome ");
                dbParams.Add("@nome", nome);
                sqlstr.Append(" AND pazienti.cognome ILIKE @cognome");
                dbParams.Add("@cognome", cognome);
                if (nascita.HasValue && !String.IsNullOrEmpty(nascita.ToString()))
                {
                    sqlstr.Append(" AND pazienti.nascita = @nascita");
                    dbParams.Add("@nascita", nascita);
                }
                sqlstr.Append(" ORDER BY CODICE");
            }

            using (DbDataReader reader = this.reader(connection, sqlstr.ToString(), dbParams))
            {
                //se trova un paziente duplicato reimposta il CF del paziente carico
                while (reader.Read())
                {
                    // Every row overwrites the out value, so with ORDER BY CODICE the highest
                    // matching code is returned. Matches 'A1' and 'B2' give 'B2'.
                    codice_paziente_esistente = Convert.ToString(reader["codice"]);
                    esistente = true;
                }
            }

            return esistente;
        }

        /// <summary>
        /// Accorpa i pazienti in Storage <para/>
        /// I dati del paziente slave sovrascrivono quelli del master solo se più recenti <para/>
        /// </summary>
        /// <param name="pazienteMaster"></param>
        /// <param name="pazienteSlave"></param>
        /// <param name="TimeStartMerge"></param>
        /// <param name="listaTabelleMerge"></param>
        /// <param name="withDelStory"></param>
        /// <returns></returns>
        public bool AccorpaPazienti(string pazienteMaster, string pazienteSlave, DateTime TimeStartMerge, List<string> listaTabelleMerge, bool withDelStory = true)
        {
             bool res = false;
            try
            {
                // A null or empty table list falls back to listaTabelleMergeDefault, so callers
                // can pass null to merge the standard set.
                if (listaTabelleMerge == null || listaTabelleMerge.Count <= 0)
                {
                    listaTabelleMerge = listaTabelleMergeDefault;
                }

                using (var conn = CreateConnection())
                {
                    //Verificando che faccia parte del pa_medi Master

                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        int count = 0;
                        // Counts nos_002 pairs where the slave shares the master's pa_medi. Zero
                        // means the master or the slave is missing, or their pa_medi values
                        // differ.
                        cmd.CommandText = "SELECT count(*) " +
                          " FROM nos_002 master " +
                          " inner join nos_002 slave " +
                          "       on slave.pa_medi = master.pa_medi " +
                          "       and slave.codice = @codice_slave " +
                          " WHERE master.codice = @codice_master ";

                        AddParameter(cmd, "@codice_master", DbType.String, pazienteMaster.HexToString());
                        AddParameter(cmd, "@codice_slave", DbType.String, pazienteSlave.HexToString());

                        cmd.CommandType = CommandType.Text;
                        // If the scalar can't be parsed as Int32, count stays 0 and the merge is
                        // skipped.
                        Int32.TryParse(cmd.ExecuteScalar().ToString(), out count);     // Retrieving the result and make sure it's within int32

                        if (count == 0)
                        {
                            logger.Error($"AccorpaPazienti: Paziente master: {pazienteMaster}  Paziente slave: {pazienteSlave} " +
                                $"- Master patient (or pa_medi not equal) not found, nothing to do");
                            // Returning true here treats a non-matching pair as handled, not as a
                            // failure, and nothing has been changed.
                            return true;
                        }
                    }

                    // All table merges share this transaction. A throw from any helper skips
                    // Commit, so disposal rolls back every table and the outer catch returns
                    // false.
                    using (DbTransaction trans = conn.BeginTransaction())
                    {
                        // Each name is routed to a helper by a case-sensitive comparison with
                        // entity class names. The list order sets the order of the updates, and
                        // any name that matches none goes to accorpa_tabelle_campo_master.
                        foreach (string tabellaMerge in listaTabelleMerge)
                        {
                            // se è la tabella dei pazienti
                            if (typeof(pazienti).Name.Equals(tabellaMerge)) 
                            {
                                accorpa_tabella_paziente(conn, trans, pazienteMaster, pazienteSlave, TimeStartMerge);
                            }
                            else if (typeof(famiglie).Name.Equals(tabellaMerge) || typeof(autorizzazioni).Name.Equals(tabellaMerge))
                            {
                                // famiglie and autorizzazioni are skipped entirely in this loop.
                                continue;
                            }
                            else if (typeof(nos_002).Name.Equals(tabellaMerge))
                            {
                                accorpa_tabella_nosologica(conn, trans, pazienteMaster, pazienteSlave, TimeStartMerge);
                            }
                            else if (typeof(cart_pazpbl).Name.Equals(tabellaMerge))
                            {
                                accorpa_tabella_problemi(conn, trans, pazienteMaster, pazienteSlave, TimeStartMerge);
                            }
                            else if (typeof(cart_visite).Name.Equals(tabellaMerge)
                                || typeof(cart_mlocal).Name.Equals(tabellaMerge)
                                || typeof(cart_righe_impegnative).Name.Equals(tabellaMerge)
                                || typeof(cart_concessioni_pip).Name.Equals(tabellaMerge)
                                || typeof(cart_origine_accert).Name.Equals(tabellaMerge)
                                || typeof(cart_scadenze).Name.Equals(tabellaMerge)
                                || typeof(cart_virtual).Name.Equals(tabellaMerge)
                                || typeof(cart_impegnative).Name.Equals(tabellaMerge)
                                || typeof(cart_press).Name.Equals(tabellaMerge)
                                )
                            {
                                // These tables share one generic helper, which receives the table
                                // name.
                                accorpa_tabella(conn, trans, pazienteMaster, pazienteSlave, TimeStartMerge, tabellaMerge);
                            }
                            else if (typeof(cart_profilo).Name.Equals(tabellaMerge))
                            {
                                accorpa_tabella_profilo(conn, trans, pazienteMaster, pazienteSlave, TimeStartMerge);
                            }
                            else
                            {
                                accorpa_tabelle_campo_master(conn, trans, pazienteMaster, pazienteSlave, TimeStartMerge,
                                    tabellaMerge);
                            }
                        }

                        // Commit comes before the slave is recorded or deleted, so the steps after
                        // this run outside the transaction.
                        trans.Commit();  
                    }

                    List<string> codiciMaster = new List<string>();
                    codiciMaster.Add(pazienteMaster.HexToString());
                    // Reloads the master to get its pa_medi for the delstory row. If nothing comes
                    // back, the merge stays committed but the method returns false and the tokens
                    // are not touched.
                    List<pazienti_nos02> pazienti_master = this.LoadPatientsInfoFromIdentifiers(codiciMaster);

                    if (pazienti_master != null && pazienti_master.Count > 0)
                    {
                        // withDelStory writes a delstory row that marks the slave as merged into
                        // the master. Otherwise the slave is removed through DeletePatient.
                        if (withDelStory)
                        {
                            List<delstory> delstory_beans = new List<delstory>();
                            delstory ds_beans = new delstory();
                            ds_beans.ds_id = MilleBridgeUtility.getGUid();
                            ds_beans.codice = pazienteSlave.HexToString();
                            ds_beans.tabella = "accorpa_pazienti";
                            ds_beans.userid = pazienti_master[0].pa_medi;
                            ds_beans.riga_id = " ";
                            ds_beans.time_last = TimeStartMerge;
                            ds_beans.data_upd = TimeStartMerge;
                            // accorpato_su links the slave's delstory row to the master's
                            // HexToString code, and userid carries the master's pa_medi.
                            ds_beans.accorpato_su = pazienteMaster.HexToString();
                            delstory_beans.Add(ds_beans);

                            var res_del = this.ProcessDelStoryBeans(delstory_beans);
                            // The result follows the count from ProcessDelStoryBeans: any positive
                            // value means success.
                            res = res_del > 0;
                        }
                        else
                        {
                            res = DeletePatient(pazienteSlave.HexToString(), string.Empty, null);
                        }


                        //aggiornamento della data upd del token del paziente master              
                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            logger.Info($"Update token of master patient {pazienteMaster.HexToString()}");

                            // time_rilascio is set for tokens with tipo '2' and origine 'R'. The
                            // same command then runs again with only @masterCode switched to the
                            // slave's code, updating the tokens of both patients. These updates
                            // don't change res.
                            cmd.CommandText = "UPDATE gettoni SET time_rilascio = @TimeStartMerge " +
                                            "WHERE info_id = @masterCode AND tipo = '2' AND origine = 'R'";

                            MilleBridgeUtility.AddParametertOnCommand(cmd, "@masterCode", pazienteMaster.HexToString());
                            MilleBridgeUtility.AddParametertOnCommand(cmd, "@TimeStartMerge", TimeStartMerge);
                            cmd.ExecuteNonQuery();

                            cmd.Parameters["@masterCode"].Value = pazienteSlave.HexToString();
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the rollback cases, gives false. The log carries both
                // the raw and the HexToString codes.
                res = false;
                logger.Error($"Errore in accorpa paziente. Paziente master: {pazienteMaster}  Paziente slave: {pazienteSlave} " +
                    $"('{pazienteMaster.HexToString()}','{pazienteSlave.HexToString()}')." + ex.Message);
            }

            return res;
        }

        /// <summary>
        /// aggiorna la famiglia slave
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="pazienteHexSlave"></param>
        /// <returns></returns>
        private bool accorpa_tabella_famiglie(DbConnection connection, string pazienteHexSlave, DateTime TimeStartMerge)
        {
            // Deletes the famiglie row whose cod_fam equals the slave's cod_fam in nos_002. The
            // subquery is scalar, so a slave with no nos_002 row compares against NULL and deletes
            // nothing. It runs without a transaction and returns true when no error occurs; errors
            // are logged and rethrown.
            bool res = false;
            StringBuilder sqlstr = new StringBuilder();
            sqlstr.Append("DELETE FROM famiglie WHERE cod_fam=(SELECT cod_fam FROM nos_002 WHERE codice=@codice_slave)");
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    AddParameter(command, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());

                    command.CommandText = sqlstr.ToString();
                    command.ExecuteNonQuery();
                    res = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"accorpa_tabella_famiglie. {ex.Message}");
                throw ex;
            }
            return res;
        }









        private bool accorpa_tabella_paziente(DbConnection connection, DbTransaction trans, string pazienteHexMaster,
            string pazienteHexSlave, DateTime timeStartMerge)
        {
            bool res = false;

            StringBuilder sqlstr = new StringBuilder();
            sqlstr.Append("UPDATE pazienti ");
            sqlstr.Append(" SET data_upd=@time_last_merge, time_last=@time_last_merge,");
            sqlstr.Append(" flag= subquery.flag , codice_fiscale= subquery.codice_fiscale , ");
            sqlstr.Append(" cognome= subquery.cognome , comune_di_nascita= subquery.comune_di_nascita , codice_comune_nasc= subquery.codice_comune_nasc , ");
            sqlstr.Append(" decesso= subquery.decesso , external_code= subquery.external_code , ");
            sqlstr.Append(" nascita= subquery.nascita, nome= subquery.nome , ora_decesso= subquery.ora_decesso , provincia_nascita= subquery.provincia_nascita, ");
            sqlstr.Append(" sesso= subquery.sesso , titolo= subquery.titolo , ");
            sqlstr.Append(" pa_cmorte= subquery.pa_cmorte , pa_codmor= subquery.pa_codmor , ");
            sqlstr.Append(" pa_convenzione= subquery.pa_convenzione , pa_religio= subquery.pa_religio , pa_cod_lingua= subquery.pa_cod_lingua ");
            sqlstr.Append(" FROM ( ");
            // Columns read here but missing from SET, such as data_open, userid, prv_autorizz,
            // prv_nota and cognome_sposata, keep the master's values.
            sqlstr.Append(" SELECT codice, data_upd, time_last, data_open, ora, userid, ");
            sqlstr.Append(" flag, codice_fiscale, ");
            sqlstr.Append(" cognome, comune_di_nascita, codice_comune_nasc, decesso, external_code, ");
            sqlstr.Append(" nascita, nome, ora_decesso, provincia_nascita, sesso, titolo, ");
            sqlstr.Append(" pa_cmorte, pa_codmor, pa_convenzione, pa_religio, pa_cod_lingua, ");
            sqlstr.Append(" prv_autorizz, prv_nota, cognome_sposata FROM PAZIENTI WHERE codice = @codice_slave ) AS subquery ");
            sqlstr.Append(" WHERE pazienti.codice =@codice_master ");
            // If the master's data_upd is equal to or later than the slave's, no row is updated
            // and the master's data stays as it is.
            sqlstr.Append(" AND pazienti.data_upd < subquery.data_upd");

            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlstr.ToString();
                    // Binding the transaction makes this update part of the merge, so it is rolled
                    // back together with the other tables.
                    command.Transaction = trans;

                    // The three parameters named in the text are not added here. CallMergeUpdQuery
                    // receives both codes, the merge time and the command, and its result becomes
                    // the return value.
                    res = CallMergeUpdQuery(pazienteHexMaster, pazienteHexSlave, timeStartMerge, res, command);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"accorpa_tabella_paziente {ex.Message}");
                throw ex;
            }

            return res;
        }

        /// <summary>
        /// Same newer-wins copy as accorpa_tabella_paziente, applied to the slave's nos_002 row and
        /// again gated on data_upd.
        /// </summary>
        private bool accorpa_tabella_nosologica(DbConnection connection, DbTransaction trans, string pazienteHexMaster,
                                                string pazienteHexSlave, DateTime timeStartMerge)
        {
            bool res = false;
            StringBuilder sqlstr = new StringBuilder();

            sqlstr.Append("update nos_002 ");
            // pa_medi and cod_fam are selected but never assigned, so the master keeps its own
            // values. pa_drevoca, id_lock and time_lock are taken from the slave.
            sqlstr.Append("set    data_upd=@time_last_merge, time_last=@time_last_merge, pa_ind = subquery.pa_ind , pa_cit = subquery.pa_cit , pa_cit_codice = subquery.pa_cit_codice , ");
            sqlstr.Append("       pa_cap = subquery.pa_cap , pa_pro = subquery.pa_pro , pa_tel = subquery.pa_tel , pa_istr = subquery.pa_istr , ");
            sqlstr.Append("       pa_usl = subquery.pa_usl , pa_uslcode = subquery.pa_uslcode , pa_invciv = subquery. pa_invciv , pa_invgue = subquery.pa_invgue , ");
            sqlstr.Append("       pa_invlav = subquery.pa_invlav , pa_sermil = subquery.pa_sermil , ");
            sqlstr.Append("       pa_ini = subquery.pa_ini , pa_flash = subquery.pa_flash , id_lock = subquery.id_lock , time_lock = subquery.time_lock , ");
            sqlstr.Append("       pa_sciv = subquery.pa_sciv , pa_dscelta = subquery.pa_dscelta , pa_drevoca = subquery.pa_drevoca, comu_resid = subquery.comu_resid , ");
            sqlstr.Append("       resid_codice = subquery.resid_codice , resid_cap = subquery.resid_cap , resid_indi = subquery.resid_indi , refer_1_nome_cogn = subquery.refer_1_nome_cogn , ");
            sqlstr.Append("       refer_1_indirizzo = subquery.refer_1_indirizzo , refer_1_telefono = subquery.refer_1_telefono , email = subquery.email , resid_pro = subquery.resid_pro , resid_civico = subquery.resid_civico , ");
            sqlstr.Append("       domi_civico = subquery.domi_civico , tel_cell = subquery.tel_cell , motivo_revoca = subquery.motivo_revoca , revoca_o_sosp = subquery.revoca_o_sosp , pa_usl_pro = subquery.pa_usl_pro , ");
            sqlstr.Append("       pa_usl_distr = subquery.pa_usl_distr , app_usl = subquery.app_usl , app_usl_pro = subquery.app_usl_pro , app_usl_distr  = subquery.app_usl_distr ");
            sqlstr.Append("FROM ( ");
            sqlstr.Append("SELECT codice, data_open, data_upd, time_last, rowid, ora, userid, pa_medi, ");
            sqlstr.Append("       pa_ind, pa_cit, pa_cit_codice, pa_cap, pa_pro, pa_tel, pa_istr, ");
            sqlstr.Append("       pa_usl, pa_uslcode, pa_invciv, pa_invgue, pa_invlav, pa_sermil, ");
            sqlstr.Append("       pa_ini, pa_flash, id_lock, time_lock, pa_sciv, pa_dscelta, pa_drevoca, ");
            sqlstr.Append("       cod_fam, comu_resid, resid_codice, resid_cap, resid_indi, refer_1_nome_cogn, ");
            sqlstr.Append("       refer_1_indirizzo, refer_1_telefono, email, resid_pro, resid_civico, ");
            sqlstr.Append("       domi_civico, tel_cell, motivo_revoca, revoca_o_sosp, pa_usl_pro, ");
            sqlstr.Append("       pa_usl_distr, app_usl, app_usl_pro, app_usl_distr ");
            sqlstr.Append("  FROM nos_002 where codice = @codice_slave ) AS subquery ");
            sqlstr.Append("WHERE nos_002.codice = @codice_master ");
            sqlstr.Append(" AND nos_002.data_upd < subquery.data_upd");

            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sqlstr.ToString();
                    // Bound to the merge transaction like the pazienti update, so a failure in any
                    // later table also undoes this one.
                    command.Transaction = trans;

                    res = CallMergeUpdQuery(pazienteHexMaster, pazienteHexSlave, timeStartMerge, res, command);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"accorpa_tabella_paziente {ex.Message}");
                throw ex;
            }

            return res;
        }



    }
}
