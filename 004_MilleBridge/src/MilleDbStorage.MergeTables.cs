/*
 * Merges one patient's clinical records into another inside a caller-supplied transaction, table
 * by table. The source patient is called slave and the surviving one master. Both are passed as
 * hex strings and converted by HexToString into the value compared with each table's codice
 * column. Each method builds its SQL on the fly and fills a DataSet or list first, then issues
 * UPDATE or DELETE commands on the same connection and transaction. Newer data_upd usually decides
 * which copy survives, and rowid or problem-code collisions are resolved by giving one row a fresh
 * id from MilleBridgeUtility.getUid6 before its codice is changed. Every failure is logged and
 * rethrown, so the caller's transaction decides the outcome.
 */
using Eu.Teltaza.MilleCommons.Beans.Beans;
using log4net;
using MilleBridge.DBModel;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {

        /// <summary>
        /// ACCORPO del paziente slave a quello master per la 
        /// tabella anagrafica (accorpamento per campo)
        /// </summary>
        /// <param name="connection">connessione usata da DbCommand</param>
        /// <param name="trans">riferimento alla transazione DbCommand</param>
        /// <param name="pazienteHexMaster">il paziente master</param>
        /// <param name="pazienteHexSlave">il paziente da accorpare</param>
        /// <returns>true/false se c'è stata/non c'è stata una fusione dei campi</returns>
        private bool accorpa_tabella_profilo(DbConnection connection, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, DateTime timeStartMerge)
        {
            // Becomes true only through CallMergeUpdQuery, which reports true after executing even
            // when the UPDATE changed no row.
            bool bRet = false;

            var query = new StringBuilder();

            // Single UPDATE ... FROM statement that copies the slave's profile fields over the
            // master's row. If the master has no cart_profilo row, nothing is updated and the
            // slave's row stays where it is.
            query.Append("UPDATE cart_profilo ");
            // data_upd and time_last are set to the merge start time, not copied from the slave,
            // so the merged profile is stamped as changed by this merge.
            query.Append("   SET data_upd=@time_last_merge, time_last=@time_last_merge, pa_grsang=sub.pa_grsang, pa_rh=sub.pa_rh, pa_menarca=sub.pa_menarca, pa_gravid=sub.pa_gravid, pa_abspo=sub.pa_abspo, ");
            query.Append("       pa_menop=sub.pa_menop, pa_ivg=sub.pa_ivg, pa_dseno=sub.pa_dseno, pa_dpap=sub.pa_dpap, wnote=sub.wnote, famprof=sub.famprof, ");
            query.Append("       feno=sub.feno, menopchir=sub.menopchir, nl_organi_mancanti=sub.nl_organi_mancanti, nl_impianto1=sub.nl_impianto1, nl_impianto2=sub.nl_impianto2, ");
            query.Append("       nl_impianto3=sub.nl_impianto3, nl_donatore_org=sub.nl_donatore_org, nl_donatore_flag=sub.nl_donatore_flag, nl_emergenza_short=sub.nl_emergenza_short ");
            query.Append("FROM ( ");
            query.Append("SELECT codice, data_open, data_upd, time_last, rowid, ora, userid, pa_grsang, ");
            query.Append("       pa_rh, pa_menarca, pa_gravid, pa_abspo, pa_menop, pa_ivg, pa_dseno, ");
            query.Append("       pa_dpap, wnote, famprof, feno, menopchir, nl_organi_mancanti, ");
            query.Append("       nl_impianto1, nl_impianto2, nl_impianto3, nl_donatore_org, nl_donatore_flag, ");
            query.Append("       nl_emergenza_short ");
            query.Append("  FROM cart_profilo where codice =  @codice_slave ");
            query.Append(") as sub ");
            query.Append("WHERE cart_profilo.codice = @codice_master ");
            // Strict comparison: if master and slave have the same data_upd, the master keeps its
            // values. If either value is NULL the comparison is not true and no row changes.
            // Example: master 2020, slave 2022, so the slave's fields win.
            query.Append(" AND cart_profilo.data_upd < sub.data_upd");

            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query.ToString();
                    // The command must be enlisted in the caller's transaction, or it would run
                    // outside the merge and could not be undone with it.
                    cmd.Transaction = trans;
                    bRet = CallMergeUpdQuery(pazienteHexMaster, pazienteHexSlave, timeStartMerge, bRet, cmd);
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so the caller sees the failure and can abandon the
                // transaction.
                logger.Error("accorpa_tabella_paziente " + ex.Message);
                throw ex;
            }
            return bRet;
        }

        /// <summary>
        /// ACCORPO del paziente slave a quello master 
        /// per una data tabella semplice
        /// </summary>
        /// <param name="connection">connessione usata da DbCommand</param>
        /// <param name="trans">riferimento alla transazione DbCommand</param>
        /// <param name="pazienteHexMaster">il paziente master</param>
        /// <param name="pazienteHexSlave">il paziente da accorpare</param>
        /// <returns>true/false se c'è stata/non c'è stata una fusione dei campi</returns>
        private bool accorpa_tabella(DbConnection connection, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, DateTime timeStartMerge, string tablename)
        {
            // Set to true only by the final blanket UPDATE, which runs whenever no exception is
            // thrown.
            bool bRet = false;

            // Converted once here and reused by all three commands below, so every statement
            // compares codice with the same values.
            var codicePazienteMasterString = pazienteHexMaster.HexToString();
            var codicePazienteSlaveString = pazienteHexSlave.HexToString();

            try
            {
                var query = new StringBuilder();
                // Joins slave and master rows that share the same rowid. mustporting is true only
                // when the slave copy has a strictly later data_upd. Equal or NULL dates give
                // false, which later discards the slave copy.
                query.Append("SELECT rowid, CASE WHEN slv.data_upd > mstr.data_upd THEN true ELSE false END AS mustporting FROM ");
                query.Append(tablename);
                query.Append(" slv JOIN ");
                query.Append(tablename);
                query.Append(" mstr using (rowid) ");
                query.Append(" WHERE slv.codice = @codice_slave AND mstr.codice = @codice_master");

                var ds = new DataSet();

                using (var da = base.CreateDataAdapter())
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.CommandText = query.ToString();
                    BaseDao.AddParameter(cmd, "@codice_master", DbType.String, codicePazienteMasterString);
                    BaseDao.AddParameter(cmd, "@codice_slave", DbType.String, codicePazienteSlaveString);

                    da.SelectCommand = cmd;
                    // The result set is fully loaded into the DataSet before any write, so no open
                    // reader is left on the connection when the UPDATE and DELETE commands run.
                    da.Fill(ds);
                }

                // Only rowids present on both patients need a decision. Rows with unshared rowids
                // are moved by the final UPDATE.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        // Moves one specific slave row to the master. It is limited by rowid so
                        // that only the winning copy is touched.
                        query = new StringBuilder();
                        query.Append("UPDATE ");
                        query.Append(tablename);
                        query.Append(" SET codice = @codice_master ");
                        query.Append(" ,time_last = @time_last_merge ");
                        query.Append("WHERE codice = @codice_slave");
                        query.Append(" and rowid = @rowid_old ");
                        cmd.CommandText = query.ToString();
                        cmd.Transaction = trans;
                        BaseDao.AddParameter(cmd, "@codice_master", DbType.String, codicePazienteMasterString);
                        BaseDao.AddParameter(cmd, "@codice_slave", DbType.String, codicePazienteSlaveString);
                        BaseDao.AddParameter(cmd, "@time_last_merge", DbType.DateTime, timeStartMerge);
                        // Placeholder value; it is overwritten for every row in the loop below
                        // before each execution.
                        BaseDao.AddParameter(cmd, "@rowid_old", DbType.String, string.Empty);

                        // Deletes the losing copy of a shared rowid. Which patient's copy is
                        // deleted is set per row through @codice_to_remove.
                        using (var cmdRemove = connection.CreateCommand())
                        {
                            query = new StringBuilder();
                            query.Append("DELETE FROM ");
                            query.Append(tablename);
                            query.Append(" WHERE codice = @codice_to_remove");
                            query.Append(" and rowid = @rowid_old ");
                            cmdRemove.CommandText = query.ToString();
                            cmdRemove.Transaction = trans;
                            BaseDao.AddParameter(cmdRemove, "@rowid_old", DbType.String, string.Empty);
                            BaseDao.AddParameter(cmdRemove, "@codice_to_remove", DbType.String, string.Empty);

                            for (int iRow = 0; iRow < ds.Tables[0].Rows.Count; iRow++)
                            {
                                var row = ds.Tables[0].Rows[iRow];
                                var rowid_old = Convert.ToString(row[0]);
                                var mustporting = Convert.ToBoolean(row[1]);
                                cmdRemove.Parameters["@rowid_old"].Value = rowid_old;

                                // The slave copy is newer: the master's copy is deleted first and
                                // the slave row is then re-coded. This order means that after the
                                // move the master holds one row for this rowid instead of two.
                                if (mustporting)
                                {
                                    cmdRemove.Parameters["@codice_to_remove"].Value = codicePazienteMasterString;
                                    cmdRemove.ExecuteNonQuery();
                                    cmd.Parameters["@rowid_old"].Value = rowid_old;
                                    try
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error("accorpa_tabella, tabella: " + tablename + ex.Message);
                                        throw ex;
                                    }
                                }
                                else
                                {
                                    // The master copy is as new or newer, so the slave copy is
                                    // simply dropped and the master's row stays unchanged.
                                    cmdRemove.Parameters["@codice_to_remove"].Value = codicePazienteSlaveString;
                                    cmdRemove.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }

                // Moves every remaining slave row to the master. Example: slave has rowids A and B
                // and master has A. A was settled in the loop above (moved or deleted), and only B
                // is still on the slave, so B moves here.
                query = new StringBuilder();
                query.Append("UPDATE ");
                query.Append(tablename);
                query.Append(" SET codice = @codice_master ");
                query.Append(" ,time_last = @time_last_merge ");
                query.Append("WHERE codice = @codice_slave");
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = query.ToString();
                    cmd.Transaction = trans;
                    // The DELETEs above leave at most one copy per shared rowid, so this blanket
                    // move cannot bring a second row with the same rowid onto the master.
                    bRet = CallMergeUpdQuery(pazienteHexMaster, pazienteHexSlave, timeStartMerge, bRet, cmd);
                }
            }
            catch (Exception ex)
            {
                logger.Error("accorpa_tabella, tabella: " + tablename + ex.Message);
                throw ex;
            }
            return bRet;
        }

        /// <summary>
        /// Maps a DBNull column to a C# null so callers can cast it to a reference type. Non-null
        /// values are returned as the reader gives them.
        /// </summary>
        private object GetValueFromReader(DbDataReader reader, string columnName)
        {
            if (reader[columnName].GetType() == typeof(DBNull))
            {
                return null;
            }
            else
            {
                return reader[columnName];
            }
        }

        /// <summary>
        /// Builds a List.Find predicate that matches a problem by exact, case-sensitive equality of
        /// pb_code.
        /// </summary>
        Predicate<cart_pazpbl> SearchByCode(string pbCode)
        {
            return (pbl) =>
            {
                return pbl.pb_code.Equals(pbCode);
            };
        }

        /// <summary>
        /// Builds a predicate that compares the first length characters of two problem names.
        /// Example with length 20: two names that share the same first 20 characters match even if
        /// the rest differs. A shorter name is compared whole.
        /// </summary>
        Predicate<cart_pazpbl> StartWith(string pbName, int length)
        {
            return (pbl) =>
            {
                if (!string.IsNullOrEmpty(pbl.nome_pbl) && !string.IsNullOrEmpty(pbName))
                {
                    var strpblMaster = pbl.nome_pbl.Substring(0, Math.Min(length, pbl.nome_pbl.Length));
                    // Overwrites the captured pbName with its truncated form. Repeating the
                    // truncation with the same length gives the same text, so later calls of the
                    // predicate still compare correctly.
                    pbName = pbName.Substring(0, Math.Min(length, pbName.Length));
                    if (strpblMaster.Equals(pbName))
                    {
                        return true;
                    }
                }
                else if (string.IsNullOrEmpty(pbl.nome_pbl) && string.IsNullOrEmpty(pbName))
                {
                    return true;
                }
                return false;
            };
        }

        /// <summary>
        /// ACCORPO del paziente slave a quello master 
        /// per la tabella cart_pazpbl 
        /// </summary>
        /// <param name="connection">connessione usata da DbCommand</param>
        /// <param name="trans">riferimento alla transazione DbCommand</param>
        /// <param name="pazienteHexMaster">il paziente master</param>
        /// <param name="pazienteHexSlave">il paziente da accorpare</param>
        /// <returns>true/false se è/non è stata fatta la fusione dei campi</returns>
        private bool accorpa_tabella_problemi(DbConnection connection, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, DateTime timeStartMerge)
        {
            // Never reassigned, so this method returns false on every path that completes.
            bool bRet = false;
            var codicePazienteSlaveStr = pazienteHexSlave.HexToString();
            var codicePazienteMasterStr = pazienteHexMaster.HexToString();

            try
            {
                // In-memory copies of both patients' cart_pazpbl rows. The master list is extended
                // as slave rows are moved, so later slave rows are checked against what the master
                // holds in the database by then.
                var cart_pazpbl_slave = new List<cart_pazpbl>();
                var cart_pazpbl_master = new List<cart_pazpbl>();

                //Select cart_pazpbl SLAVE
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = trans;
                    cmd.CommandText = "SELECT pb_code, nome_pbl, data_upd, time_last FROM cart_pazpbl WHERE codice = @codice_slave";
                    BaseDao.AddParameter(cmd, "@codice_slave", DbType.String, codicePazienteSlaveStr);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cart_pazpbl p = new cart_pazpbl();
                            p.pb_code = (string)GetValueFromReader(reader, "pb_code");
                            p.nome_pbl = (string)GetValueFromReader(reader, "nome_pbl");
                            p.data_upd = (DateTime)GetValueFromReader(reader, "data_upd");
                            p.time_last = (DateTime)GetValueFromReader(reader, "time_last");
                            cart_pazpbl_slave.Add(p);
                        }
                    }
                    // The same command is reused to read the master's rows by swapping the
                    // parameter value. The first reader is disposed before the second
                    // ExecuteReader runs.
                    cmd.Parameters["@codice_slave"].Value = codicePazienteMasterStr;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cart_pazpbl p = new cart_pazpbl();
                            p.pb_code = (string)GetValueFromReader(reader, "pb_code");
                            p.nome_pbl = (string)GetValueFromReader(reader, "nome_pbl");
                            p.data_upd = (DateTime)GetValueFromReader(reader, "data_upd");
                            p.time_last = (DateTime)GetValueFromReader(reader, "time_last");
                            cart_pazpbl_master.Add(p);
                        }
                    }
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = trans;
                    // Moves one slave problem, selected by pb_code, to the master and stamps
                    // data_upd and time_last with the merge start time.
                    cmd.CommandText = "UPDATE cart_pazpbl SET codice=@codice_master ,data_upd = @time_last_merge, time_last = @time_last_merge WHERE codice = @codice_slave and pb_code = @pb_code";
                    BaseDao.AddParameter(cmd, "@codice_slave", DbType.String, codicePazienteSlaveStr);
                    BaseDao.AddParameter(cmd, "@codice_master", DbType.String, codicePazienteMasterStr);
                    BaseDao.AddParameter(cmd, "@pb_code", DbType.String, string.Empty);
                    BaseDao.AddParameter(cmd, "@time_last_merge", DbType.DateTime, timeStartMerge);
                    foreach (var pbl_slave in cart_pazpbl_slave)        //analizzo i problemi del paziente slave 
                    {
                        // Codes "01" and "02" are matched by code only. The slave row is moved if
                        // the master has no row with that code. Otherwise it is left on the slave
                        // untouched.
                        if ("01".Equals(pbl_slave.pb_code) || "02".Equals(pbl_slave.pb_code))
                        {             //primati di fiducia/caregiver
                            if (cart_pazpbl_master.Find(SearchByCode(pbl_slave.pb_code)) == null)
                            {   //nessuna linea con questo codice, update blind

                                try
                                {
                                    cmd.Parameters["@pb_code"].Value = pbl_slave.pb_code;
                                    cmd.ExecuteNonQuery();
                                    cart_pazpbl_master.Add(pbl_slave);          //l'ho modificato nel db, lo aggiungo alla lista master
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(" processing pb_code 01/02 for patient " + codicePazienteMasterStr, ex);
                                    throw ex;
                                }
                            }
                        }
                        else
                        {

                            // Master problems whose names share the first 20 characters with this
                            // slave problem are treated as the same problem.
                            List<cart_pazpbl> l = cart_pazpbl_master.FindAll(StartWith(pbl_slave.nome_pbl, 20));
                            if (l != null && l.Count > 0)
                            {
                                // If one of the name-matched master rows already has the slave's
                                // pb_code, nothing is done for this slave problem.
                                if (l.Find(SearchByCode(pbl_slave.pb_code)) == null)
                                {
                                    foreach (var currentPbl in l)
                                    {
                                        // Before each db_cambia_pbcode call, a pb_code that
                                        // already exists on the master is replaced on the slave
                                        // row with a fresh id from getUid6. The database row is
                                        // changed by adjust_rowid_in_slavePatient_pazpbl, and the
                                        // in-memory object is updated with it.
                                        if (cart_pazpbl_master.Find(SearchByCode(pbl_slave.pb_code)) != null)
                                        {
                                            var prevPbCode = MilleBridgeUtility.getUid6();
                                            adjust_rowid_in_slavePatient_pazpbl(connection, trans, pazienteHexSlave, pbl_slave.pb_code, prevPbCode);
                                            pbl_slave.pb_code = prevPbCode;
                                        }

                                        // Called once for every name-matched master problem,
                                        // passing that master row together with the slave row.
                                        db_cambia_pbcode(connection, trans, pazienteHexMaster, pazienteHexSlave, currentPbl, pbl_slave, timeStartMerge);
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    // With no name match, the slave row is moved as a new problem.
                                    // Its code is first renamed if the master already uses it, so
                                    // the UPDATE never gives the master two rows with one pb_code.
                                    if (cart_pazpbl_master.Find(SearchByCode(pbl_slave.pb_code)) != null)
                                    {
                                        var prevPbCode = MilleBridgeUtility.getUid6();
                                        adjust_rowid_in_slavePatient_pazpbl(connection, trans, pazienteHexSlave, pbl_slave.pb_code, prevPbCode);
                                        pbl_slave.pb_code = prevPbCode;
                                    }
                                    cmd.Parameters["@pb_code"].Value = pbl_slave.pb_code;
                                    cmd.ExecuteNonQuery();
                                    cart_pazpbl_master.Add(pbl_slave);          //l'ho modificato nel db, lo aggiungo alla lista master
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(" processing pb_code " + pbl_slave.pb_code + " for patient " + codicePazienteMasterStr, ex);
                                    throw ex;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("accorpa_tabella_problemi " + ex.Message);
                throw ex;
            }

            return bRet;
        }

        /// <summary>
        /// ACCORPO del paziente slave a quello master 
        /// per una data tabella dove il paziente master 
        /// può avere un campo valorizzato
        /// </summary>
        /// <param name="connection">connessione usata da DbCommand</param>
        /// <param name="trans">riferimento alla transazione DbCommand</param>
        /// <param name="pazienteHexMaster">il paziente master</param>
        /// <param name="pazienteHexSlave">paziente</param>
        /// <returns>true/false se c'è stata/non c'è stata una fusione dei campi</returns>
        private bool accorpa_tabelle_campo_master(DbConnection connection, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, DateTime timeStartMerge, string tabella)
        {
            bool bRet = false;
            // nc and ra hold the index and rowid of the slave row being processed, so the error
            // log can say where the merge stopped.
            int nc = 0;
            string ra = string.Empty;
            try
            {
                var querySlave = new StringBuilder();
                var ds = new DataSet();
                var campoPK = string.Empty;
                // Optional key column per table from MilleBridgeUtility.CampoMaster. Tables not
                // listed get an empty string and are matched on data_open alone.
                if (MilleBridgeUtility.CampoMaster.ContainsKey(tabella))
                {
                    campoPK = MilleBridgeUtility.CampoMaster[tabella];
                }

                using (var da = base.CreateDataAdapter())
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        querySlave = new StringBuilder();
                        querySlave.Append("SELECT rowid, data_open, data_upd ");
                        if (!string.IsNullOrEmpty(campoPK))
                        {
                            querySlave.Append(", ");
                            querySlave.Append(campoPK);
                        }
                        // Extra columns are read only for the tables whose matching or skip rules
                        // need them below: va_data for cart_vaccini, and tipo and numero for
                        // cart_immagini.
                        if ("cart_vaccini".Equals(tabella))
                        {
                            querySlave.Append(", va_data");
                        }
                        else if (typeof(cart_immagini).Name.Equals(tabella))
                        {
                            querySlave.Append(", tipo, numero");
                        }
                        querySlave.Append(", time_last FROM ");
                        querySlave.Append(tabella);
                        querySlave.Append(" WHERE codice=@codice_slave");
                        // For cart_accert the slave rows are processed in descending rowid_master
                        // order.
                        if (typeof(cart_accert).Name.Equals(tabella))
                        {
                            querySlave.Append(" order by rowid_master desc");
                        }

                        cmd.CommandText = querySlave.ToString();
                        cmd.Transaction = trans;
                        BaseDao.AddParameter(cmd, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                        da.SelectCommand = cmd;
                        da.Fill(ds);
                    }
                }

                // Nothing to merge when the slave has no rows in this table. In that case the
                // method returns false without touching the master.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    using (var cmdSlave = connection.CreateCommand())
                    {
                        using (var cmdMaster = connection.CreateCommand())
                        {
                            cmdMaster.Transaction = trans;
                            querySlave = new StringBuilder();
                            querySlave.Append("SELECT rowid, data_upd ");
                            // Adds an ordina column for these five tables. The literal rowid in
                            // the CASE is rewritten for every slave row, so the master row with
                            // the same rowid gets 0 and sorts first.
                            if (typeof(cart_accert).Name.Equals(tabella) || typeof(cart_terap).Name.Equals(tabella) || typeof(cart_certif).Name.Equals(tabella) || typeof(cart_problemi).Name.Equals(tabella) || typeof(cart_riabil).Name.Equals(tabella))
                            {
                                //vanno avanti solo i record con rowid corrente
                                querySlave.Append(" , (CASE WHEN rowid = '1234567' THEN 0 ELSE 1 END) ordina ");
                            }
                            querySlave.Append(" FROM ");
                            querySlave.Append(tabella);
                            querySlave.Append(" WHERE codice = @codice_master ");
                            if (typeof(cart_vaccini).Name.Equals(tabella))
                            {
                                // coalesce with the 1800-01-01 sentinel date makes two NULL dates
                                // compare as equal, which a plain = would not.
                                querySlave.Append(" AND coalesce(va_data, cast('1800-01-01' as date)) = coalesce(@va_data, cast('1800-01-01' as date)) ");
                                querySlave.Append(" AND coalesce(data_open, cast('1800-01-01' as date)) = coalesce(@data_open, cast('1800-01-01' as date))");
                                querySlave.Append(" AND va_tipo = @va_tipo");

                                // Parameters are created without values here and filled for each
                                // slave row inside the loop. The query text and parameter set are
                                // built once for the whole table.
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@data_open", DbType.Date));
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@va_data", DbType.Date));
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@va_tipo", DbType.String));
                            }
                            else if (typeof(cart_problemi).Name.Equals(tabella))
                            {
                                querySlave.Append(" AND cp_code = @cp_code");
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@cp_code", DbType.String));
                            }
                            else if (typeof(cart_immagini).Name.Equals(tabella))
                            {
                                querySlave.Append(" AND (");
                                // An image matches a master row with the same rowid when the
                                // master row has tipo 'X' or has the same data_open.
                                querySlave.Append("     (tipo = 'X' and rowid = @rowid)");
                                querySlave.Append("     or (coalesce(data_open, cast('1800-01-01' as date)) = coalesce(@data_open, cast('1800-01-01' as date))" +
                                    "  and rowid = @rowid)");
                                querySlave.Append(" )");
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@rowid", DbType.String));
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@data_open", DbType.Date));
                            }
                            else
                            {
                                querySlave.Append(" AND coalesce(data_open, cast('1800-01-01' as date)) = coalesce(@data_open, cast('1800-01-01' as date))");
                                if (!string.IsNullOrEmpty(campoPK))
                                {
                                    // Both sides are trimmed, so a key stored with trailing spaces
                                    // still matches, for example 'ABC ' and 'ABC'.
                                    querySlave.Append(" AND trim(" + campoPK + ") = trim(@" + campoPK + ")");
                                    cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@" + campoPK, DbType.String));
                                }
                                cmdMaster.Parameters.Add(CreateParameter(cmdMaster, "@data_open", DbType.Date));
                            }
                            if (typeof(cart_accert).Name.Equals(tabella) || typeof(cart_terap).Name.Equals(tabella) || typeof(cart_certif).Name.Equals(tabella) || typeof(cart_problemi).Name.Equals(tabella) || typeof(cart_riabil).Name.Equals(tabella))
                            {
                                querySlave.Append(" order by ordina ");
                            }
                            cmdMaster.CommandText = querySlave.ToString();
                            BaseDao.AddParameter(cmdMaster, "@codice_master", DbType.String, pazienteHexMaster.HexToString());

                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                // Records position and rowid for the log message in the catch
                                // block.
                                nc = i;
                                var dsMaster = new DataSet();
                                var row = ds.Tables[0].Rows[i];
                                var rowId = (string)row["rowid"];
                                ra = rowId;

                                if (typeof(cart_vaccini).Name.Equals(tabella))
                                {
                                    cmdMaster.Parameters["@data_open"].Value = row["data_open"];
                                    cmdMaster.Parameters["@va_tipo"].Value = row[campoPK];
                                    cmdMaster.Parameters["@va_data"].Value = row["va_data"];
                                }
                                else if (typeof(cart_problemi).Name.Equals(tabella))
                                {
                                    cmdMaster.Parameters["@cp_code"].Value = row[campoPK];
                                }
                                else if (typeof(cart_immagini).Name.Equals(tabella))
                                {
                                    // Image rows of tipo X with a non-zero numero are skipped and
                                    // stay on the slave. Only those with numero 0 take part in the
                                    // merge.
                                    if ((string)row["tipo"] == "X" && Convert.ToInt32(row["numero"]) != 0)
                                    {
                                        continue;
                                    }
                                    cmdMaster.Parameters["@data_open"].Value = row["data_open"];
                                    cmdMaster.Parameters["@rowid"].Value = rowId;
                                }
                                else
                                {
                                    cmdMaster.Parameters["@data_open"].Value = row["data_open"];
                                    if (!string.IsNullOrEmpty(campoPK))
                                    {
                                        cmdMaster.Parameters["@" + campoPK].Value = row[campoPK];
                                    }
                                }
                                if (typeof(cart_accert).Name.Equals(tabella) || typeof(cart_terap).Name.Equals(tabella) || typeof(cart_certif).Name.Equals(tabella) || typeof(cart_problemi).Name.Equals(tabella) || typeof(cart_riabil).Name.Equals(tabella))
                                {
                                    // Overwrites the CASE literal in place. The 18-character "CASE
                                    // WHEN rowid ='" prefix, the rowId, "' " and 7 - rowId.Length
                                    // spaces always add up to 27 characters. This is the same
                                    // length as the original "CASE WHEN rowid = '1234567'", so the
                                    // text from " THEN" onward stays aligned. Example: a
                                    // 6-character rowId gets one pad space. Because the length
                                    // never changes, the same position is found on every later
                                    // iteration. A rowId longer than 7 characters makes the pad
                                    // count negative, and the string constructor then throws
                                    // ArgumentOutOfRangeException.
                                    var posiz = cmdMaster.CommandText.IndexOf("CASE WHEN rowid =");
                                    var sostit = "CASE WHEN rowid ='" + rowId.Replace("'", "''") + "' " + new string(' ', 7 - rowId.Length);
                                    cmdMaster.CommandText =
                                        cmdMaster.CommandText.Substring(0, posiz) + sostit + cmdMaster.CommandText.Substring(posiz + sostit.Length);
                                }
                                using (var da = base.CreateDataAdapter())
                                {
                                    da.SelectCommand = cmdMaster;
                                    da.Fill(dsMaster);
                                }
                                // No master row corresponds to this slave row. If the master
                                // already owns the same rowid, the slave's rowid is renamed first
                                // (except for images), and the row is then handed over with a
                                // freshly generated id as the first rowid argument.
                                if (dsMaster.Tables.Count <= 0 || dsMaster.Tables[0].Rows.Count <= 0)
                                {                                      //nessun record sul master corrispondente a quello corrente e quindi aggiorno il codice paziente
                                    if (!typeof(cart_immagini).Name.Equals(tabella))
                                    {
                                        rowId = CheckIfExistsAndAdjustRowid(connection, trans, pazienteHexMaster, pazienteHexSlave, tabella, rowId);
                                    }
                                    db_cambia_rowid(connection, trans, pazienteHexMaster, pazienteHexSlave, MilleBridgeUtility.getUid6(), rowId, timeStartMerge, tabella);

                                }
                                else
                                {
                                    // For tipo X images, the slave record is merged into the
                                    // master's only if the first matching master row is not newer
                                    // than the slave row.
                                    if (typeof(cart_immagini).Name.Equals(tabella) && ((string)row["tipo"]).Equals("X"))
                                    {
                                        //unico punto di prevedere un accorpamento delle stampe periodiche
                                        if (((DateTime)dsMaster.Tables[0].Rows[0]["data_upd"]).CompareTo((DateTime)row["data_upd"]) <= 0)
                                        {
                                            //nessun altro record sul master corrispondente a quello corrente - se il rowid coincide
                                            // [rowid coincide poiche está garantito dalla request che accende la transazione] allora 
                                            // chiedo di controllare se il record slave é più recente di quello master e 
                                            // se non é cosi lo mergio con quello del master
                                            merge_take_slave_cart_immagini_X(connection, trans, pazienteHexMaster, pazienteHexSlave, rowId, rowId, timeStartMerge);
                                        }
                                    }
                                    else
                                    {
                                        // The slave row replaces the master match only if no
                                        // matching master row is strictly newer. For images, a
                                        // master row with the same rowid also blocks the
                                        // replacement.
                                        bool bMustPorting = true;
                                        foreach (DataRow drMaster in dsMaster.Tables[0].Rows)
                                        {
                                            if (rowId.Equals((string)drMaster["rowid"]) && typeof(cart_immagini).Name.Equals(tabella))
                                            {
                                                bMustPorting = false;
                                                break;
                                            }
                                            if (((DateTime)drMaster["data_upd"]).CompareTo((DateTime)row["data_upd"]) > 0)
                                            {        //se esiste una condizione in cui il data_upd master è maggiore del data_upd dello slave non devo cambiare il rowid
                                                bMustPorting = false;
                                                break;
                                            }
                                        }
                                        if (bMustPorting)
                                        {
                                            // For the five ordina tables this is the master row
                                            // with the same rowid when one exists. Otherwise it is
                                            // the first row the query returned.
                                            var oldRowIdSlave = (string)dsMaster.Tables[0].Rows[0]["rowid"];  //sarà uno solo e sarà quello con data upd minore
                                            if (!typeof(cart_immagini).Name.Equals(tabella))
                                            {
                                                // First checks whether the slave's rowid is already
                                                // used on the master and renames the slave row if
                                                // so.
                                                var rowIdCambiato = CheckIfExistsAndAdjustRowid(connection, trans, pazienteHexMaster, pazienteHexSlave, tabella, rowId);
                                                if (rowIdCambiato == rowId)
                                                {
                                                    // If the slave's rowid was free, the arguments are
                                                    // swapped: the master row's rowid is checked against
                                                    // the slave and, on a clash, the master row is
                                                    // renamed. db_cambia_rowid then receives the
                                                    // adjusted id.
                                                    rowIdCambiato = CheckIfExistsAndAdjustRowid(connection, trans, pazienteHexSlave, pazienteHexMaster, tabella, oldRowIdSlave);
                                                    if (rowIdCambiato != oldRowIdSlave)
                                                    {
                                                        oldRowIdSlave = rowIdCambiato;
                                                    }
                                                }
                                                else
                                                {
                                                    rowId = rowIdCambiato;
                                                }
                                            }
                                            // Receives the master rowid being replaced and the
                                            // slave rowid that takes its place, after both were
                                            // cleared of clashes above.
                                            db_cambia_rowid(connection, trans, pazienteHexMaster, pazienteHexSlave, oldRowIdSlave, rowId, timeStartMerge, tabella);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message carries the row index and rowid of the failing slave row before the
                // exception is rethrown.
                logger.Error("accorpa_tabella ( " + nc.ToString() + " - " + ra + ") " + tabella + ex.Message);
                throw ex;
            }
            return bRet;
        }

        private void CheckIfExistsAndAdjustRowid_associated_tables(DbConnection connection, DbTransaction trans,
            string patientMasterHex, string patientSlaveHex, string tabella, string rowId, string tabAssociata, string campoRef)
        {
            // Finds the slave's rows in an associated table that point to rowId through the
            // campoRef column. Each one is renamed if its own rowid already exists for the master.
            DataSet ds = new DataSet();
            using (var da = base.CreateDataAdapter())
            {
                using (var cmd = connection.CreateCommand())
                {
                    var query = new StringBuilder();
                    // Table and column names are concatenated into the SQL. Only the rowid and
                    // patient values are bound as parameters.
                    query.Append("SELECT rowid from " + tabAssociata + " WHERE  " + campoRef + " = @rowid AND codice=@codice");
                    cmd.CommandText = query.ToString();
                    cmd.Transaction = trans;
                    BaseDao.AddParameter(cmd, "@codice", DbType.String, patientSlaveHex.HexToString());
                    BaseDao.AddParameter(cmd, "@rowid", DbType.String, rowId);
                    BaseDao.AddParameter(cmd, "@tabella", DbType.String, tabella);
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            }

            // No associated rows means nothing to adjust.
            if (ds.Tables.Count <= 0 || ds.Tables[0].Rows.Count <= 0)
            {
                return;
            }
            foreach (DataRow drAss in ds.Tables[0].Rows)
            {
                var rowIdAss = (string)drAss["rowid"];
                // Each associated rowid is checked against the master patient and adjusted on the slave.
                CheckIfExistsAndAdjustRowid(connection, trans, patientMasterHex, patientSlaveHex, tabAssociata, rowIdAss);
            }
        }

        private string CheckIfExistsAndAdjustRowid(DbConnection connection, DbTransaction trans,
            string patientToSearchHex, string patientToModifyHex, string tabella, string rowId)
        {
            int rowsCount = 0;
            // Counts rows of patientToSearch that have this rowid, with quotes in the values
            // doubled. If the result cannot be parsed, rowsCount stays 0 and the rowid is kept.
            int.TryParse(ScalarExecute("SELECT count(*) FROM " + tabella + " WHERE codice = '" + patientToSearchHex.HexToString().Replace("'", "''")
                + "' and rowid = '" + rowId.Replace("'", "''") + "'").ToString(), out rowsCount);
            // On a clash, the row of patientToModify gets a fresh id from getUid6, and that new id
            // is returned. Example: master already has rowid R, so the slave's R is renamed and
            // the caller continues with the new id. Without a clash, the rowid passed in is
            // returned unchanged.
            if (rowsCount > 0)
            {
                var prevRowId = MilleBridgeUtility.getUid6();
                adjust_rowid_in_slavePatient(connection, trans, patientToModifyHex, rowId, prevRowId, tabella);
                rowId = prevRowId;
            }
            return rowId;
        }

        /// <summary>
        /// Chiamata comandi update per tabelle accorpate
        /// </summary>
        /// <param name="pazienteHexMaster">codice paziente master</param>
        /// <param name="pazienteHexSlave">codice paziente slave</param>
        /// <param name="bRet">il valore che rernd la function</param>
        /// <param name="cmd">il comando in esecuzione</param>
        private bool CallMergeUpdQuery(string pazienteHexMaster, string pazienteHexSlave, DateTime timeStartMerge, bool bRet, System.Data.Common.DbCommand cmd)
        {
            // Binds the three parameters every caller's SQL uses, executes the statement and
            // returns true regardless of the bRet passed in or the number of rows affected. Any
            // exception from the command propagates to the caller.
            BaseDao.AddParameter(cmd, "@codice_master", DbType.String, pazienteHexMaster.HexToString());
            BaseDao.AddParameter(cmd, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
            BaseDao.AddParameter(cmd, "@time_last_merge", DbType.DateTime, timeStartMerge);
            cmd.ExecuteNonQuery();
            bRet = true;
            return bRet;
        }
    }
}
