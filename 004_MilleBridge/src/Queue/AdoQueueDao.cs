/*
 * Reads and writes prescription queue rows in the app_queue table, and also touches cart_virtual,
 * pazienti and mn_v_tbl_note_prescrizione, using ADO.NET commands built from SQL text and named
 * parameters. Most public methods open their own connection and command in using blocks, so no
 * connection state carries over between calls and Dispose has nothing to release. Push and the
 * Update overloads bind a whole QueueRow through AddParameters, which names each parameter after
 * its column. Most row reads end in GetList or GetSingleRow, which map each reader row through
 * NewRow. Most failures are logged and rethrown, but the count methods, GetPrescriptionStatus,
 * GetPrescriptionPrintedStatus and GeNotaAifa return a default value instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

using log4net;
using Utility;
using Beans;
using Beans.Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Elvetia.SqlFilter.Criterion;

namespace MilleBridge.Queue
{
    /// <summary>
    /// Data access for the prescription queue on top of BaseDao, which supplies CreateConnection
    /// and AddParameter. None of the methods here call Open, so they need CreateConnection to
    /// return a connection that commands can run on as it is. The class declares no instance fields
    /// of its own, so one instance can serve many successive calls.
    /// </summary>
    public class AdoQueueDao : BaseDao, IQueueDao, IDisposable
    {
        /// <summary>
        /// One log4net logger is shared by all instances. Most catch blocks write the error here
        /// with the exception before rethrowing it, while the count methods log the error and fall
        /// back to zero.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(AdoQueueDao));

        /// <summary>
        /// The connection parameters go straight to BaseDao, and nothing else is set up here.
        /// </summary>
        public AdoQueueDao(DBConnectionParams cnn_parameters)
            : base(cnn_parameters)
        {

        }


        #region IDispose Members
        /// <summary>
        /// There is nothing to release, because connections and commands are created and disposed
        /// inside each method's using blocks. A using block around an AdoQueueDao instance
        /// therefore does no cleanup of its own.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region IQueueDao Members

        /// <summary>
        /// Writes only the listed columns of one row. It can be reached only through an IQueueDao
        /// reference, because the implementation is explicit. Each key must be a plain identifier
        /// and must match a parameter that AddParameters bound, since its DbType is looked up by
        /// "@" plus the key. The row comes back only when exactly one row changed; an id that is
        /// not in the table ends in the generic exception.
        /// </summary>
        QueueRow IQueueDao.Update(QueueRow queueRow, Dictionary<string, DbType> columns)
        {
            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {
                    string sql = string.Empty;
                    // The row's values (and @id) are bound under the column names; each given
                    // column takes its DbType and joins the SET list.
                    AddParameters(command, queueRow, false);
                    // Builds the SET list one column at a time. With columns status and note, in
                    // that order, sql becomes "status = @status , note = @note " and the statement
                    // becomes "UPDATE app_queue SET status = @status , note = @note WHERE id =
                    // @id". The dictionary's enumeration order changes only the text, not the
                    // result.
                    foreach (KeyValuePair<string, DbType> kv in columns)
                    {
                        // Column names are pasted into the SQL text, so each one is checked with
                        // IsSqlIdentifier first. A name with spaces, quotes or a leading digit
                        // stops the whole update before anything runs.
                        if (!IsSqlIdentifier(kv.Key))
                        {
                            throw new ArgumentException("Nome di colonna non valido: " + kv.Key);
                        }
                        sql += (sql.Length > 0 ? ", " : "") + kv.Key + " = @" + kv.Key + " ";
                        // Replaces the type that AddParameters chose for this column, so the
                        // caller decides how the value is sent. The value itself stays the one
                        // taken from queueRow.
                        command.Parameters["@" + kv.Key].DbType = kv.Value;
                    }
                    // The WHERE uses @id, which AddParameters binds from queueRow.Id, so only the
                    // row with that id can change.
                    string queryWithColumns = "UPDATE app_queue SET " + sql + "WHERE id = @id";

                    command.CommandText = queryWithColumns;
                    command.CommandType = CommandType.Text;

                    command.Prepare();
                    if (command.ExecuteNonQuery() == 1)
                    {
                        return queueRow;
                    }

                    throw new Exception("Errore nel salvataggio");
                }
            }
        }

        /// <summary>
        /// Updates one property by reading the stored row with FindById, copying propertyName from
        /// queueRow onto it with GetPropertyValue and SetPropertyValue, and writing the whole
        /// stored row back. Every other column is written back with the value just read. When no
        /// row has that id, nothing is written and no error is raised. Failures, including a
        /// non-GUID id rejected inside FindById, are logged with the id and rethrown.
        /// </summary>
        public void Update(QueueRow queueRow, string propertyName)
        {
            // A null row or an empty Id is rejected before any database work, because the id is
            // both the lookup key and the WHERE key.
            if (queueRow == null || string.IsNullOrEmpty(queueRow.Id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                // The stored copy is loaded on FindById's own connection before the one below is
                // created. FindById returns null for an unknown id, and that sets updatable to
                // false.
                QueueRow oldQueueRow = FindById(queueRow.Id);
                bool updatable = oldQueueRow != null;
                using (DbConnection cnn = CreateConnection())
                {
                    if (updatable)
                    {
                        // Only this one property moves from the caller's object. The rest of
                        // queueRow is ignored, except Nrbe and Iup, which still decide the iup
                        // clause below.
                        oldQueueRow.SetPropertyValue(propertyName, queueRow.GetPropertyValue(propertyName));

                        using (DbCommand command = cnn.CreateCommand())
                        {
                            string iupString = "iup = @iup ";

                            // The test reads the caller's queueRow, not the stored copy. When Nrbe
                            // is set and Iup is empty, the database fills iup from date_upd
                            // instead of from @iup, as fourteen digits in day, month, year, hour,
                            // minute, second order. PostgreSQL evaluates the right-hand side with
                            // the row's values from before this UPDATE, so the digits come from
                            // the previous date_upd, not from the now() set in the same statement.
                            // GetListWithCartData parses this same fourteen-digit layout back into
                            // a timestamp.
                            if (!string.IsNullOrEmpty(queueRow.Nrbe) && string.IsNullOrEmpty(queueRow.Iup))
                            {
                                iupString = "iup = TO_CHAR(date_upd, 'DDMMYYYYHH24MISS') ";
                            }

                            // date_upd and time_last are set by now() on the server rather than
                            // from the row, so the caller's DateUpd and TimeLast never reach the
                            // table. iupString ends with a space, which yields "iup = @iup , nre"
                            // and is still valid SQL.
                            string UPDATE_QUEUEROW = $"UPDATE app_queue SET data_ext = @data_ext, data_int = @data_int, print_buffer = @print_buffer, patient_id = @patient_id, prescription_id = @prescription_id, status = @status, {iupString}, nre = @nre, note = @note, dataset_version = @dataset_version, project_name = @project_name, date_upd = now(), time_last = now(), concessoSSN = @concessoSSN, titolareCF = @titolareCF, titolareNome = @titolareNome, printed = @printed, printed_by_sender = @printed_by_sender, sender_id = @sender_id, receiver_id = @receiver_id, info = @info WHERE id = @id";

                            // Parameters come from the stored copy with the one property replaced.
                            // Its existing Id is kept because generateId is false.
                            AddParameters(command, oldQueueRow, false);

                            command.CommandText = UPDATE_QUEUEROW;
                            command.CommandType = CommandType.Text;

                            command.Prepare();
                            // Any count other than one affected row raises the error that the
                            // outer catch logs and rethrows. This happens, for example, when the
                            // row was deleted after FindById read it.
                            if (command.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("Errore nell'aggiornamento della riga");
                            }
                        }

                    }
                }
            }
            catch (Exception exception)
            {
                // queueRow.Id is known to be non-empty here, because of the guard at the top.
                logger.Error(string.Format("Errore nell'aggiornamento della riga con id {0}", queueRow.Id.ToString()), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Overwrites every column of an existing row with the values in queueRow, keyed by its Id,
        /// without reading the row first. Unlike Push, it never inserts: a missing row gives zero
        /// affected rows and an exception, which is logged with the id and rethrown. A malformed Id
        /// fails in AddParameters when it is parsed as a GUID.
        /// </summary>
        public void Update(QueueRow queueRow)
        {
            if (queueRow == null || string.IsNullOrEmpty(queueRow.Id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string iupString = "iup = @iup ";
                        // Same iup rule as the single-property Update. With Nrbe set and Iup
                        // empty, the database fills iup from the row's previous date_upd instead
                        // of binding the empty value.
                        if (!string.IsNullOrEmpty(queueRow.Nrbe) && string.IsNullOrEmpty(queueRow.Iup))
                        {
                            iupString = "iup = TO_CHAR(date_upd, 'DDMMYYYYHH24MISS') ";
                        }

                        string UPDATE_QUEUEROW = $"UPDATE app_queue SET data_ext = @data_ext, data_int = @data_int, print_buffer = @print_buffer, patient_id = @patient_id, prescription_id = @prescription_id, status = @status, {iupString}, nre = @nre, note = @note, dataset_version = @dataset_version, project_name = @project_name, date_upd = now(), time_last = now(), concessoSSN = @concessoSSN, titolareCF = @titolareCF, titolareNome = @titolareNome, printed = @printed, printed_by_sender = @printed_by_sender, sender_id = @sender_id, receiver_id = @receiver_id, info = @info WHERE id = @id";

                        // generateId is false, so the Id must already be a GUID string; otherwise
                        // new Guid inside AddParameters throws a FormatException.
                        AddParameters(command, queueRow, false);

                        command.CommandText = UPDATE_QUEUEROW;
                        command.CommandType = CommandType.Text;

                        command.Prepare();
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Errore nell'aggiornamento della riga");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nell'aggiornamento della riga con id {0}", queueRow.Id.ToString()), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Upserts a row. It first runs an UPDATE keyed by Id, and when that touches no row it runs
        /// an INSERT with the same values on the same connection. Both statements set date_upd and
        /// time_last with now(), so the caller's timestamps are never stored, and the Warn logs
        /// show only the in-memory values. The same queueRow instance is returned on success. On
        /// failure the error is logged with the id, both timestamps and a trimmed connection
        /// string, then rethrown.
        /// </summary>
        public QueueRow Push(QueueRow queueRow)
        {
            if (queueRow == null || string.IsNullOrEmpty(queueRow.Id))
            {
                throw new ArgumentNullException();
            }
            // Filled in before any command runs, so the catch block can include part of the
            // connection string even when the failure happens later.
            var strConn = string.Empty;
            try
            {
                bool go_insert = false;
                using (DbConnection connection = this.CreateConnection())
                {
                    // Password and Pwd keys are removed before the text is kept for the log, and
                    // only the first 60 characters are kept. A 45-character string is kept whole,
                    // and a 200-character one is cut to 60. Math.Min keeps Substring within range
                    // for short strings.
                    if (!string.IsNullOrEmpty(connection.ConnectionString))
                    {
                        var connectionStringBuilder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
                        connectionStringBuilder.Remove("Password");
                        connectionStringBuilder.Remove("Pwd");
                        string safeConnectionString = connectionStringBuilder.ConnectionString;
                        strConn = safeConnectionString.Substring(0, Math.Min(60, safeConnectionString.Length));
                    }
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Unlike Update(QueueRow), iup always comes from @iup here; the Nrbe rule
                        // is not applied on this path.
                        const string UPDATE_QUEUEROW = "UPDATE app_queue SET data_ext = @data_ext, data_int = @data_int, print_buffer = @print_buffer, patient_id = @patient_id, prescription_id = @prescription_id, status = @status, iup = @iup, nre = @nre, note = @note, dataset_version = @dataset_version, project_name = @project_name, date_upd = now(), time_last = now(), concessoSSN = @concessoSSN, titolareCF = @titolareCF, titolareNome = @titolareNome, printed = @printed, printed_by_sender = @printed_by_sender, sender_id = @sender_id, receiver_id = @receiver_id, info = @info WHERE id = @id";


                        this.AddParameters(command, queueRow, false);

                        command.CommandText = UPDATE_QUEUEROW;
                        command.CommandType = CommandType.Text;

                        command.Prepare();

                        logger.Warn(string.Format("dopo update date_upd {0} time_last {1}", queueRow.DateUpd, queueRow.TimeLast));

                        // One updated row means the id already existed and nothing else is needed.
                        // Any other count, normally zero, sets go_insert so the INSERT below runs.
                        if (command.ExecuteNonQuery() == 1)
                        {
                            return queueRow;
                        }

                        go_insert = true;
                    }

                    // The insert runs after the update command has been disposed, but on the same
                    // connection, which stays open until the outer using block ends.
                    if (go_insert)
                    {
                        using (DbCommand command = connection.CreateCommand())
                        {
                            const string INSERT_NEW_QUEUEROW = "INSERT INTO app_queue (id, data_ext, data_int, print_buffer, patient_id, prescription_id, status, iup, nre, note, dataset_version, project_name, date_upd, time_last, concessoSSN, titolareCF, titolareNome, printed, printed_by_sender, sender_id, receiver_id, info) VALUES (@id, @data_ext, @data_int, @print_buffer, @patient_id, @prescription_id, @status, @iup, @nre, @note, @dataset_version, @project_name, now(), now(), @concessoSSN, @titolareCF, @titolareNome, @printed, @printed_by_sender, @sender_id, @receiver_id, @info)";

                            // queueRow.Id was checked as non-empty at the top, so this argument is
                            // false and the insert keeps the caller's id. A fresh GUID would be
                            // generated only for a null Id.
                            this.AddParameters(command, queueRow, (queueRow.Id == null));

                            command.CommandText = INSERT_NEW_QUEUEROW;
                            command.CommandType = CommandType.Text;

                            command.Prepare();
                            logger.Warn(string.Format("dopo insert date_upd {0} time_last {1}", queueRow.DateUpd, queueRow.TimeLast));
                            // If the insert also affects no row, the exception below is caught by
                            // the outer handler, logged and rethrown.
                            if (command.ExecuteNonQuery() == 1)
                            {
                                return queueRow;
                            }

                            throw new Exception("Errore nel salvataggio dell'utente");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel push della riga con id {0} date_upd {1} time_last {2}  partial_conn_string {3}", queueRow.Id.ToString(), queueRow.DateUpd, queueRow.TimeLast, strConn), exception);
                throw exception;
            }

            return queueRow;
        }

        /// <summary>
        /// Hard-deletes one row by id and reports whether exactly one row was removed. An unknown
        /// id returns false without error. An id that is not a GUID string throws a FormatException
        /// from new Guid, which is logged and rethrown. Discard(QueueRow) also ends up here.
        /// </summary>
        public bool Discard(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string DELETE_QUEUEROW = "DELETE FROM app_queue WHERE id = @id";

                        // The GUID is parsed in this process before the command runs, so a
                        // malformed id fails here and the catch logs it.
                        AddParameter(command, "@id", DbType.Guid, new Guid(id));

                        command.CommandType = CommandType.Text;
                        command.CommandText = DELETE_QUEUEROW;

                        command.Prepare();
                        if (command.ExecuteNonQuery() == 1)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nella cancellazione della queueRow con id {0}", id.ToString()));
                throw exception;
            }
        }

        /// <summary>
        /// Marks the prescription with the given prescription_id and patient_id as deleted
        /// </summary>
        public bool Delete(string prescription_id, string patient_id, string note)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        // Status 3 is the value that GetNotDeletedList filters out, so rows
                        // changed here drop out of that list but stay in the table. Both
                        // timestamps get one DateTime.Now from this process's clock, unlike the
                        // server-side now() used by Push and Update. Every row matching the
                        // prescription and patient pair is updated, yet true comes back only when
                        // exactly one row matched; zero or several matches return false.
                        string DELETE_QUEUEROW = @"UPDATE app_queue set STATUS = 3, note = @note, time_last = @now, date_upd = @now  WHERE prescription_id = @prescription_id and patient_id = @patient_id";

                        AddParameter(command, "@prescription_id", DbType.String, prescription_id);
                        AddParameter(command, "@patient_id", DbType.String, patient_id);
                        AddParameter(command, "@note", DbType.String, note);
                        AddParameter(command, "@now", DbType.DateTime, DateTime.Now);

                        command.CommandType = CommandType.Text;
                        command.CommandText = DELETE_QUEUEROW;

                        command.Prepare();
                        if (command.ExecuteNonQuery() == 1)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nella cancellazione della queueRow con prescription_id {0}", prescription_id));
                throw exception;
            }
        }

        /// <summary>
        /// Lists a sender's rows in the given status. With Today true, it also returns that
        /// sender's rows in any other status whose date_upd falls on the server's current date, so
        /// a row that changed status today still shows. A non-empty projectName narrows the list to
        /// that project. No ORDER BY is added, so the database decides the order.
        /// </summary>
        public List<QueueRow> GetListBySender(bool Today, PrescriptionStatus status, IdMwUser senderIdMw, string projectName)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string sql = string.Empty;
                        if (Today)
                        {
                            sql = "SELECT * FROM app_queue WHERE (sender_id = @senderId) AND ((status = @status) OR ((status <> @status AND DATE(date_upd) = DATE('NOW'))))";
                        }
                        else
                        {
                            sql = "SELECT * FROM app_queue WHERE (sender_id = @senderId) AND (status = @status)";
                        }

                        if (!string.IsNullOrEmpty(projectName))
                        {
                            // The base text always has conditions, so the project condition can be
                            // added with AND directly.
                            sql += " AND (project_name= @project_name)";
                            AddParameter(command, "@project_name", DbType.String, projectName);
                        }

                        AddParameter(command, "@senderId", DbType.String, senderIdMw.IdStr);
                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Builds one SELECT from optional filters joined with AND: any of the given receivers, any
        /// of the given statuses, a date window, project, patient and printed. Results are sorted
        /// by status ascending, then newest date_upd first within each status, and are cut to limit
        /// rows when limit is positive. The date window is either today's date_upd (Today true) or,
        /// when Today is false and mounthBefore is zero or more, a maximum age in days.
        /// </summary>
        public List<QueueRow> GetList(bool Today, List<PrescriptionStatus> status, List<IdMwUser> receiverIdMw, string projectName, string patient_id, int printedStatus, int mounthBefore, int limit)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string sql = string.Empty;

                        sql = " SELECT * FROM app_queue WHERE";

                        // Each clause checks whether the text still ends with WHERE to choose
                        // between a bare " (" and " AND (", so the first clause added never
                        // carries AND. With two receivers, this block yields " ((receiver_id =
                        // @receiver_id_000) OR (receiver_id = @receiver_id_001) )".
                        if (receiverIdMw.Count > 0)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (";
                            }
                            else
                            {
                                sql += " AND (";
                            }

                            // Parameter suffixes are zero-padded to three digits, so each receiver
                            // gets its own name. Past 999 the suffixes grow to four digits and
                            // stay unique.
                            for (int i = 0; i <= receiverIdMw.Count - 1; i++)
                            {
                                sql += "(receiver_id = @receiver_id_";
                                sql += i.ToString("000");
                                sql += ")";

                                AddParameter(command, "@receiver_id_" + i.ToString("000"), DbType.String, receiverIdMw[i].IdStr);

                                // OR goes only between items. Any i below Count - 1 already
                                // implies Count > 1, and the last item adds nothing.
                                if (receiverIdMw.Count > 1 && i < receiverIdMw.Count - 1)
                                {
                                    sql += " OR ";
                                }
                            }

                            sql += " )";
                        }

                        // Statuses use two-digit suffixes, from @status_00 upward. Like the
                        // receivers, they are ORed inside one parenthesised group, so the group as
                        // a whole is ANDed with the other filters.
                        if (status.Count > 0)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (";
                            }
                            else
                            {
                                sql += " AND (";
                            }

                            for (int i = 0; i <= status.Count - 1; i++)
                            {
                                sql += "(status = @status_";
                                sql += i.ToString("00");
                                sql += ")";

                                AddParameter(command, "@status_" + i.ToString("00"), DbType.Int32, (int)status[i]);

                                if (status.Count > 1 && i < status.Count - 1)
                                {
                                    sql += " OR ";
                                }
                            }

                            sql += " )";
                        }

                        // Only the calendar date of date_upd is compared with the database
                        // server's current date, so the time of day does not matter.
                        if (Today)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (DATE(date_upd) = DATE('NOW'))";
                            }
                            else
                            {
                                sql += " AND (DATE(date_upd) = DATE('NOW'))";
                            }
                        }

                        // In PostgreSQL, subtracting one date from another gives a whole number of
                        // days. With mounthBefore 30, a row updated today (difference 0) or 30
                        // days ago is kept, and one updated 31 days ago is not. A negative value
                        // turns this filter off, and Today true skips it entirely.
                        if (!Today && mounthBefore >= 0)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " ((DATE('NOW')::date - date_upd::date) <= @mounthBefore)";
                            }
                            else
                            {
                                sql += " AND ((DATE('NOW')::date - date_upd::date) <= @mounthBefore)";
                            }

                            AddParameter(command, "@mounthBefore", DbType.Int32, mounthBefore);
                        }


                        if (!string.IsNullOrEmpty(projectName))
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  (project_name= @project_name)";
                            }
                            else
                            {
                                sql += "  AND (project_name= @project_name)";
                            }

                            AddParameter(command, "@project_name", DbType.String, projectName);
                        }

                        if (!string.IsNullOrEmpty(patient_id))
                        {
                            // A 22-character patient_id is used as it is. Any other length goes
                            // through HexToString. The hex form from ConvertToHexIfNeeded is also
                            // matched, so rows stored in either form are found.
                            string patient_id_string = patient_id.Length == 22 ? patient_id : patient_id.HexToString();
                            var patient_id_esa = patient_id.ConvertToHexIfNeeded(22);

                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  ((patient_id = @patient_id_string) OR (patient_id = @patient_id_esa))";
                            }
                            else
                            {
                                sql += "  AND ((patient_id = @patient_id_string) OR (patient_id = @patient_id_esa))";
                            }

                            AddParameter(command, "@patient_id_string", DbType.String, patient_id_string);
                            AddParameter(command, "@patient_id_esa", DbType.String, patient_id_esa);
                        }

                        // Only the value 1 adds a filter, and it selects printed rows. Every other
                        // value, including 0, leaves printed unfiltered.
                        if (printedStatus == 1)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (printed = @printed";
                            }
                            else
                            {
                                sql += " AND (printed = @printed";
                            }

                            sql += ")";
                            AddParameter(command, "@printed", DbType.Boolean, true);
                        }

                        // ORDER BY must follow every WHERE condition, and LIMIT must follow ORDER
                        // BY, so these two are appended last.
                        sql += " ORDER BY status ASC, date_upd DESC";

                        if (limit > 0)
                        {
                            // Only a positive limit reaches this line, so the appended text is
                            // digits alone. Zero or a negative value adds no LIMIT and returns
                            // every match.
                            sql += " LIMIT " + limit.ToString();
                        }

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow.", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Uses the same filter builder as the mounthBefore overload, but replaces the date window
        /// with a range of calendar dates on date_upd taken from start and end. Both ends are
        /// inclusive, and only their yyyy-MM-dd part reaches the SQL.
        /// </summary>
        public List<QueueRow> GetList(List<PrescriptionStatus> status, List<IdMwUser> receiverIdMw, string projectName, string patient_id, int printedStatus, DateTime start, DateTime end, int limit)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string sql = string.Empty;

                        sql = " SELECT * FROM app_queue WHERE";

                        if (receiverIdMw.Count > 0)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (";
                            }
                            else
                            {
                                sql += " AND (";
                            }

                            for (int i = 0; i <= receiverIdMw.Count - 1; i++)
                            {
                                sql += "(receiver_id = @receiver_id_";
                                sql += i.ToString("000");
                                sql += ")";

                                AddParameter(command, "@receiver_id_" + i.ToString("000"), DbType.String, receiverIdMw[i].IdStr);

                                if (receiverIdMw.Count > 1 && i < receiverIdMw.Count - 1)
                                {
                                    sql += " OR ";
                                }
                            }

                            sql += " )";
                        }

                        if (status.Count > 0)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (";
                            }
                            else
                            {
                                sql += " AND (";
                            }

                            for (int i = 0; i <= status.Count - 1; i++)
                            {
                                sql += "(status = @status_";
                                sql += i.ToString("00");
                                sql += ")";

                                AddParameter(command, "@status_" + i.ToString("00"), DbType.Int32, (int)status[i]);

                                if (status.Count > 1 && i < status.Count - 1)
                                {
                                    sql += " OR ";
                                }
                            }

                            sql += " )";
                        }

                        // DateTime.Equals compares the full value, time included, so only
                        // identical values take the single-day branch. A start and end on the same
                        // day with different times go to the range branch, which selects that same
                        // single day. A start later than end gives an empty range.
                        if (start.Equals(end))
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                // The dates are written into the SQL text as yyyy-MM-dd literals
                                // instead of being bound, and DATE() turns each back into a date
                                // for the comparison.
                                sql += " (DATE(date_upd) = DATE('" + start.ToString("yyyy-MM-dd") + "'))";

                            }
                            else
                            {
                                sql += " AND (DATE(date_upd) = DATE('" + start.ToString("yyyy-MM-dd") + "'))";

                            }

                        }
                        else
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (DATE(date_upd) >= DATE('" + start.ToString("yyyy-MM-dd") + "')) AND (DATE(date_upd) <= DATE('" + end.ToString("yyyy-MM-dd") + "'))";
                            }
                            else
                            {
                                sql += " AND (DATE(date_upd) >= DATE('" + start.ToString("yyyy-MM-dd") + "')) AND (DATE(date_upd) <= DATE('" + end.ToString("yyyy-MM-dd") + "'))";
                            }
                        }




                        if (!string.IsNullOrEmpty(projectName))
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  (project_name= @project_name)";
                            }
                            else
                            {
                                sql += "  AND (project_name= @project_name)";
                            }

                            AddParameter(command, "@project_name", DbType.String, projectName);
                        }

                        if (!string.IsNullOrEmpty(patient_id))
                        {
                            // Same two patient_id forms as in the mounthBefore overload: the value
                            // as given or decoded, and its 22-character hex form.
                            string patient_id_string = patient_id.Length == 22 ? patient_id : patient_id.HexToString();
                            var patient_id_esa = patient_id.ConvertToHexIfNeeded(22);

                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  ((patient_id = @patient_id_string) OR (patient_id = @patient_id_esa))";
                            }
                            else
                            {
                                sql += "  AND ((patient_id = @patient_id_string) OR (patient_id = @patient_id_esa))";
                            }

                            AddParameter(command, "@patient_id_string", DbType.String, patient_id_string);
                            AddParameter(command, "@patient_id_esa", DbType.String, patient_id_esa);
                        }

                        if (printedStatus == 1)
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += " (printed = @printed";
                            }
                            else
                            {
                                sql += " AND (printed = @printed";
                            }

                            sql += ")";
                            AddParameter(command, "@printed", DbType.Boolean, true);
                        }

                        sql += " ORDER BY status ASC, date_upd DESC";

                        if (limit > 0)
                        {
                            sql += " LIMIT " + limit.ToString();
                        }

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow.", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Works like the range GetList, but filters and sorts on a derived prescription date,
        /// which it also returns as an extra DataPrescrizione column that NewRow picks up. Rows
        /// whose date_upd is later than the server's now() are left out. Statuses are matched with
        /// IN instead of ORed equalities. Results are sorted by status ascending, then by the
        /// derived date, newest first.
        /// </summary>
        public List<QueueRow> GetListWithCartData(List<PrescriptionStatus> status, List<IdMwUser> receiverIdMw, string projectName, string patient_id, int printedStatus, System.DateTime start, System.DateTime end, int limit)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        // Derives the prescription date from iup when iup begins with fourteen
                        // digits in day, month, year, hour, minute, second order, the layout the
                        // Update methods write with TO_CHAR. Positions 5-8 become the year, 3-4
                        // the month, 1-2 the day, and 9-14 the time. Otherwise date_upd is used,
                        // including when iup is null, because the test is then null too; COALESCE
                        // repeats that fallback. The regex is anchored only at the start, so a
                        // longer iup that begins with fourteen digits also qualifies.
                        string dataPrescrizione = "COALESCE( CASE WHEN a.iup ~ '^[0-9]{14}' THEN    to_timestamp(substr(a.iup, 5, 4) || '-' || substr(a.iup, 3, 2) || '-' || substr(a.iup, 1, 2) || ' ' ||                 substr(a.iup, 9, 2) || ':' || substr(a.iup, 11, 2) || ':' || substr(a.iup, 13, 2),                 'YYYY-MM-DD HH24:MI:SS') ELSE a.date_upd END, a.date_upd)";
                        string sql = "SELECT a.*, " + dataPrescrizione + " AS DataPrescrizione FROM app_queue a WHERE ";
                        // Because the WHERE starts with this condition, every later filter can
                        // begin with AND without checking what came before.
                        sql += " a.date_upd <= now() ";

                        if (receiverIdMw.Count > 0)
                        {
                            sql += " AND (";

                            // The interpolated format {i:000} gives the same three-digit names,
                            // @receiver_id_000 onward, as the other GetList overloads.
                            for (int i = 0; i < receiverIdMw.Count; i++)
                            {
                                sql += $"(receiver_id = @receiver_id_{i:000})";
                                AddParameter(command, $"@receiver_id_{i:000}", DbType.String, receiverIdMw[i].IdStr);

                                if (i < receiverIdMw.Count - 1) sql += " OR ";
                            }

                            sql += " )";
                        }


                        if (status.Count > 0)
                        {
                            // With two statuses, the text becomes " AND status IN (@status_00,
                            // @status_01) ", with a comma after every name except the last.
                            sql += " AND status IN (";
                            for (int i = 0; i < status.Count; i++)
                            {
                                string paramName = $"@status_{i:00}";
                                sql += paramName;
                                AddParameter(command, paramName, DbType.Int32, (int)status[i]);
                                if (i < status.Count - 1) sql += ", ";
                            }
                            sql += ") ";
                        }

                        // The derived date must fall between the first instant of start's day and
                        // the last microsecond of end's day, so the whole end day is included. A
                        // row whose iup gives end's day at 23:59:59 still matches. As in the other
                        // range overload, the dates go into the text as literals.
                        sql += " AND ( " + dataPrescrizione + string.Format(" BETWEEN '{0:yyyy-MM-dd} 00:00:00' AND '{1:yyyy-MM-dd} 23:59:59.999999' ) ", start, end);


                        if (!string.IsNullOrEmpty(projectName))
                        {
                            sql += " AND (project_name= @project_name)";

                            AddParameter(command, "@project_name", DbType.String, projectName);
                        }

                        if (!string.IsNullOrEmpty(patient_id))
                        {
                            // Same two patient_id forms as in the other GetList overloads.
                            string patient_id_string = patient_id.Length == 22 ? patient_id : patient_id.HexToString();
                            var patient_id_esa = patient_id.ConvertToHexIfNeeded(22);

                            sql += " AND (a.patient_id = @patient_id_string OR a.patient_id = @patient_id_esa) ";


                            AddParameter(command, "@patient_id_string", DbType.String, patient_id_string);
                            AddParameter(command, "@patient_id_esa", DbType.String, patient_id_esa);
                        }

                        if (printedStatus == 1)
                        {
                            sql += " AND a.printed = @printed ";

                            AddParameter(command, "@printed", DbType.Boolean, true);
                        }

                        // The sort repeats the expression rather than the alias, so it uses
                        // exactly the same derived date as the filter.
                        sql += " ORDER BY a.status ASC, " + dataPrescrizione + " DESC ";

                        if (limit > 0)
                        {
                            sql += " LIMIT " + limit.ToString();
                        }

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow.", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Counts unprinted rows in status 0 that someone else addressed to the receiver, limited
        /// to dataset_version values beginning with "2." and excluding rows whose data_int equals
        /// the literal below. A null data_int makes the != test unknown in SQL, so those rows are
        /// not counted either. Any failure is logged and the method returns 0, so a caller cannot
        /// tell an error from an empty queue.
        /// </summary>
        public int GetWaitingPrescriptionFromReceiver(IdMwUser receiverIdMw)
        {
            int count = 0;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_WAITING_PRESCRIPTION;
                        GET_WAITING_PRESCRIPTION = "SELECT COUNT(*) FROM app_queue WHERE (status = 0) AND receiver_id = @receiverId  AND sender_id <> @receiverId and printed = false and dataset_version like '2.%'";
                        GET_WAITING_PRESCRIPTION += " and data_int != 'PLACE_HOLDER_SAASPE'";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_PRESCRIPTION;

                        command.Prepare();

                        // COUNT(*) always returns exactly one value. Convert.ToInt32 turns the
                        // provider's numeric type, a 64-bit integer for a PostgreSQL count, into
                        // int.
                        count = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con receiverId {0}", receiverIdMw.IdStr), exception);
            }

            return (count);
        }

        /// <summary>
        /// Counts rows the receiver sent to itself that are in status 1, unprinted, have a
        /// dataset_version starting with "2.", contain "Delayed" in double quotes in data_ext in
        /// any letter case, and have a date_upd no later than the server's now(). The same data_int
        /// exclusion as in GetWaitingPrescriptionFromReceiver applies, and errors again give 0.
        /// </summary>
        public int GetWaitingPrescriptionsSelfSubmitted(IdMwUser receiverIdMw)
        {
            int count = 0;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_WAITING_PRESCRIPTION;
                        // The C# escape \" puts literal double quotes into the ilike pattern, so
                        // data_ext must contain the quoted word, not just the bare word.
                        GET_WAITING_PRESCRIPTION = "SELECT COUNT(*) FROM app_queue WHERE (status = 1) AND receiver_id = @receiverId  AND sender_id = @receiverId and printed = false and dataset_version like '2.%' AND data_ext ilike '%\"Delayed\"%' and date_upd <= now() ";
                        GET_WAITING_PRESCRIPTION += " and data_int != 'PLACE_HOLDER_SAASPE'";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_PRESCRIPTION;

                        command.Prepare();

                        count = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con receiverId {0}", receiverIdMw.IdStr), exception);
            }

            return (count);
        }

        /// <summary>
        /// Adds one note row to cart_virtual for a patient and user, linked to a queue row through
        /// virtual_sub_id = rowId, with virtual_id and item_id fixed to the literals below. The
        /// insert must affect exactly one row, or an exception is thrown. Unlike most methods here,
        /// nothing is logged before the exception leaves.
        /// </summary>
        public void InsertNoteInCartVirtual(string message, IdMwPatient patientId, IdMwUser userId, string rowId)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string insertCommand = " INSERT INTO cart_virtual " +
                        " (codice, data_open, data_upd, time_last, rowid, ora, userid, virtual_id, virtual_sub_id, item_id, valore) " +
                        " VALUES " +
                        " (@codice, @data_open, @data_upd, @time_last, @rowid, " +
                        " @ora, @userid, @virtual_id, @virtual_sub_id, @item_id, @valore)";

                        AddParameter(command, "@codice", DbType.String, patientId.IdStr);
                        AddParameter(command, "@data_open", DbType.DateTime, System.DateTime.Now);
                        AddParameter(command, "@data_upd", DbType.DateTime, System.DateTime.Now);
                        AddParameter(command, "@time_last", DbType.DateTime, System.DateTime.Now);
                        // getUid6 generates a new rowid on each call. The ids passed in go only to
                        // codice, userid and virtual_sub_id.
                        AddParameter(command, "@rowid", DbType.String, MilleBridgeUtility.getUid6());
                        // The "hh" specifier gives the hour on a 12-hour clock, 01 to 12, with no
                        // AM/PM marker, followed by minutes.
                        AddParameter(command, "@ora", DbType.String, System.DateTime.Now.ToString("hh:mm"));
                        AddParameter(command, "@userid", DbType.String, userId.IdStr);
                        AddParameter(command, "@virtual_id", DbType.String, "impegnativa");
                        AddParameter(command, "@virtual_sub_id", DbType.String, rowId);
                        AddParameter(command, "@item_id", DbType.String, "nota");
                        AddParameter(command, "@valore", DbType.String, message);

                        command.CommandText = insertCommand;
                        command.CommandType = CommandType.Text;

                        command.Prepare();
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Errore nell'inserimento in cart_virtual");
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Returns rows in the given status that another sender addressed to the receiver, leaving
        /// out rows whose date_upd is still in the future by the server's clock. When given,
        /// patientId is matched in both forms, as in the GetList overloads. The matching count,
        /// GetWaitingPrescriptionFromSecretary, has no date_upd condition.
        /// </summary>
        public List<QueueRow> GetWaitingPrescriptionListFromSecretary(PrescriptionStatus status, IdMwUser receiverIdMw, string patientId)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_WAITING_LIST_PRESCRIPTION;
                        GET_WAITING_LIST_PRESCRIPTION = "SELECT * " +
                                  "FROM app_queue " +
                                  "WHERE status = @status " +
                                  "AND receiver_id = @receiverId " +
                                  "AND sender_id <> @receiverId and date_upd <= now()";

                        AddParameter(command, "@status", DbType.Int32, (int)status);
                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);
                        if (!string.IsNullOrEmpty(patientId))
                        {
                            // The value is kept as given when it has 22 characters and decoded
                            // with HexToString otherwise; the hex form from ConvertToHexIfNeeded
                            // is matched as well.
                            string patient_id_string = patientId.Length == 22 ? patientId : patientId.HexToString();
                            var patient_id_esa = patientId.ConvertToHexIfNeeded(22);

                            GET_WAITING_LIST_PRESCRIPTION += "  AND ((patient_id = @patient_id_string) OR (patient_id = @patient_id_esa))";
                            AddParameter(command, "@patient_id_string", DbType.String, patient_id_string);
                            AddParameter(command, "@patient_id_esa", DbType.String, patient_id_esa);
                        }

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_LIST_PRESCRIPTION;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }

        }

        /// <summary>
        /// Returns rows the receiver sent to itself in the given status whose data_ext contains the
        /// quoted word Delayed in any case and whose date_upd is not in the future. Unlike the
        /// count in GetWaitingPrescriptionsSelfSubmitted, status is a parameter here, and printed,
        /// dataset_version and data_int are not filtered, so the two results need not agree.
        /// </summary>
        public List<QueueRow> GetWaitingPrescriptionListSelfSubmitted(PrescriptionStatus status, IdMwUser receiverIdMw, string patientId)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_WAITING_LIST_PRESCRIPTION;
                        GET_WAITING_LIST_PRESCRIPTION = "SELECT * " +
                                  "FROM app_queue " +
                                  "WHERE status = @status " +
                                  "AND receiver_id = @receiverId " +
                                  "AND sender_id = @receiverId " +
                                  "AND data_ext ilike '%\"Delayed\"%' and date_upd <= now()";

                        AddParameter(command, "@status", DbType.Int32, (int)status);
                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);
                        if (!string.IsNullOrEmpty(patientId))
                        {
                            string patient_id_string = patientId.Length == 22 ? patientId : patientId.HexToString();
                            var patient_id_esa = patientId.ConvertToHexIfNeeded(22);

                            GET_WAITING_LIST_PRESCRIPTION += "  AND ((patient_id = @patient_id_string) OR (patient_id = @patient_id_esa))";
                            AddParameter(command, "@patient_id_string", DbType.String, patient_id_string);
                            AddParameter(command, "@patient_id_esa", DbType.String, patient_id_esa);
                        }

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_LIST_PRESCRIPTION;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }

        }

        /// <summary>
        /// Returns the first row matching one column value, or null when none does. The identifier
        /// check and the GUID conversion happen inside GetList(fieldName, fieldValue, fieldType).
        /// There is no ORDER BY, so when several rows match, the database decides which one comes
        /// first. Errors are logged both there and here, then rethrown.
        /// </summary>
        public QueueRow SelectSingleByField(string fieldName, string fieldValue, DbType fieldType)
        {
            if (fieldName == null || fieldName.Equals(""))
            {
                throw new ArgumentNullException();
            }

            try
            {

                List<QueueRow> retPrescriptions = GetList(fieldName, fieldValue, fieldType);


                if (retPrescriptions.Count >= 1)
                {
                    return retPrescriptions[0];
                }

                return null;
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista queuerow con {0} {1}", fieldName, fieldValue), exception);
                throw exception;
            }
        }


        /// <summary>
        /// Loads one row by id, or returns null when the id is unknown. The id must be a GUID
        /// string, or new Guid throws a FormatException, which is logged and rethrown.
        /// Update(queueRow, propertyName) uses the null result to skip its write.
        /// </summary>
        public QueueRow FindById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string SELECT_BY_ID = "SELECT * FROM app_queue WHERE id = @id";
                        AddParameter(command, "@id", DbType.Guid, new Guid(id));

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_ID;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetSingleRow(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con id {0}", id), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Loads every row whose id is in idList with a single IN query. A null or empty list is
        /// rejected, because "IN ( )" would be invalid SQL, and each id must parse as a GUID. Ids
        /// with no row are simply absent from the result, and a duplicated id returns its row once.
        /// </summary>
        public IList<QueueRow> FindAllQueueRow(List<string> idList)
        {
            if (idList == null || idList.Count == 0)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        var inParameters = string.Empty;

                        // Three ids produce "@id0,@id1,@id2" and the statement "SELECT * FROM
                        // app_queue WHERE id in ( @id0,@id1,@id2 )". The comma goes after every
                        // item except the last.
                        for (int i = 0; i < idList.Count; i++)
                        {
                            var parameter = "@id" + i.ToString();
                            inParameters = inParameters + parameter;
                            if (i != idList.Count - 1)
                            {
                                inParameters = inParameters + ",";
                            }
                            AddParameter(command, parameter, DbType.Guid, new Guid(idList[i]));
                        }

                        string SELECT_BY_ID = "SELECT * FROM app_queue WHERE id in ( " + inParameters + " )";

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_ID;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con Id {0}", idList.ToString()), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Loads one patient's rows whose prescription_id is in the list, and both arguments are
        /// required. Here patient_id is compared exactly as given, with no hex alternative, unlike
        /// the GetList overloads and FindAppQueueRow.
        /// </summary>
        public IList<QueueRow> FindAllQueueRow(List<string> prescriptionList, string patientId)
        {
            if (prescriptionList == null || prescriptionList.Count == 0)
            {
                throw new ArgumentNullException();
            }

            if (string.IsNullOrEmpty(patientId))
            {
                throw new ArgumentNullException();
            }


            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        var inParameters = string.Empty;

                        for (int i = 0; i < prescriptionList.Count; i++)
                        {
                            // Names run @prescription0, @prescription1 and so on, built the same
                            // way as the id list in the other overload.
                            var parameter = "@prescription" + i.ToString();
                            inParameters = inParameters + parameter;
                            if (i != prescriptionList.Count - 1)
                            {
                                inParameters = inParameters + ",";
                            }
                            AddParameter(command, parameter, DbType.String, prescriptionList[i]);
                        }

                        string SELECT_BY_ID = "SELECT * FROM app_queue WHERE prescription_id in ( " + inParameters + " ) and patient_id = @patientId";
                        AddParameter(command, "@patientId", DbType.String, patientId);

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_ID;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con prescriptionId {0} e patientId {1}", prescriptionList.ToString(), patientId), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Selects app_queue records through the MilleDbStorage passed in, returning
        /// DBModel.app_queue objects rather than QueueRow and using no connection of its own. It
        /// collects criteria in a list and joins them with Restrictions.And when there is more than
        /// one. A blank patientId adds no patient criterion. A null or empty prescription list is
        /// replaced by a not-null criterion on prescription_id.
        /// </summary>
        public IList<MilleBridge.DBModel.app_queue> FindAppQueueRow(MilleDbStorage _storage, string patientId, List<string> prescriptionList, bool hasPrintBuffer, bool only_demat)
        {
            List<ICriterion> criteria = new List<ICriterion>();

            if (!string.IsNullOrWhiteSpace(patientId))
            {
                // The patient can match in either stored form: as given, or converted by
                // Tools.ConvertToHexIfNeeded to length 22. Restrictions.Or combines the two
                // equalities.
                var patient_id_esa = Tools.ConvertToHexIfNeeded(patientId, 22);
                ICriterion criterion = null;
                criterion = Restrictions.Or(
                    new[]
                    {
                        Restrictions.Eq("patient_id", DbType.String, patientId),
                        Restrictions.Eq("patient_id", DbType.String, patient_id_esa),
                    }
                );
                criteria.Add(criterion);
            }

            if (prescriptionList != null && prescriptionList.Count > 0)
            {
                List<object> prescription_id = new List<object>();
                List<object> prescription_id_dematerial = new List<object>();
                // Each prescription id is kept as given and is also converted with
                // ConvertToHexIfNeeded at length 7. The two lists get separate In restrictions
                // joined by Or, so either stored form matches.
                foreach (string p in prescriptionList)
                {
                    prescription_id.Add(p);
                    prescription_id_dematerial.Add(Tools.ConvertToHexIfNeeded(p, 7));
                }

                ICriterion criterionPrescription = null;

                criterionPrescription = Restrictions.Or(
                    new[]
                    {
                        Restrictions.In("prescription_id", DbType.String, prescription_id),
                        Restrictions.In("prescription_id", DbType.String, prescription_id_dematerial),
                    }
                );
                criteria.Add(criterionPrescription);
            }
            else
            {
                // With no prescription list, rows without a prescription_id are excluded, so the
                // query does not return every row.
                criteria.Add(Restrictions.IsNotNull("prescription_id"));
            }

            if (hasPrintBuffer)
            {
                // hasPrintBuffer requires a non-null print_buffer; false adds no condition on it.
                criteria.Add(Restrictions.IsNotNull("print_buffer"));
            }

            // only_demat keeps rows whose dataset_version begins with any one of the three
            // prefixes below.
            if (only_demat)
            {
                ICriterion prescriptionDemat = null;
                prescriptionDemat = Restrictions.Or(
                    new[]
                    {
                        Restrictions.Like("dataset_version", "2%"),
                        Restrictions.Like("dataset_version", "03%"),
                        Restrictions.Like("dataset_version", "0.3%"),
                    }
                );
                criteria.Add(prescriptionDemat);
            }

            ICriterion filter = null;
            // A single criterion is passed on as it is. Several are joined with Restrictions.And,
            // so all of them must hold.
            if (criteria.Count != 0)
            {
                if (criteria.Count > 1)
                {
                    filter = Restrictions.And(criteria.ToArray());
                }
                else
                {
                    filter = criteria[0];
                }
            }

            return _storage.LoadData<MilleBridge.DBModel.app_queue>(filter, null);
        }


        /// <summary>
        /// Receiver-side version of GetListBySender with the same Today rule: rows in the given
        /// status, plus, with Today true, rows in any other status updated on the server's current
        /// date. No sort order is applied.
        /// </summary>
        public List<QueueRow> GetList(bool Today, PrescriptionStatus status, IdMwUser receiverIdMw, string projectName)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string sql = string.Empty;
                        if (Today)
                        {
                            sql = "SELECT * FROM app_queue WHERE (receiver_id = @receiverId) AND ((status = @status) OR ((status <> @status AND DATE(date_upd) = DATE('NOW'))))";
                        }
                        else
                        {
                            sql = "SELECT * FROM app_queue WHERE (receiver_id = @receiverId) AND (status = @status)";
                        }

                        if (!string.IsNullOrEmpty(projectName))
                        {
                            sql += " AND (project_name= @project_name)";
                            AddParameter(command, "@project_name", DbType.String, projectName);
                        }

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);
                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns every row addressed to the receiver except those in status 3, the status that
        /// Delete sets. Soft-deleted prescriptions are skipped, and every other state appears.
        /// </summary>
        public List<QueueRow> GetNotDeletedList(IdMwUser receiverIdMw)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string sql =
                            "SELECT * FROM app_queue " +
                            "WHERE status <> 3 " +
                            "AND receiver_id = @receiverId";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Deletes every row, in any project or status, whose date_upd calendar date is on or
        /// before the moment daysToPreserve days ago, and logs the deleted count at debug level. A
        /// date is compared with a timestamp, so the cutoff day itself is included. With 30, a row
        /// updated 30 days ago goes at any hour, and one updated 29 days ago stays. With 0, even
        /// rows updated today are deleted, because today's date at midnight is earlier than now.
        /// </summary>
        public void Discard(int daysToPreserve)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        // A null date_upd is replaced by the fallback literal, which lies before
                        // any recent cutoff, so rows without a date are deleted too.
                        const string DELETE_QUEUEROWS = "DELETE FROM app_queue " +
                                                        "WHERE (date(ifnull(date_upd,'1999-01-01')) <= @date)";

                        DateTime dateToCompare = DateTime.Now;
                        // A negative daysToPreserve moves the cutoff into the future and deletes
                        // rows updated up to that later date.
                        dateToCompare = dateToCompare.AddDays(-daysToPreserve);

                        AddParameter(command, "@date", DbType.DateTime, dateToCompare);

                        command.CommandType = CommandType.Text;
                        command.CommandText = DELETE_QUEUEROWS;

                        command.Prepare();
                        int rows = command.ExecuteNonQuery();
                        logger.Debug(string.Format("Cancellate con successo {0} righe", rows));
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nella cancellazione delle queueRow precedenti agli ultimi {0} giorni", daysToPreserve), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Deletes by the row's Id through Discard(string). A null row is rejected here, and a null
        /// or empty Id is rejected there with the same exception type.
        /// </summary>
        public bool Discard(QueueRow queueRow)
        {
            if (queueRow == null)
            {
                throw new ArgumentNullException();
            }

            return (Discard(queueRow.Id));
        }

        /// <summary>
        /// Deletes all of one sender's rows in the given status, whatever their receiver or date.
        /// It logs how many rows were removed but returns no count to the caller.
        /// </summary>
        public void Discard(PrescriptionStatus status, IdMwUser senderIdMw)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string DELETE_QUEUEROW = "DELETE FROM app_queue " +
                                                       "WHERE status = @status " +
                                                       "AND sender_id = @senderId";

                        AddParameter(command, "@senderId", DbType.String, senderIdMw.IdStr);

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = DELETE_QUEUEROW;

                        command.Prepare();
                        int rows = command.ExecuteNonQuery();
                        logger.Debug(string.Format("Cancellate con successo {0} righe", rows));
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nella cancellazione delle queueRow: " + exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns the unprinted rows the user sent, split by project: demat true keeps only
        /// project_name DEMAT, and false keeps the rest. A null project_name fails both the
        /// &lt;&gt; and the = test in SQL, so such rows appear in neither list.
        /// </summary>
        public List<QueueRow> GetNotPrintedList(IdMwUser currentUserIdMw, bool demat)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string sql = "SELECT * FROM app_queue " +
                                   "WHERE printed = false  " +
                                   "AND sender_id = @current_user";

                        if (!demat)
                            sql += " and project_name <> 'DEMAT'";
                        else
                            sql += " and project_name = 'DEMAT'";

                        AddParameter(command, "@current_user", DbType.String, currentUserIdMw.IdStr);

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow not printed per {0}", currentUserIdMw.IdStr), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns the receiver's rows in exactly the given status, with no date rule and no sort
        /// order.
        /// </summary>
        public List<QueueRow> GetList(PrescriptionStatus status, IdMwUser receiverIdMw)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string sql =
                            "SELECT * FROM app_queue " +
                            "WHERE status = @status " +
                            "AND receiver_id = @receiverId";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Two-status version of the receiver list: rows in either status, plus, with Today true,
        /// rows in any other status updated on the server's current date. Results are sorted oldest
        /// date_upd first.
        /// </summary>
        public List<QueueRow> GetList(bool Today, PrescriptionStatus status_1, PrescriptionStatus status_2, IdMwUser receiverIdMw, string projectName)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_QUEUEROW_LIST_BY_STATUS = string.Empty;
                        if (Today)
                        {
                            GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue WHERE (receiver_id = @receiverId) AND (((status = @status_1) OR (status = @status_2)) OR (((status <> @status_1 AND status <> @status_2) AND DATE(date_upd) = DATE('NOW'))))";
                        }
                        else
                        {
                            GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue WHERE (receiver_id = @receiverId) AND ((status = @status_1) OR (status = @status_2))";
                        }

                        if (!string.IsNullOrEmpty(projectName))
                        {
                            GET_QUEUEROW_LIST_BY_STATUS += " AND (project_name= @project_name)";
                            AddParameter(command, "@project_name", DbType.String, projectName);
                        }

                        // ORDER BY is appended after the optional project condition, because a
                        // condition placed after it would break the statement.
                        GET_QUEUEROW_LIST_BY_STATUS += " ORDER BY date_upd ASC";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        AddParameter(command, "@status_1", DbType.Int32, (int)status_1);
                        AddParameter(command, "@status_2", DbType.Int32, (int)status_2);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_QUEUEROW_LIST_BY_STATUS;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow.", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Same two-status selection across all receivers, limited to rows whose receiver_id
        /// differs from sender_id, so rows a user sent to itself are left out. Rows with a null
        /// sender or receiver fail the &lt;&gt; test and are left out as well.
        /// </summary>
        public List<QueueRow> GetList(bool Today, PrescriptionStatus status_1, PrescriptionStatus status_2)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_QUEUEROW_LIST_BY_STATUS = string.Empty;
                        if (Today)
                        {
                            GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue WHERE (receiver_id <> sender_id) AND (((status = @status_1) OR (status = @status_2)) OR (((status <> @status_1 AND status <> @status_2) AND DATE(date_upd) = DATE('NOW'))))";
                        }
                        else
                        {
                            GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue WHERE (receiver_id <> sender_id) AND ((status = @status_1) OR (status = @status_2))";
                        }

                        GET_QUEUEROW_LIST_BY_STATUS += " ORDER BY date_upd ASC";

                        AddParameter(command, "@status_1", DbType.Int32, (int)status_1);
                        AddParameter(command, "@status_2", DbType.Int32, (int)status_2);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_QUEUEROW_LIST_BY_STATUS;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow.", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Single-status form of the previous method: rows not sent to oneself, either in the
        /// status or, with Today true, changed today in any other status, oldest first.
        /// </summary>
        public List<QueueRow> GetList(bool Today, PrescriptionStatus status)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_QUEUEROW_LIST_BY_STATUS = string.Empty;
                        if (Today)
                        {
                            GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue WHERE (receiver_id <> sender_id) AND ((status = @status) OR ((status <> @status AND DATE(date_upd) = DATE('NOW')))) ORDER BY date_upd ASC";
                        }
                        else
                        {
                            GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue WHERE (receiver_id <> sender_id) AND (status = @status) ORDER BY date_upd ASC";
                        }

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_QUEUEROW_LIST_BY_STATUS;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Lists all rows for the user's IdMw through GetList(IdMwUser). A null user is rejected
        /// before that call, and a null IdMw is rejected inside it.
        /// </summary>
        public List<QueueRow> GetList(User receiver)
        {
            if (receiver == null)
            {
                throw new ArgumentNullException();
            }

            return (GetList(receiver.IdMw));
        }

        /// <summary>
        /// Returns every row addressed to the receiver, in any status and in no set order.
        /// </summary>
        public List<QueueRow> GetList(IdMwUser receiverIdMw)
        {
            if (receiverIdMw == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_QUEUEROW_LIST = "SELECT * FROM app_queue WHERE receiver_id = @receiverId";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_QUEUEROW_LIST;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con receiverId {0}", receiverIdMw.IdStr), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Like GetList(fieldName, fieldValue, fieldType), but limited to the receiver and to
        /// status 1. fieldName is checked with IsSqlIdentifier because it is pasted into the SQL.
        /// fieldValue is passed as the string it is, whatever fieldType says, with no GUID
        /// conversion here.
        /// </summary>
        public List<QueueRow> GetList(string fieldName, string fieldValue, DbType fieldType, IdMwUser receiverIdMw)
        {
            if (fieldName == null || fieldName.Equals(""))
            {
                throw new ArgumentNullException();
            }

            if (!IsSqlIdentifier(fieldName))
            {
                throw new ArgumentException("Nome di campo non valido: " + fieldName);
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string SELECT_BY_FIELD_VALUE = "SELECT * FROM app_queue WHERE " + fieldName + " = @value and receiver_id = @receiverId and status = 1";
                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);
                        AddParameter(command, "@value", fieldType, fieldValue);

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_FIELD_VALUE;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista queuerow con {0} {1}", fieldName, fieldValue), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns the row with that iup, or null when there is none. If several rows share the
        /// value, only the first one the database returns is read.
        /// </summary>
        public QueueRow FindByIup(string iup)
        {
            if (iup == null || iup.Equals(""))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string SELECT_BY_IUP = "SELECT * FROM app_queue WHERE iup = @iup";
                        AddParameter(command, "@iup", DbType.String, iup);

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_IUP;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetSingleRow(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con iup {0}", iup), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Same lookup keyed on nre. A null or empty value is rejected before any query runs.
        /// </summary>
        public QueueRow FindByNre(string nre)
        {
            if (nre == null || nre.Equals(""))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string SELECT_BY_NRE = "SELECT * FROM app_queue WHERE nre = @nre";
                        AddParameter(command, "@nre", DbType.String, nre);

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_NRE;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetSingleRow(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con nre {0}", nre), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Reads the whole table into one list in memory, with no filter or limit.
        /// </summary>
        public IList<QueueRow> FindAll()
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string SELECT_ALL = "SELECT * FROM app_queue";

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_ALL;

                        command.Prepare();

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow", exception);
                throw exception;
            }
        }

        /// <summary>
        /// Counts the receiver's rows in the given status, whoever sent them. As in the other count
        /// methods, errors are logged and 0 is returned.
        /// </summary>
        public int GetWaitingPrescription(PrescriptionStatus status, IdMwUser receiverIdMw)
        {
            int count = 0;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string GET_WAITING_PRESCRIPTION = "SELECT COUNT(*) " +
                                                                    "FROM app_queue " +
                                                                    "WHERE status = @status " +
                                                                    "AND receiver_id = @receiverId";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_PRESCRIPTION;

                        command.Prepare();

                        count = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con receiverId {0}", receiverIdMw.IdStr), exception);
            }

            return (count);
        }

        /// <summary>
        /// Same count, limited to rows sent by someone other than the receiver. Unlike
        /// GetWaitingPrescriptionFromReceiver, status is a parameter, and printed, dataset_version
        /// and data_int are not checked.
        /// </summary>
        public int GetWaitingPrescriptionFromSecretary(PrescriptionStatus status, IdMwUser receiverIdMw)
        {
            int count = 0;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string GET_WAITING_PRESCRIPTION = "SELECT COUNT(*) " +
                                                                    "FROM app_queue " +
                                                                    "WHERE status = @status " +
                                                                    "AND receiver_id = @receiverId " +
                                                                    "AND sender_id <> @receiverId";

                        AddParameter(command, "@receiverId", DbType.String, receiverIdMw.IdStr);

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_PRESCRIPTION;

                        command.Prepare();

                        count = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con receiverId {0}", receiverIdMw.IdStr), exception);
            }

            return (count);
        }

        /// <summary>
        /// Counts the sender's rows in the given status. It is the sender-side version of
        /// GetWaitingPrescription and also falls back to 0 on error.
        /// </summary>
        public int GetPendingPrescription(PrescriptionStatus status, IdMwUser senderIdMw)
        {
            int count = 0;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_PENDING_PRESCRIPTION = "SELECT COUNT(*) " +
                                                              "FROM app_queue " +
                                                              "WHERE status = @status " +
                                                              "AND sender_id = @senderId";

                        AddParameter(command, "@senderId", DbType.String, senderIdMw.IdStr);

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_PENDING_PRESCRIPTION;

                        command.Prepare();

                        count = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con senderId {0}", senderIdMw.IdStr), exception);
            }

            return (count);
        }

        /// <summary>
        /// Reads only the status column of one row. Error is returned when the id is empty, when no
        /// row has that id, and on any failure, including a non-GUID id, which is logged. A caller
        /// therefore cannot tell a row stored with status Error from a missing row.
        /// </summary>
        public PrescriptionStatus GetPrescriptionStatus(string id)
        {
            PrescriptionStatus status = PrescriptionStatus.Error;
            if (!string.IsNullOrEmpty(id))
            {
                try
                {
                    using (DbConnection cnn = CreateConnection())
                    {
                        using (DbCommand command = cnn.CreateCommand())
                        {
                            string GET_PRESCRIPTION_STATUS = "SELECT status " +
                                                             "FROM app_queue " +
                                                             "WHERE id = @id";
                            AddParameter(command, "@id", DbType.Guid, new Guid(id));

                            command.CommandType = CommandType.Text;
                            command.CommandText = GET_PRESCRIPTION_STATUS;

                            command.Prepare();

                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    status = (PrescriptionStatus)reader["status"];
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception);
                }
            }

            return (status);
        }

        /// <summary>
        /// Starts at true and keeps that value when the id is empty or anything fails. For a
        /// missing row, FindById returns null, and the NullReferenceException from reading Printed
        /// is swallowed, so an unknown id also reports printed. Nothing is logged here, although
        /// FindById logs its own failures.
        /// </summary>
        public bool GetPrescriptionPrintedStatus(string id)
        {
            bool printed = true;
            if (!string.IsNullOrEmpty(id))
            {
                try
                {
                    printed = FindById(id).Printed;
                }
                catch (Exception)
                {
                }
            }

            return (printed);
        }

        /// <summary>
        /// Deletes old rows outside the DEMAT project, using the same cutoff rule as Discard(int).
        /// Rows with a null project_name fail the != test, so they are deleted neither here nor by
        /// DiscardDematPrescriptions; only Discard(int) removes them.
        /// </summary>
        public void DiscardNoDematPrescriptions(int daysToPreserve)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string DELETE_QUEUEROWS = "DELETE FROM app_queue " +
                                                        "WHERE ((date(ifnull(date_upd,'1999-01-01')) <= @date) AND (project_name != 'DEMAT'))";

                        DateTime dateToCompare = DateTime.Now;
                        dateToCompare = dateToCompare.AddDays(-daysToPreserve);

                        AddParameter(command, "@date", DbType.DateTime, dateToCompare);

                        command.CommandType = CommandType.Text;
                        command.CommandText = DELETE_QUEUEROWS;

                        command.Prepare();
                        int rows = command.ExecuteNonQuery();
                        logger.Debug(string.Format("Cancellate con successo {0} righe", rows));
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nella cancellazione delle queueRow precedenti agli ultimi {0} giorni", daysToPreserve), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Deletes old DEMAT rows with the same cutoff, but only those with status 2 or above.
        /// DEMAT rows in lower statuses are kept however old they are.
        /// </summary>
        public void DiscardDematPrescriptions(int daysToPreserve)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string DELETE_QUEUEROWS = "DELETE FROM app_queue " +
                                                        "WHERE ((date(ifnull(date_upd,'1999-01-01')) <= @date) AND (project_name = 'DEMAT') AND (status >= 2))";


                        DateTime dateToCompare = DateTime.Now;
                        dateToCompare = dateToCompare.AddDays(-daysToPreserve);

                        AddParameter(command, "@date", DbType.DateTime, dateToCompare);

                        command.CommandType = CommandType.Text;
                        command.CommandText = DELETE_QUEUEROWS;

                        command.Prepare();
                        int rows = command.ExecuteNonQuery();
                        logger.Debug(string.Format("Cancellate con successo {0} righe", rows));
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nella cancellazione delle queueRow precedenti agli ultimi {0} giorni", daysToPreserve), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Returns rows in one status across all senders and receivers, in no set order.
        /// </summary>
        public List<QueueRow> GetList(PrescriptionStatus status)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        const string GET_QUEUEROW_LIST_BY_STATUS = "SELECT * FROM app_queue " +
                                                                   "WHERE status = @status";

                        AddParameter(command, "@status", DbType.Int32, (int)status);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_QUEUEROW_LIST_BY_STATUS;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con stato {0}", status), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Runs the given text as one statement with no parameters bound and returns the affected
        /// row count the provider reports. The inner catch rethrows to the outer one, which logs
        /// the error and rethrows it again.
        /// </summary>
        public int ExecuteNonQuerySQL(string sql)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;

                        try
                        {
                            return command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }

            }
            catch (Exception exception)
            {
                logger.Error(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Runs the given text and returns the first column of the first row, as ExecuteScalar
        /// does. It returns null when there are no rows and DBNull.Value when that value is SQL
        /// NULL.
        /// </summary>
        public object ExecuteScalarSQL(string sql)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;

                        try
                        {
                            return command.ExecuteScalar();
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }

            }
            catch (Exception exception)
            {
                logger.Error(exception);
                throw exception;
            }
        }



        /// <summary>
        /// Looks up numeri_richiamo_legge in mn_v_tbl_note_prescrizione for one
        /// id_nota_prescrizione. It returns the string when found and null when the row exists but
        /// the column is NULL. It returns an empty string when there is no row or any error occurs,
        /// and in that case only the exception message is logged.
        /// </summary>
        public string GeNotaAifa(string idNota)
        {
            string strRet = string.Empty;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string GET_WAITING_PRESCRIPTION = "SELECT numeri_richiamo_legge from mn_v_tbl_note_prescrizione WHERE id_nota_prescrizione = @idNota";

                        AddParameter(command, "@idNota", DbType.String, idNota);

                        command.CommandType = CommandType.Text;
                        command.CommandText = GET_WAITING_PRESCRIPTION;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // Only the first matching row is read; any further rows with the same
                            // id are ignored.
                            if (reader.HasRows)
                            {
                                reader.Read();

                                strRet = reader["numeri_richiamo_legge"] is DBNull ? null : (string)reader["numeri_richiamo_legge"];
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception.Message);
            }
            return strRet;
        }


        /// <summary>
        /// Adds all parameters in a polimorphic way to the DbCommand object reference
        /// </summary>
        /// <param name="command">DbCommand object to add parameters to</param>
        /// <param name="queueRow">QueueRow object holding all information</param>
        private void AddParameters(DbCommand command, QueueRow queueRow, bool generateId)
        {
            // Binds one parameter per app_queue column, each named "@" plus the column name.
            // Update, Push and the column-list Update all rely on this naming, and the column-list
            // Update looks parameters up by it.
            if (queueRow == null || command == null)
            {
                throw new ArgumentNullException();
            }

            // SenderId and ReceiverId are converted through IdMwUser.GetIdMw and bound from IdStr
            // at the end. A row that reaches this method therefore needs both set; the null checks
            // guard only the conversion call.
            IdMwUser senderIdMw = null;
            if (queueRow.SenderId != null)
            {
                senderIdMw = IdMwUser.GetIdMw(queueRow.SenderId);
            }

            IdMwUser receiverIdMw = null;
            if (queueRow.ReceiverId != null)
            {
                receiverIdMw = IdMwUser.GetIdMw(queueRow.ReceiverId);
            }

            // A null Info is bound as an empty string, and queueRow itself is left unchanged.
            var info = ((queueRow.Info != null) ? queueRow.Info : "");

            // When generateId is true, a new random GUID is used. Otherwise queueRow.Id must be a
            // GUID string, such as the 36-character hyphenated form NewRow produces, or new Guid
            // throws a FormatException.
            Guid guid = generateId ? Guid.NewGuid() : new Guid(queueRow.Id);
            // The enum is stored as its integer value, the same form that the status filters
            // elsewhere bind.
            int statusInt = (int)queueRow.Status;
            AddParameter(command, "@id", DbType.Guid, guid);
            // Unlike Info, a null DataExt is replaced on the caller's object itself, so after any
            // write that QueueRow holds an empty string there.
            if (queueRow.DataExt == null)
            {
                queueRow.DataExt = string.Empty;
            }
            AddParameter(command, "@data_ext", DbType.String, queueRow.DataExt);
            AddParameter(command, "@data_int", DbType.String, queueRow.DataInt);
            AddParameter(command, "@print_buffer", DbType.String, queueRow.PrintBuffer);
            AddParameter(command, "@patient_id", DbType.String, queueRow.PatientId);
            AddParameter(command, "@prescription_id", DbType.String, queueRow.PrescriptionId);
            AddParameter(command, "@status", DbType.Int32, statusInt);
            AddParameter(command, "@iup", DbType.String, queueRow.Iup);
            AddParameter(command, "@nre", DbType.String, queueRow.Nre);
            AddParameter(command, "@note", DbType.String, queueRow.Note);
            AddParameter(command, "@dataset_version", DbType.String, queueRow.DataSetVersion);
            AddParameter(command, "@project_name", DbType.String, queueRow.ProjectName);
            AddParameter(command, "@date_upd", DbType.DateTime, queueRow.DateUpd);
            AddParameter(command, "@time_last", DbType.DateTime, queueRow.TimeLast);
            AddParameter(command, "@concessoSSN", DbType.String, queueRow.ConcessoSSN);
            AddParameter(command, "@titolareCF", DbType.String, queueRow.TitolareCF);
            AddParameter(command, "@titolareNome", DbType.String, queueRow.TitolareNome);
            AddParameter(command, "@printed", DbType.Boolean, queueRow.Printed);
            AddParameter(command, "@printed_by_sender", DbType.Boolean, queueRow.PrintedBySender);
            AddParameter(command, "@sender_id", DbType.String, senderIdMw.IdStr);
            AddParameter(command, "@receiver_id", DbType.String, receiverIdMw.IdStr);
            AddParameter(command, "@info", DbType.String, info);
        }

        /// <summary>
        /// Accepts a letter or underscore followed only by letters, digits and underscores.
        /// "patient_id" and "_x1" pass, while "1abc", "nre; x" and "a.b" fail. It checks only the
        /// form of the name, not whether the column exists.
        /// </summary>
        private static bool IsSqlIdentifier(string name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        /// <summary>
        /// Reports whether a row with that id exists. SELECT 1 yields 1 when the row is found and
        /// no row otherwise. With no row, ExecuteScalar returns null and Convert.ToInt32(null)
        /// gives 0, so the result is false. A non-GUID id throws, and the exception is rethrown
        /// after logging.
        /// </summary>
        private bool PrescriptionHasRow(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            int count = 0;
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        var SELECT_ROW = @"SELECT 1 FROM app_queue WHERE id = @id";
                        AddParameter(command, "@id", DbType.Guid, new Guid(id));

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_ROW;

                        command.Prepare();

                        count = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con id {0}", id), exception);
                throw exception;
            }

            return count > 0;
        }

        /// <summary>
        /// Maps the current reader row to a QueueRow. Nullable text columns become null, and
        /// printed and printed_by_sender default to false. Status, date_upd and time_last are cast
        /// directly, so they must hold values of the expected types. The id GUID becomes its
        /// default string form, 36 characters with hyphens, which FindById and AddParameters parse
        /// back.
        /// </summary>
        private QueueRow NewRow(DbDataReader reader)
        {
            try
            {
                if (reader["id"] == null)
                {
                    throw new DataException("Errore nel DB: id della queuerow non può essere nullo");
                }

                if (reader["date_upd"] == null || reader["time_last"] == null)
                {
                    throw new DataException("Errore nel DB: date_upd e time_last della queuerow non possono essere nulli");
                }

                // DataPrescrizione comes from the column that GetListWithCartData adds when the
                // reader has it and it is not NULL. Every other query falls back to date_upd, so
                // the property is always set.
                return (new QueueRow
                {
                    Id = ((Guid)reader["id"]).ToString(),
                    DataExt = ((reader["data_ext"] is DBNull) ? null : (string)reader["data_ext"]),
                    DataInt = ((reader["data_int"] is DBNull) ? null : (string)reader["data_int"]),
                    PrintBuffer = ((reader["print_buffer"] is DBNull) ? null : (string)reader["print_buffer"]),
                    PatientId = ((reader["patient_id"] is DBNull) ? null : (string)reader["patient_id"]),
                    PrescriptionId = ((reader["prescription_id"] is DBNull) ? null : (string)reader["prescription_id"]),
                    Status = (PrescriptionStatus)reader["status"],
                    Iup = ((reader["iup"] is DBNull) ? null : (string)reader["iup"]),
                    Nre = ((reader["nre"] is DBNull) ? null : (string)reader["nre"]),
                    Note = ((reader["note"] is DBNull) ? null : (string)reader["note"]),
                    DataSetVersion = ((reader["dataset_version"] is DBNull) ? null : (string)reader["dataset_version"]),
                    ProjectName = ((reader["project_name"] is DBNull) ? null : (string)reader["project_name"]),
                    DateUpd = (DateTime)reader["date_upd"],
                    TimeLast = (DateTime)reader["time_last"],
                    DataPrescrizione = (HasColumn(reader, "DataPrescrizione") && reader["DataPrescrizione"] != DBNull.Value) ? (DateTime)reader["DataPrescrizione"] : (DateTime)reader["date_upd"],
                    ConcessoSSN = ((reader["concessoSSN"] is DBNull) ? null : (string)reader["concessoSSN"]),
                    TitolareCF = ((reader["titolareCF"] is DBNull) ? null : (string)reader["titolareCF"]),
                    TitolareNome = ((reader["titolareNome"] is DBNull) ? null : (string)reader["titolareNome"]),
                    Printed = ((reader["printed"] is DBNull) ? false : (bool)reader["printed"]),
                    PrintedBySender = ((reader["printed_by_sender"] is DBNull) ? false : (bool)reader["printed_by_sender"]),
                    SenderId = ((reader["sender_id"] is DBNull) ? null : (string)reader["sender_id"]),
                    ReceiverId = ((reader["receiver_id"] is DBNull) ? null : (string)reader["receiver_id"]),
                    Info = ((reader["info"] is DBNull) ? null : (string)reader["info"])
                });
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Looks for a column name in the reader's schema table, ignoring case. This finds the
        /// unquoted alias DataPrescrizione, which PostgreSQL reports in lower case. Returns false
        /// when the provider gives no schema table.
        /// </summary>
        private bool HasColumn(IDataReader reader, string columnName)
        {
            DataTable schemaTable = reader.GetSchemaTable();
            if (schemaTable == null)
                return false;

            return schemaTable.Rows.Cast<DataRow>()
                .Any(row => string.Equals(row["ColumnName"].ToString(), columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps a pazienti row to a Paziente, using codice for IdMw. A sesso value of "M" gives
        /// Sesso.M, and every other value, NULL included, gives Sesso.F. A NULL nascita becomes the
        /// DateTime default value (DateTime.MinValue) wrapped in the nullable, not a null date.
        /// </summary>
        private Paziente NewPazienteRow(DbDataReader reader)
        {
            try
            {
                if (reader["codice"] == null)
                {
                    throw new DataException("Errore nel DB: id della queuerow non può essere nullo");
                }

                if (reader["data_upd"] == null || reader["time_last"] == null)
                {
                    throw new DataException("Errore nel DB: date_upd e time_last della queuerow non possono essere nulli");
                }

                var paziente = new Paziente
                {
                    IdMw = new IdMwPatient((string)reader["codice"])
                };
                // The fields are set through the PazienteBase-typed variable, so they bind to
                // PazienteBase's members even if Paziente declares members with the same names.
                PazienteBase pazienteBase = paziente;
                pazienteBase.CodiceFiscale = ((reader["codice_fiscale"] is DBNull) ? null : (string)reader["codice_fiscale"]);
                pazienteBase.Cognome = ((reader["cognome"] is DBNull) ? null : (string)reader["cognome"]);
                pazienteBase.Nome = ((reader["nome"] is DBNull) ? null : (string)reader["nome"]);
                pazienteBase.Sesso = (((reader["sesso"] is DBNull) ? null : (string)reader["sesso"]) == "M") ? Sesso.M : Sesso.F;
                pazienteBase.DataNascita = (reader["nascita"] is DBNull) ? new Nullable<DateTime>(new DateTime()) : (DateTime)reader["nascita"];

                return paziente;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads at most one row. It returns null for an empty result; otherwise it returns the
        /// first row mapped by NewRow and leaves any further rows unread.
        /// </summary>
        private QueueRow GetSingleRow(DbDataReader reader)
        {
            try
            {
                QueueRow queueRow = null;

                if (reader.HasRows)
                {
                    if (reader.Read())
                    {
                        queueRow = NewRow(reader);
                    }
                }

                return (queueRow);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads every remaining row into a new list. An empty result gives an empty list, never
        /// null, so callers can iterate without a check.
        /// </summary>
        private List<QueueRow> GetList(DbDataReader reader)
        {
            try
            {
                List<QueueRow> queueRows = new List<QueueRow>();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        QueueRow queueRow = NewRow(reader);
                        queueRows.Add(queueRow);
                    }
                }

                return (queueRows);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same loop for pazienti rows through NewPazienteRow; only GetPazienti calls it.
        /// </summary>
        private List<Paziente> GetPazientiList(DbDataReader reader)
        {
            try
            {
                List<Paziente> pazienti = new List<Paziente>();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Paziente paziente = NewPazienteRow(reader);
                        pazienti.Add(paziente);
                    }
                }

                return (pazienti);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Selects all rows where one named column equals a value. The name is checked by
        /// IsSqlIdentifier because it goes into the SQL text, and only the value is bound. For
        /// DbType.Guid the string is parsed first, which throws a FormatException if it is not a
        /// GUID. Other types pass the string and leave any conversion to the provider.
        /// </summary>
        public List<QueueRow> GetList(string fieldName, string fieldValue, DbType fieldType)
        {
            if (fieldName == null || fieldName.Equals(""))
            {
                throw new ArgumentNullException();
            }

            if (!IsSqlIdentifier(fieldName))
            {
                throw new ArgumentException("Nome di campo non valido: " + fieldName);
            }

            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string SELECT_BY_FIELD_VALUE = "SELECT * FROM app_queue WHERE " + fieldName + " = @value";
                        if (fieldType == DbType.Guid)
                        {
                            AddParameter(command, "@value", fieldType, new Guid(fieldValue));
                        }
                        else
                        {
                            AddParameter(command, "@value", fieldType, fieldValue);
                        }

                        command.CommandType = CommandType.Text;
                        command.CommandText = SELECT_BY_FIELD_VALUE;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(string.Format("Errore nel caricamento della lista queuerow con {0} {1}", fieldName, fieldValue), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Searches pazienti by any mix of cognome, nome and codice_fiscale prefixes and an exact
        /// sesso value, sorted by cognome, then nome. Each text filter upper-cases the input and
        /// appends %, then compares with ilike against the upper-cased column. For example, "ro"
        /// becomes "RO%" and matches any value starting with ro in any case. A % or _ in the input
        /// acts as a wildcard too.
        /// </summary>
        public List<Paziente> GetPazienti(string cognome, string nome, string codice_fiscale, string sesso)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {
                        string sql = string.Empty;

                        sql = " SELECT * FROM pazienti WHERE";

                        if (!string.IsNullOrEmpty(cognome))
                        {
                            // Uses the same WHERE-or-AND test as the queue filters, so whichever
                            // condition is added first has no AND.
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  (UPPER(cognome) ilike @cognome)";
                            }
                            else
                            {
                                sql += "  AND (UPPER(cognome) ilike @cognome)";
                            }

                            AddParameter(command, "@cognome", DbType.String, cognome.ToUpper() + "%");
                        }

                        if (!string.IsNullOrEmpty(nome))
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  (UPPER(nome) ilike @nome)";
                            }
                            else
                            {
                                sql += "  AND (UPPER(nome) ilike @nome)";
                            }

                            AddParameter(command, "@nome", DbType.String, nome.ToUpper() + "%");
                        }

                        if (!string.IsNullOrEmpty(codice_fiscale))
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  (UPPER(codice_fiscale) ilike @codice_fiscale)";
                            }
                            else
                            {
                                sql += "  AND (UPPER(codice_fiscale) ilike @codice_fiscale)";
                            }

                            AddParameter(command, "@codice_fiscale", DbType.String, codice_fiscale.ToUpper() + "%");
                        }

                        if (!string.IsNullOrEmpty(sesso))
                        {
                            if (sql.EndsWith("WHERE"))
                            {
                                sql += "  (sesso = @sesso)";
                            }
                            else
                            {
                                sql += "  AND (sesso = @sesso)";
                            }

                            AddParameter(command, "@sesso", DbType.String, sesso);
                        }

                        sql += " ORDER BY cognome ASC, nome ASC";

                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;

                        command.Prepare();
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            return GetPazientiList(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error("Errore nel caricamento della lista di queuerow.", exception);
                throw exception;
            }
        }


        #endregion
    }
}
