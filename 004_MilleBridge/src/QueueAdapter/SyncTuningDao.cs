/*
 * Stores and reads the results of load-test runs. There are three tables: one test_session row per
 * run, users rows for each simulated user in a run, and patients rows that hold per-request
 * timings and an error message. Every public method gets its own connection and command from the
 * base class, binds values through named parameters, runs its SQL and disposes everything, so
 * calls share no state apart from the static logger. The test_id that the session insert returns
 * is the value that users and patients rows carry, and every lookup and statistic filters on it.
 * Reader rows become objects through the private NewXRow builders, and objects become parameters
 * through the AddParameters overloads, so the column lists in the SQL and in those helpers must
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Common;

using Beans;
using Utility;
using Beans.Commons;


namespace MilleBridge.QueueAdapter
{
    /// <summary>
    /// Data access for the test_session, users and patients tables. It builds on BaseDao for
    /// connections and parameter binding and keeps no connection of its own between calls.
    /// </summary>
    public class SyncTuningDao : BaseDao, IDisposable
    {
        /// <summary>
        /// One logger is shared by all instances. Every public insert, get and update method writes
        /// an error through it before rethrowing; the statistics methods do not log.
        /// </summary>
        static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SyncTuningDao));

        /// <summary>
        /// Connection settings go straight to the base class, which supplies the CreateConnection
        /// and AddParameter calls used by every method here.
        /// </summary>
        public SyncTuningDao(DBConnectionParams cnn_parameters)
            : base(cnn_parameters)
        {

        }

        /// <summary>
        /// There is nothing to release, because each method disposes its own connection and
        /// command; the empty body still lets callers wrap the DAO in a using block.
        /// </summary>
        public void Dispose()
        {

        }




        #region INSERT

        public int Insert(SyncTuningTest tuningTestRow)
        {

            // A null row fails at once with ArgumentNullException, before any connection is made.
            if (tuningTestRow == null) { throw new ArgumentNullException(); }
            try
            {

                var test_id = 0;
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        // test_id is left out of the column list and read back through RETURNING,
                        // so the database assigns it and the bean's own Id is ignored here.
                        string sql = "INSERT INTO test_session (date_start, date_end, total_users, concurrent_threads, ip_postazione_test) VALUES (@date_start, @date_end, @total_users, @concurrent_threads, @ip_postazione_test) RETURNING test_id";

                        // generateId true skips binding @test_id, which matches the SQL above: it
                        // has no @test_id placeholder.
                        AddParameters(command, tuningTestRow, true);

                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;
                        // Prepare runs only after CommandText and all parameters are set, so the
                        // prepared statement has every placeholder bound.
                        command.Prepare();

                        // ExecuteScalar returns the single RETURNING value, and the cast expects a
                        // 32-bit integer. The new id is only returned and not written into
                        // tuningTestRow, so callers must keep the return value to insert users and
                        // patients for this session.
                        test_id = (int)command.ExecuteScalar();

                        return test_id;

                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure, whether a database error or a failed cast, is logged with its
                // exception and rethrown to the caller.
                logger.Error("Errore nell'inserimento della nuova sessione di test", ex);
                throw ex;
            }
        }

        public SyncTuningUser Insert(SyncTuningUser tuningUserRow)
        {

            if (tuningUserRow == null) { throw new ArgumentNullException(); }
            try
            {

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string sql = "INSERT INTO users (id, test_id, userid, nome, cognome, cf, backend_ip_address, backend_db_name, backend_port_number, tot_pazienti, date_start, date_end) VALUES (@id, @test_id, @userid, @nome, @cognome, @cf, @backend_ip_address, @backend_db_name, @backend_port_number, @tot_pazienti, @date_start, @date_end) ";

                        // With generateId true, a new Guid is bound to @id. tuningUserRow.Id is
                        // neither read nor updated, so the object returned below does not carry
                        // the id that was stored in the row.
                        AddParameters(command, tuningUserRow, true);

                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;
                        command.Prepare();

                        // Exactly one affected row counts as success. Any other count becomes an
                        // exception, which the catch logs and rethrows.
                        if (command.ExecuteNonQuery() == 1)
                        {
                            // The same instance that was passed in is returned.
                            return tuningUserRow;
                        }
                        else
                        {
                            throw new Exception("Errore nel salvataggio dell'utente");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error("Errore nell'inserimento dell'utente", ex);
                throw ex;
            }
        }

        public SyncTuningPatient Insert(SyncTuningPatient tuningPatientRow)
        {

            if (tuningPatientRow == null) { throw new ArgumentNullException(); }
            try
            {

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        // As for users, @id gets a fresh Guid and the caller's Id is left
                        // untouched. The four timing columns are bound as Int32 values taken from
                        // the bean.
                        string sql = "INSERT INTO patients (id, test_id, userid, patientid, nome, cognome, cf, get_token_db_time, get_patient_db_time, get_token_service_time, get_patient_service_time, message) VALUES (@id, @test_id, @userid, @patientid, @nome, @cognome, @cf, @get_token_db_time, @get_patient_db_time, @get_token_service_time, @get_patient_service_time, @message) ";

                        AddParameters(command, tuningPatientRow, true);

                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;
                        command.Prepare();

                        // One inserted row is success; otherwise the thrown exception is logged
                        // below and rethrown.
                        if (command.ExecuteNonQuery() == 1)
                        {
                            return tuningPatientRow;
                        }
                        else
                        {
                            throw new Exception("Errore nel salvataggio del paziente");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error("Errore nell'inserimento del paziente", ex);
                throw ex;
            }
        }

        #endregion



        #region GET

        public SyncTuningUser GetUser(string id)
        {

            // Null and empty ids are both rejected before the Guid parse below. A non-empty string
            // that is not a Guid makes new Guid throw FormatException, which the catch logs and
            // rethrows.
            if (String.IsNullOrEmpty(id)) { throw new ArgumentNullException(); }

            try
            {

                DbDataReader reader = null;

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string query = "SELECT * FROM users WHERE id = @id";

                        // The id column is compared as a Guid, so the string key is parsed first.
                        // The string form that NewUserRow produces parses back to the same value.
                        AddParameter(command, "@id", DbType.Guid, new Guid(id));

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = query;

                        command.Prepare();

                        // The reader is disposed after GetSingleUserRow has read it, and before
                        // the command and the connection, in reverse order of creation.
                        using (reader = command.ExecuteReader())
                        {
                            // Returns null when no row matches, and only the first row when
                            // several match.
                            return GetSingleUserRow(reader);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel caricamento della queuerow con id {0}", id), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Looks a user up by the pair test_id and userid instead of by its Guid, so the lookup is
        /// confined to one session.
        /// </summary>
        public SyncTuningUser GetUser(int testId, string userId)
        {

            // Only userId is checked. Any int is accepted as testId, and a value that matches no
            // row simply gives a null result.
            if (String.IsNullOrEmpty(userId)) { throw new ArgumentNullException(); }

            try
            {

                DbDataReader reader = null;

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string query = "SELECT * FROM users WHERE test_id = @test_id and userid = @userid";

                        AddParameter(command, "@test_id", DbType.Int32, testId);
                        AddParameter(command, "@userid", DbType.String, userId);

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = query;

                        command.Prepare();

                        using (reader = command.ExecuteReader())
                        {
                            // If more than one row shares this test_id and userid, only the first
                            // one read is returned.
                            return GetSingleUserRow(reader);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel caricamento dello user, testid {0} - userId {1}", testId, userId), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns null when no session has this id. No argument check is made, since any int can
        /// be searched for.
        /// </summary>
        public SyncTuningTest GetTest(int test_id)
        {

            try
            {

                DbDataReader reader = null;

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string query = "SELECT * FROM test_session WHERE test_id = @test_id";

                        AddParameter(command, "@test_id", DbType.Int32, test_id);

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = query;

                        command.Prepare();

                        using (reader = command.ExecuteReader())
                        {
                            return GetSingleTestRow(reader);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel caricamento del test con id {0}", test_id), ex);
                throw ex;
            }
        }

        public List<SyncTuningTest> GetTestList()
        {

            try
            {

                DbDataReader reader = null;

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        // Sessions come back with the highest test_id first, because of the
                        // descending order.
                        string query = "SELECT * FROM test_session order by test_id desc";

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = query;

                        command.Prepare();

                        using (reader = command.ExecuteReader())
                        {
                            // Resolves to the private reader overload, which builds one
                            // SyncTuningTest per row.
                            return GetTestList(reader);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel caricamento dell'elenco dei test"), ex);
                throw ex;
            }
        }

        public List<SyncTuningUser> GetUserList(int test_id)
        {

            try
            {

                DbDataReader reader = null;

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        // Returns every user of the session. An unknown test_id gives an empty
                        // list, not null.
                        string query = "SELECT * FROM users WHERE test_id = @test_id";

                        AddParameter(command, "@test_id", DbType.Int32, test_id);

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = query;

                        command.Prepare();

                        using (reader = command.ExecuteReader())
                        {
                            return GetUserList(reader);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel caricamento della lista di users con test_id {0}", test_id), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns every patients row of one user in one session. The query has no ORDER BY, so
        /// rows come in whatever order the database yields them.
        /// </summary>
        public List<SyncTuningPatient> GetPatientList(int test_id, string user_id)
        {

            try
            {

                DbDataReader reader = null;

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string query = "SELECT * FROM patients WHERE test_id = @test_id and userid = @userid";

                        AddParameter(command, "@test_id", DbType.Int32, test_id);
                        AddParameter(command, "@userid", DbType.String, user_id);

                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = query;

                        command.Prepare();

                        using (reader = command.ExecuteReader())
                        {
                            // GetList is the reader overload that builds patients; the other list
                            // builders are named after their type.
                            return GetList(reader);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel caricamento della lista di users con test_id {0}", test_id), ex);
                throw ex;
            }
        }

        #endregion



        #region UPDATE

        /// <summary>
        /// Changes a single property. It reloads the stored user by Id, copies only the named
        /// property from tuningUserRow onto that fresh copy, and writes the whole row back, so the
        /// other fields of tuningUserRow are ignored.
        /// </summary>
        public void Update(SyncTuningUser tuningUserRow, string propertyName)
        {

            if (tuningUserRow == null) { throw new ArgumentNullException(); }

            try
            {

                // GetUser rejects a null or empty Id and needs it to parse as a Guid. A failure
                // there is logged by GetUser and then logged again by the catch here.
                SyncTuningUser itemBean = this.GetUser(tuningUserRow.Id);
                // When no row has this Id, the method returns without writing anything and without
                // an error.
                bool found = (itemBean != null);

                // The connection is created before the found check, so it is made and disposed
                // even when nothing gets updated.
                using (DbConnection cnn = CreateConnection())
                {

                    if (found)
                    {

                        itemBean.SetPropertyValue(propertyName, tuningUserRow.GetPropertyValue(propertyName));

                        using (DbCommand command = cnn.CreateCommand())
                        {

                            // Unlike the other two user updates, this SET list has no
                            // tot_pazienti, so that column keeps its stored value whatever
                            // property is copied above.
                            string sql = "UPDATE users SET test_id = @test_id, userid = @userid, nome = @nome, cognome = @cognome, cf = @cf,  backend_ip_address = @backend_ip_address, backend_db_name = @backend_db_name, backend_port_number = @backend_port_number,  date_start = @date_start, date_end = @date_end WHERE id = @id";

                            // generateId false binds @id from itemBean.Id, so the WHERE clause
                            // targets the row that was just loaded.
                            AddParameters(command, itemBean, false);

                            command.CommandText = sql;
                            command.CommandType = CommandType.Text;
                            command.Prepare();

                            // Anything other than one affected row raises an exception, for
                            // example when the row was deleted between the read and the write.
                            if (command.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("Errore nell'aggiornamento della riga");
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nell'aggiornamento della riga con id {0}", tuningUserRow.Id.ToString()), ex);
                throw ex;
            }
        }

        /// <summary>
        /// The same read-modify-write as the single-property Update, except that the row is found
        /// by test_id and userid, and the new value is passed in directly instead of taken from
        /// another bean.
        /// </summary>
        public void UpdateUser(int test_id, string userId, string propertyName, object propertyValue)
        {

            // A null value is refused, so this method cannot set a column to NULL, and an empty
            // propertyName is refused too. userId is checked later by GetUser, whose exception is
            // logged both there and here.
            if (propertyValue == null || String.IsNullOrEmpty(propertyName)) { throw new ArgumentNullException(); }

            try
            {

                SyncTuningUser itemBean = this.GetUser(test_id, userId);
                // Not found means nothing is written and no error is raised.
                bool found = (itemBean != null);

                using (DbConnection cnn = CreateConnection())
                {

                    if (found)
                    {

                        itemBean.SetPropertyValue(propertyName, propertyValue);

                        using (DbCommand command = cnn.CreateCommand())
                        {

                            // This SET list includes tot_pazienti, so a change to the patient
                            // total made through this method is persisted.
                            string sql = "UPDATE users SET test_id = @test_id, userid = @userid, nome = @nome, cognome = @cognome, cf = @cf,  backend_ip_address = @backend_ip_address, backend_db_name = @backend_db_name, backend_port_number = @backend_port_number, tot_pazienti = @tot_pazienti,  date_start = @date_start, date_end = @date_end WHERE id = @id";

                            AddParameters(command, itemBean, false);

                            command.CommandText = sql;
                            command.CommandType = CommandType.Text;
                            command.Prepare();

                            if (command.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("Errore nell'aggiornamento della riga");
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nell'aggiornamento della riga di test con id {0}", test_id), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Writes only date_end. The row is matched by test_id and userid without loading it first,
        /// so no other column is touched.
        /// </summary>
        public void UpdateUser_Date_end(int test_id, string userId, DateTime data_end)
        {

            try
            {

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string sql = "UPDATE users SET  date_end = @date_end WHERE test_id = @test_id and userid = @userid";

                        AddParameter(command, "@test_id", DbType.Int32, test_id);
                        AddParameter(command, "@userid", DbType.String, userId);
                        AddParameter(command, "@date_end", DbType.DateTime, data_end);

                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;
                        command.Prepare();

                        // The statement must change exactly one row. If the pair matches none, or
                        // more than one, an exception is thrown, logged and rethrown.
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Errore nell'aggiornamento della riga");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nell'aggiornamento della riga di test con id {0}", test_id), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Writes every column of tuningUserRow over the row with the same Id, without reading it
        /// first. The Id must already exist and must parse as a Guid.
        /// </summary>
        public void Update(SyncTuningUser tuningUserRow)
        {

            // Checking Id here makes an empty key fail as ArgumentNullException before any
            // connection is made.
            if (tuningUserRow == null || String.IsNullOrEmpty(tuningUserRow.Id)) { throw new ArgumentNullException(); }

            try
            {

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string sql = "UPDATE users SET test_id = @test_id, userid = @userid, nome = @nome, cognome = @cognome, cf = @cf,  backend_ip_address = @backend_ip_address, backend_db_name = @backend_db_name, backend_port_number = @backend_port_number, tot_pazienti = @tot_pazienti,  date_start = @date_start, date_end = @date_end WHERE id = @id";

                        // generateId false parses tuningUserRow.Id into the @id Guid that the
                        // WHERE clause uses.
                        AddParameters(command, tuningUserRow, false);

                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;
                        command.Prepare();

                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Errore nell'aggiornamento della riga");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nell'aggiornamento della riga con id {0}", tuningUserRow.Id.ToString()), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Only date_start and date_end are written. total_users, concurrent_threads and
        /// ip_postazione_test stay as they are stored in the table, whatever the bean holds.
        /// </summary>
        public SyncTuningTest Update(SyncTuningTest tuningTestRow)
        {

            if (tuningTestRow == null) { throw new ArgumentNullException(); }

            try
            {

                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand command = cnn.CreateCommand())
                    {

                        string sql = "UPDATE test_session SET date_start = @date_start, date_end = @date_end WHERE test_id = @test_id";

                        // generateId false adds @test_id from tuningTestRow.Id, which the WHERE
                        // clause needs.
                        AddParameters(command, tuningTestRow, false);

                        command.CommandText = sql;
                        command.CommandType = CommandType.Text;
                        command.Prepare();

                        // The object that was passed in is returned when exactly one row changed.
                        if (command.ExecuteNonQuery() == 1)
                        {
                            return tuningTestRow;
                        }
                        else
                        {
                            throw new Exception("Errore nel salvataggio della sessione di test");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nel push della sessione di test con id {0}", tuningTestRow.Id.ToString()), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Loads the session, sets one property on the loaded copy, and writes all five data
        /// columns back, so only the named property differs from what was stored.
        /// </summary>
        public void UpdateTest(int test_id, string propertyName, object propertyValue)
        {

            if (propertyValue == null || String.IsNullOrEmpty(propertyName)) { throw new ArgumentNullException(); }

            try
            {

                // GetTest returns null for an unknown id; in that case nothing is written and no
                // error is raised.
                SyncTuningTest itemBean = this.GetTest(test_id);
                bool found = (itemBean != null);

                using (DbConnection cnn = CreateConnection())
                {

                    if (found)
                    {

                        itemBean.SetPropertyValue(propertyName, propertyValue);

                        using (DbCommand command = cnn.CreateCommand())
                        {

                            string sql = "UPDATE test_session SET date_start = @date_start, date_end = @date_end, total_users = @total_users, concurrent_threads = @concurrent_threads, ip_postazione_test = @ip_postazione_test WHERE test_id = @test_id";

                            AddParameters(command, itemBean, false);

                            command.CommandText = sql;
                            command.CommandType = CommandType.Text;
                            command.Prepare();

                            if (command.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("Errore nell'aggiornamento della riga");
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(String.Format("Errore nell'aggiornamento della riga di test con id {0}", test_id), ex);
                throw ex;
            }
        }

        #endregion



        #region GetBeansFromReader

        /// <summary>
        /// Builds one user for each remaining row of the reader. With no rows, the result is an
        /// empty list, never null.
        /// </summary>
        private List<SyncTuningUser> GetUserList(DbDataReader reader)
        {
            try
            {

                List<SyncTuningUser> result = new List<SyncTuningUser>();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        SyncTuningUser row = NewUserRow(reader);

                        result.Add(row);
                    }


                }

                return result;

            }
            catch (Exception ex)
            {
                // The catch only rethrows; logging happens in the public method that called this
                // one.
                throw ex;
            }
        }

        /// <summary>
        /// Same pattern for sessions: one SyncTuningTest per row, in the order the query delivered
        /// them.
        /// </summary>
        private List<SyncTuningTest> GetTestList(DbDataReader reader)
        {
            try
            {

                List<SyncTuningTest> result = new List<SyncTuningTest>();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        SyncTuningTest row = NewTestRow(reader);

                        result.Add(row);
                    }


                }

                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Same pattern for patients. An empty reader yields an empty list.
        /// </summary>
        private List<SyncTuningPatient> GetList(DbDataReader reader)
        {
            try
            {

                List<SyncTuningPatient> result = new List<SyncTuningPatient>();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        SyncTuningPatient row = NewPatientRow(reader);

                        result.Add(row);
                    }


                }

                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Reads at most one row. HasRows and the first Read must both succeed, otherwise null is
        /// returned; any further rows are left unread.
        /// </summary>
        private SyncTuningUser GetSingleUserRow(DbDataReader reader)
        {
            try
            {

                SyncTuningUser result = null;

                if (reader.HasRows && reader.Read()) { result = NewUserRow(reader); }

                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Same single-row rule for sessions: null when the reader is empty, and the first row only
        /// otherwise.
        /// </summary>
        private SyncTuningTest GetSingleTestRow(DbDataReader reader)
        {
            try
            {

                SyncTuningTest result = null;

                if (reader.HasRows && reader.Read()) { result = NewTestRow(reader); }

                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Maps the current reader row to a SyncTuningUser. The caller must already have moved the
        /// reader onto a row with Read.
        /// </summary>
        private SyncTuningUser NewUserRow(DbDataReader reader)
        {
            try
            {

                if (reader["id"] == null) { throw new DataException("Errore nel DB: id della users non può essere nullo"); }

                SyncTuningUser itemBean = new SyncTuningUser();


                // The id column is read as a Guid and stored in its string form, which
                // GetUser(string) and the update methods parse back with new Guid.
                Guid _id = (Guid)reader["id"];
                itemBean.Id = _id.ToString();

                // test_id and tot_pazienti are cast straight to int, so a DBNull in either column
                // throws InvalidCastException, which reaches the public caller's catch.
                itemBean.Test_id = (int)reader["test_id"];

                itemBean.Userid = reader["userid"] is DBNull ? null : (string)reader["userid"];
                itemBean.Nome = reader["nome"] is DBNull ? null : (string)reader["nome"];
                // A NULL surname becomes an empty string, while the other nullable text columns
                // become null.
                itemBean.Cognome = reader["cognome"] is DBNull ? string.Empty : (string)reader["cognome"];
                itemBean.Cf = reader["cf"] is DBNull ? null : (string)reader["cf"];

                itemBean.Backend_ip_address = reader["backend_ip_address"] is DBNull ? null : (string)reader["backend_ip_address"];
                itemBean.Backend_db_name = reader["backend_db_name"] is DBNull ? null : (string)reader["backend_db_name"];
                // The port is held as text, which matches the DbType.String binding in
                // AddParameters.
                itemBean.Backend_port_number = reader["backend_port_number"] is DBNull ? null : (string)reader["backend_port_number"];

                itemBean.TotPazienti = (int)reader["tot_pazienti"];

                // Nullable dates: DBNull maps to null; otherwise Convert.ToDateTime takes the
                // value the provider returned.
                if (reader["date_start"] is DBNull) { itemBean.DateStart = null; }
                else { itemBean.DateStart = Convert.ToDateTime(reader["date_start"]); }

                if (reader["date_end"] is DBNull) { itemBean.DateEnd = null; }
                else { itemBean.DateEnd = Convert.ToDateTime(reader["date_end"]); }

                return itemBean;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Maps a test_session row. total_users and concurrent_threads are cast directly to int, so
        /// they must not be NULL.
        /// </summary>
        private SyncTuningTest NewTestRow(DbDataReader reader)
        {
            try
            {

                SyncTuningTest itemBean = new SyncTuningTest();

                // test_id becomes the bean's Id, which AddParameters binds back to @test_id for
                // updates.
                itemBean.Id = (int)reader["test_id"];

                if (reader["date_start"] is DBNull) { itemBean.DateStart = null; }
                else { itemBean.DateStart = Convert.ToDateTime(reader["date_start"]); }

                if (reader["date_end"] is DBNull) { itemBean.DateEnd = null; }
                else { itemBean.DateEnd = Convert.ToDateTime(reader["date_end"]); }

                itemBean.TotalUsers = (int)reader["total_users"];

                itemBean.ConcurrentThreads = (int)reader["concurrent_threads"];

                itemBean.IpPostazioneTest = reader["ip_postazione_test"] is DBNull ? null : (string)reader["ip_postazione_test"];

                return itemBean;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a patient with an object initializer. The four timing columns are cast to int and
        /// so must be non-NULL.
        /// </summary>
        private SyncTuningPatient NewPatientRow(DbDataReader reader)
        {
            try
            {

                if (reader["id"] == null) { throw new DataException("Errore nel DB: id della users non può essere nullo"); }

                // A NULL message becomes an empty string only in the bean. In the table, a NULL
                // message matches neither message = '' nor message != '', so such rows are left
                // out of every filtered statistic below.
                SyncTuningPatient itemBean = new SyncTuningPatient()
                {
                    Id = ((Guid)reader["id"]).ToString(),
                    Test_id = (int)reader["test_id"],
                    Userid = reader["userid"] is DBNull ? null : (string)reader["userid"],
                    Patientid = reader["patientid"] is DBNull ? null : (string)reader["patientid"],
                    Nome = reader["nome"] is DBNull ? null : (string)reader["nome"],
                    Cognome = reader["cognome"] is DBNull ? null : (string)reader["cognome"],
                    Cf = reader["cf"] is DBNull ? null : (string)reader["cf"],
                    Get_token_db_time = (int)reader["get_token_db_time"],
                    Get_patient_db_time = (int)reader["get_patient_db_time"],
                    Get_token_service_time = (int)reader["get_token_service_time"],
                    Get_patient_service_time = (int)reader["get_patient_service_time"],
                    Message = reader["message"] is DBNull ? string.Empty : (string)reader["message"]
                };

                return itemBean;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion


        #region ADD Parameters

        private void AddParameters(DbCommand command, SyncTuningTest tuningTestRow, bool generateId)
        {

            if (tuningTestRow == null || command == null) { throw new ArgumentNullException(); }

            if (!generateId)
            {
                AddParameter(command, "@test_id", DbType.Int32, tuningTestRow.Id);
            }

            AddParameter(command, "@date_start", DbType.DateTime, tuningTestRow.DateStart);
            AddParameter(command, "@date_end", DbType.DateTime, tuningTestRow.DateEnd);
            AddParameter(command, "@total_users", DbType.Int32, tuningTestRow.TotalUsers);
            AddParameter(command, "@concurrent_threads", DbType.Int32, tuningTestRow.ConcurrentThreads);
            AddParameter(command, "@ip_postazione_test", DbType.String, tuningTestRow.IpPostazioneTest);
        }

        private void AddParameters(DbCommand command, SyncTuningUser tuningUserRow, bool generateId)
        {

            if (tuningUserRow == null || command == null) { throw new ArgumentNullException(); }

            // IdMwUser.GetIdMw runs only when Userid is set, before any parameter is added, and an
            // exception from it stops the insert or update.
            if (tuningUserRow.Userid != null) { IdMwUser.GetIdMw(tuningUserRow.Userid); }

            // For inserts, a new Guid is generated on each call, so inserting the same bean twice
            // creates two rows with different ids. For updates, the bean's Id must be a valid Guid
            // string, or new Guid throws FormatException.
            Guid id = (generateId) ? Guid.NewGuid() : new Guid(tuningUserRow.Id);

            AddParameter(command, "@id", DbType.Guid, id);
            AddParameter(command, "@test_id", DbType.Int32, tuningUserRow.Test_id);
            AddParameter(command, "@userid", DbType.String, tuningUserRow.Userid);
            AddParameter(command, "@nome", DbType.String, tuningUserRow.Nome);
            AddParameter(command, "@cognome", DbType.String, tuningUserRow.Cognome);
            AddParameter(command, "@cf", DbType.String, tuningUserRow.Cf);
            AddParameter(command, "@backend_ip_address", DbType.String, tuningUserRow.Backend_ip_address);
            AddParameter(command, "@backend_db_name", DbType.String, tuningUserRow.Backend_db_name);
            AddParameter(command, "@backend_port_number", DbType.String, tuningUserRow.Backend_port_number);
            AddParameter(command, "@tot_pazienti", DbType.Int32, tuningUserRow.TotPazienti);
            AddParameter(command, "@date_start", DbType.DateTime, tuningUserRow.DateStart);
            AddParameter(command, "@date_end", DbType.DateTime, tuningUserRow.DateEnd);
        }

        private void AddParameters(DbCommand command, SyncTuningPatient tuningPatientRow, bool generateId)
        {

            if (tuningPatientRow == null || command == null) { throw new ArgumentNullException(); }

            // Same id rule as for users: a fresh Guid on insert, and the bean's parsed Id
            // otherwise.
            Guid id = (generateId) ? Guid.NewGuid() : new Guid(tuningPatientRow.Id);

            AddParameter(command, "@id", DbType.Guid, id);
            AddParameter(command, "@test_id", DbType.Int32, tuningPatientRow.Test_id);
            AddParameter(command, "@userid", DbType.String, tuningPatientRow.Userid);
            AddParameter(command, "@patientid", DbType.String, tuningPatientRow.Patientid);
            AddParameter(command, "@nome", DbType.String, tuningPatientRow.Nome);
            AddParameter(command, "@cognome", DbType.String, tuningPatientRow.Cognome);
            AddParameter(command, "@cf", DbType.String, tuningPatientRow.Cf);
            AddParameter(command, "@get_token_db_time", DbType.Int32, tuningPatientRow.Get_token_db_time);
            AddParameter(command, "@get_patient_db_time", DbType.Int32, tuningPatientRow.Get_patient_db_time);
            AddParameter(command, "@get_token_service_time", DbType.Int32, tuningPatientRow.Get_token_service_time);
            AddParameter(command, "@get_patient_service_time", DbType.Int32, tuningPatientRow.Get_patient_service_time);
            AddParameter(command, "@message", DbType.String, tuningPatientRow.Message);
        }

        #endregion


        #region STATISTICHE

        /// <summary>
        /// Fills eight outputs with the minimum and maximum token and patient timings, measured at
        /// service and at database level, over one user's successful requests in one session. The
        /// statistics methods have no try/catch, so errors propagate without being logged.
        /// </summary>
        public void GetTimeTestSession(int test_id, string user_id, out int min_tk_srv_time, out int max_tk_srv_time, out int min_tk_db_time, out int max_tk_db_time, out int min_pt_srv_time, out int max_pt_srv_time, out int min_pt_db_time, out int max_pt_db_time)
        {

            // Every output starts at zero, so each early return leaves defined values.
            min_tk_srv_time = 0; max_tk_srv_time = 0; min_tk_db_time = 0; max_tk_db_time = 0; min_pt_srv_time = 0; max_pt_srv_time = 0; min_pt_db_time = 0; max_pt_db_time = 0;

            DbDataReader reader = null;

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {

                    // Only rows with a non-zero token service time and an empty message count. For
                    // example, rows with token service times 120, 80 and 0 give a min of 80 and a
                    // max of 120, because the 0 row is dropped.
                    string query = "select " +
                        " min(get_token_service_time) min_token_service_time, max(get_token_service_time) max_token_service_time, " +
                        " min(get_token_db_time) min_token_db_time, max(get_token_db_time) max_token_db_time, " +
                        " min(get_patient_service_time) min_patient_service_time, max(get_patient_service_time) max_patient_service_time, " +
                        " min(get_patient_db_time) min_patient_db_time, max(get_patient_db_time) max_patient_db_time " +
                        " from patients " +
                        " where test_id = @test_id " +
                        " and " +
                        "  userid = @user_id " +
                        " and " +
                        "  get_token_service_time != 0 and message = '' ";


                    AddParameter(command, "@test_id", DbType.Int32, test_id);
                    AddParameter(command, "@user_id", DbType.String, user_id);

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = query;

                    command.Prepare();

                    using (reader = command.ExecuteReader())
                    {

                        // An aggregate query without GROUP BY returns one row even when nothing
                        // matches, with every min and max NULL. The DBNull check on the first
                        // column is therefore what detects the empty case and keeps the zeros.
                        if (reader.HasRows)
                        {
                            if (!reader.Read() || reader["min_token_service_time"] is DBNull) { return; }
                            // min and max keep the column type, and these casts expect the timing
                            // columns to be 32-bit integers.
                            min_tk_srv_time = (int)reader["min_token_service_time"];
                            max_tk_srv_time = (int)reader["max_token_service_time"];
                            min_tk_db_time = (int)reader["min_token_db_time"];
                            max_tk_db_time = (int)reader["max_token_db_time"];
                            min_pt_srv_time = (int)reader["min_patient_service_time"];
                            max_pt_srv_time = (int)reader["max_patient_service_time"];
                            min_pt_db_time = (int)reader["min_patient_db_time"];
                            max_pt_db_time = (int)reader["max_patient_db_time"];
                        }

                        return;
                    }

                }
            }
        }

        /// <summary>
        /// Averages the same four timings over the same filtered rows as the min and max query,
        /// truncating each average to a whole number.
        /// </summary>
        public void GetAvgTimeTestSession(int test_id, string user_id, out int avg_tk_srv_time, out int avg_tk_db_time, out int avg_pt_srv_time, out int avg_pt_db_time)
        {

            avg_tk_srv_time = 0; avg_tk_db_time = 0; avg_pt_srv_time = 0; avg_pt_db_time = 0;

            DbDataReader reader = null;

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {

                    // Uses the same filter as the min and max query, so both methods describe the
                    // same set of rows.
                    string query = "select " +
                        " avg(get_token_service_time) avg_token_srv_time, " +
                        " avg(get_token_db_time) avg_token_db_time, " +
                        " avg(get_patient_service_time) avg_patient_srv_time, " +
                        " avg(get_patient_db_time) avg_patient_db_time " +
                        " from patients " +
                        " where test_id = @test_id " +
                        " and " +
                        "  userid = @user_id " +
                        " and " +
                        "  get_token_service_time != 0 and message = '' ";


                    AddParameter(command, "@test_id", DbType.Int32, test_id);
                    AddParameter(command, "@user_id", DbType.String, user_id);

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = query;

                    command.Prepare();

                    using (reader = command.ExecuteReader())
                    {

                        if (reader.HasRows)
                        {
                            // AVG over no rows is NULL while the single result row still exists,
                            // so the DBNull test is the empty-set check.
                            if (!reader.Read() || reader["avg_token_srv_time"] is DBNull) { return; }
                            // The average is unboxed as a decimal and then truncated toward zero.
                            // For example, 100 and 105 average to 102.5, which gives 102.
                            avg_tk_srv_time = (int)(decimal)(reader["avg_token_srv_time"]);
                            avg_tk_db_time = (int)(decimal)(reader["avg_token_db_time"]);
                            avg_pt_srv_time = (int)(decimal)(reader["avg_patient_srv_time"]);
                            avg_pt_db_time = (int)(decimal)(reader["avg_patient_db_time"]);
                        }

                        return;
                    }

                }
            }
        }

        /// <summary>
        /// Reports how long the user's run lasted, as the text of date_end minus date_start
        /// computed by the database.
        /// </summary>
        public void GetTotalTimeForUserInTestSession(int test_id, string user_id, out string totalTime)
        {

            totalTime = String.Empty;

            DbDataReader reader = null;

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {

                    string query = "select" +
                        " date_end-date_start tot " +
                        " from users " +
                        " where test_id = @test_id " +
                        " and " +
                        "  userid = @user_id ";


                    AddParameter(command, "@test_id", DbType.Int32, test_id);
                    AddParameter(command, "@user_id", DbType.String, user_id);

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = query;

                    command.Prepare();

                    using (reader = command.ExecuteReader())
                    {

                        if (reader.HasRows)
                        {
                            // Only the first matching users row is read. If date_end or date_start
                            // is NULL, the difference is NULL, and DBNull's ToString gives an
                            // empty string.
                            reader.Read();
                            totalTime = reader["tot"].ToString();
                        }

                        return;
                    }

                }
            }
        }

        /// <summary>
        /// Adds up the token and patient service times over all of one user's rows in the session.
        /// Errors are included, because this query has no message filter.
        /// </summary>
        public void GetSumOfTimeForUserInTestSession(int test_id, string user_id, out Int64 totalTime)
        {

            totalTime = 0;

            DbDataReader reader = null;

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {

                    // If no row matches, both sums are NULL and so is their total. For example,
                    // token times 100 and 200 plus patient times 300 and 400 give 1000.
                    string query = "select" +
                        " sum(get_token_service_time) + sum(get_patient_service_time) tot " +
                        " from patients " +
                        " where test_id = @test_id " +
                        " and " +
                        "  userid = @user_id ";


                    AddParameter(command, "@test_id", DbType.Int32, test_id);
                    AddParameter(command, "@user_id", DbType.String, user_id);

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = query;

                    command.Prepare();

                    using (reader = command.ExecuteReader())
                    {

                        if (reader.HasRows)
                        {
                            // A failed Read or a NULL total both leave totalTime at 0.
                            if (!reader.Read() || reader["tot"] is DBNull) { return; }
                            // The total is unboxed as Int64, so the database must return the sum
                            // as a 64-bit integer; any other boxed type throws
                            // InvalidCastException here.
                            totalTime = (Int64)reader["tot"];
                        }

                        return;
                    }

                }
            }
        }

        /// <summary>
        /// For each request, subtracts database time from service time, then reports the smallest
        /// and largest of those gaps for tokens and for patients. It uses the same successful rows
        /// as the other statistics.
        /// </summary>
        public void GetDiffTimeTestSession(int test_id, string user_id, out int min_diff_tk_time, out int max_diff_tk_time, out int min_diff_pt_time, out int max_diff_pt_time)
        {

            min_diff_tk_time = 0; max_diff_tk_time = 0; min_diff_pt_time = 0; max_diff_pt_time = 0;

            DbDataReader reader = null;

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {

                    // For example, a row with token service time 150 and token db time 40
                    // contributes a gap of 110. A gap is negative when the db time is the larger
                    // of the two.
                    string query = "select " +
                        " min(get_token_service_time-get_token_db_time) min_diff_token_time, max(get_token_service_time-get_token_db_time) max_diff_token_time, " +
                        " min(get_patient_service_time-get_patient_db_time) min_diff_patient_time, max(get_patient_service_time-get_patient_db_time) max_diff_patient_time " +
                        " from patients " +
                        " where test_id = @test_id " +
                        " and " +
                        "  userid = @user_id " +
                        " and " +
                        "  get_token_service_time != 0 and message = '' ";


                    AddParameter(command, "@test_id", DbType.Int32, test_id);
                    AddParameter(command, "@user_id", DbType.String, user_id);

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = query;

                    command.Prepare();

                    using (reader = command.ExecuteReader())
                    {

                        if (reader.HasRows)
                        {
                            // As with the min and max query, one all-NULL row means nothing
                            // matched, and the zeros are kept.
                            if (!reader.Read() || reader["min_diff_token_time"] is DBNull) { return; }
                            min_diff_tk_time = (int)reader["min_diff_token_time"];
                            max_diff_tk_time = (int)reader["max_diff_token_time"];
                            min_diff_pt_time = (int)reader["min_diff_patient_time"];
                            max_diff_pt_time = (int)reader["max_diff_patient_time"];
                        }

                        return;
                    }

                }
            }
        }

        /// <summary>
        /// Groups one user's failed requests by message text and returns each distinct message with
        /// the number of times it occurred. An empty list means no non-empty messages were
        /// recorded.
        /// </summary>
        public List<Tuple<string, int>> GetErrorsTestSession(int test_id, string user_id)
        {

            List<Tuple<string, int>> result = new List<Tuple<string, int>>();

            DbDataReader reader = null;

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand command = cnn.CreateCommand())
                {

                    // Rows with an empty message are left out. A NULL message also fails the != ''
                    // test, so those rows are not counted either.
                    string query = "select message, count(*) tot " +
                        " from patients " +
                        " where test_id = @test_id " +
                        " and " +
                        "  userid = @user_id " +
                        " and " +
                        "  message != '' " +
                        " group by message";


                    AddParameter(command, "@test_id", DbType.Int32, test_id);
                    AddParameter(command, "@user_id", DbType.String, user_id);

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = query;

                    command.Prepare();

                    using (reader = command.ExecuteReader())
                    {

                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // The count is read through ToString and int.Parse, which accepts
                                // it whatever integer type the provider boxes; a direct cast to
                                // int would throw for a 64-bit value.
                                result.Add(new Tuple<string, int>(reader["message"].ToString(), int.Parse(reader["tot"].ToString())));
                            }
                        }
                    }

                }
            }

            // The list is returned even when the reader had no rows, so callers get an empty list
            // rather than null.
            return result;
        }

        #endregion

    }
}
