/*
 * Stores one data text per user, patient and type in app_millebook_patients, together with a hash
 * of that text and the time it was sent. Each method opens and disposes its own connection through
 * the inherited CreateConnection, so on PostgreSQL the quadro setup runs before every query.
 * StoreData chooses between Insert and Update by looking up the stored hash first. The two read
 * methods log errors and return an empty string. Insert, Update and Delete throw when the affected
 * row count is not what they expect.
 */
using log4net;
using MilleBridge.DBModel;
using System;
using System.Data;
using System.Data.Common;
using Utility;

namespace MilleBridge
{
    public class MilleBookDao : BaseDao, IDisposable
    {
        /// <summary>
        /// One static log4net logger shared by all instances, used only by the read methods to
        /// record swallowed exceptions.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger("MilleHealthBook", "MilleHealthBook");
        private DBConnectionParams _cnn_parameter;

        public MilleBookDao(DBConnectionParams cnn_parameters) : base(cnn_parameters)
        {
            _cnn_parameter = cnn_parameters;
        }

        /// <summary>
        /// Does nothing: no connection is kept between calls, because each method disposes the one
        /// it opens.
        /// </summary>
        public void Dispose()
        { }

        /// <summary>
        /// Returns the stored hash for this user, patient and type. No row, a NULL column or any
        /// exception gives an empty string. Exceptions are logged and not rethrown.
        /// </summary>
        public string GetPatientMD5Data(string userId, string patientId, string type)
        {
            string ret = string.Empty;
            try
            {
                using (DbConnection connection = this.CreateConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        string sql = "SELECT patient_data_md5 FROM app_millebook_patients WHERE userid = @userid and patientid = @patientid and type = @type";
                        BaseDao.AddParameter(command, "@userid", DbType.String, userId);
                        BaseDao.AddParameter(command, "@patientid", DbType.String, patientId);
                        BaseDao.AddParameter(command, "@type", DbType.String, type);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        object exe = command.ExecuteScalar();
                        // ExecuteScalar returns null when no row matches, and ret then stays
                        // empty.
                        if (exe != null)
                            ret = Convert.ToString(exe);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same lookup as GetPatientMD5Data, but it returns the stored data text. It also returns
        /// an empty string when no row matches or on a logged error.
        /// </summary>
        public string GetPatientData(string userId, string patientId, string type)
        {
            string ret = string.Empty;
            try
            {
                using (DbConnection connection = this.CreateConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        string sql = "SELECT patient_data FROM app_millebook_patients WHERE userid = @userid and patientid = @patientid and type = @type";
                        BaseDao.AddParameter(command, "@userid", DbType.String, userId);
                        BaseDao.AddParameter(command, "@patientid", DbType.String, patientId);
                        BaseDao.AddParameter(command, "@type", DbType.String, type);
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        command.Prepare();
                        object exe = command.ExecuteScalar();
                        if (exe != null)
                            ret = Convert.ToString(exe);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return ret;
        }

        /// <summary>
        /// Any empty hash result leads to Insert. That includes no row, a NULL hash and a read
        /// error that was only logged. A non-empty hash leads to Update. The lookup and the write
        /// run on separate connections.
        /// </summary>
        public void StoreData(string userId, string patientId, string data, string type)
        {
            if (string.IsNullOrEmpty(GetPatientMD5Data(userId, patientId, type)))
            {
                this.Insert(userId, patientId, data, type);
            }
            else
            {
                this.Update(userId, patientId, data, type);
            }
        }

        /// <summary>
        /// Stores the data, a hash computed from it and the current local time as date_send. Throws
        /// unless exactly one row was inserted. Database errors propagate to the caller.
        /// </summary>
        public void Insert(string userId, string patientId, string data, string type)
        {
            using (DbConnection connection = this.CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    string sql = "INSERT INTO app_millebook_patients (userid,  patientid, type, patient_data_md5,  patient_data,  date_send ) " +
                                    "VALUES (@userid, @patientid, @type, @patient_data_md5, @patient_data, @date_send)";
                    BaseDao.AddParameter(command, "@userid", DbType.String, userId);
                    BaseDao.AddParameter(command, "@patientid", DbType.String, patientId);
                    BaseDao.AddParameter(command, "@type", DbType.String, type);
                    BaseDao.AddParameter(command, "@patient_data", DbType.String, data);
                    // The hash is recomputed from data on every write, so it always matches the
                    // text written in the same statement.
                    BaseDao.AddParameter(command, "@patient_data_md5", DbType.String, GenericUtils.GetMD5HashFromString(data));
                    BaseDao.AddParameter(command, "@date_send", DbType.DateTime, DateTime.Now);
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.Prepare();
                    int n = command.ExecuteNonQuery();
                    if (n != 1)
                    {
                        throw new Exception("Errore nel salvataggio in app_millebook_patients");
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the data, its hash and date_send for the row with this user, patient and type.
        /// Throws when the number of changed rows is not exactly one, which covers both no match
        /// and several matches.
        /// </summary>
        public void Update(string userId, string patientId, string data, string type)
        {
            using (DbConnection connection = this.CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    string sql = "UPDATE app_millebook_patients " +
                         "SET patient_data = @patient_data, " +
                         "patient_data_md5 = @patient_data_md5, " +
                         "date_send = @date_send " +
                         "WHERE userid = @userid and patientid = @patientid and type = @type";

                    BaseDao.AddParameter(command, "@userid", DbType.String, userId);
                    BaseDao.AddParameter(command, "@patientid", DbType.String, patientId);
                    BaseDao.AddParameter(command, "@type", DbType.String, type);
                    BaseDao.AddParameter(command, "@patient_data", DbType.String, data);
                    BaseDao.AddParameter(command, "@patient_data_md5", DbType.String, GenericUtils.GetMD5HashFromString(data));
                    BaseDao.AddParameter(command, "@date_send", DbType.DateTime, DateTime.Now);
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.Prepare();
                    int n = command.ExecuteNonQuery();
                    if (n != 1)
                    {
                        throw new Exception("Errore nell'aggiornamento in app_millebook_patients");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the rows for every type of this user and patient. It throws when no row was
        /// removed, but that check happens after the delete has already run.
        /// </summary>
        public void Delete(string userId, string patientId)
        {
            using (DbConnection connection = this.CreateConnection())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    string sql = "DELETE FROM app_millebook_patients WHERE userid = @userid and patientid = @patientid";
                    BaseDao.AddParameter(command, "@userid", DbType.String, userId);
                    BaseDao.AddParameter(command, "@patientid", DbType.String, patientId);
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.Prepare();
                    int n = command.ExecuteNonQuery();
                    // The delete has already run before this check, so it cannot undo the removal
                    // of any rows.
                    if (n < 1)
                    {
                        throw new Exception("Errore nella cancella della riga da app_millebook_patients");
                    }
                }
            }
        }
    }
}
