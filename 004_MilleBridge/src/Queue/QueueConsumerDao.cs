/*
 * Stores and reads consumer queue records in the app_queue_c table. It also keeps a
 * response_history table of responses linked to those records by parent id, and creates the
 * database schema on demand. CheckDb drops an outdated app_queue, then creates each missing table
 * and index; the other methods assume those tables exist. Create and Update map a QueueEntry onto
 * one row and store its Blob as line-broken Base64, which the shared reader RetrieveEntry decodes
 * back. The list, count and delete methods build their WHERE clauses as text through
 * CreateSQLFilter and CreateOrderByClause, and each method opens and disposes its own connection
 * and command.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using Beans.Interface;
using System.Collections;
using Utility;
using Beans.Commons;
using Beans;

namespace MilleBridge.Queue
{

    /// <summary>
    /// Classe per la gestione della coda dei consumer
    /// </summary>
    public class QueueConsumerDao : BaseDao, IQueueConsumerDao, IDisposable
    {
        /// <summary>
        /// Script per la creazione della tabella della coda
        /// </summary>
        private const String SQL_CREATE = "CREATE TABLE \"public\".\"app_queue_c\" (\"q_data\" text,\"q_response\" text,\"q_mail_address\" varchar(50),\"p_mobile_number\" varchar(50),\"q_status\" varchar(1) DEFAULT 'N',\"date_upd\" timestamp(6),\"id\" varchar(50),\"q_cerificate_name\" varchar(200),\"q_blob\" text,\"date_send\" timestamp(6),\"q_protocol\" varchar(100),\"q_type\" varchar(1),\"q_subtype\" varchar(1),\"q_userid\" varchar(14),\"q_prescriptionid\" varchar(50),\"date_ins\" timestamp(6),\"q_project_name\" varchar(50),\"q_data_send\" text)";
        /// <summary>
        /// History rows point at their app_queue_c row through parent, which holds the entry id as
        /// text. No foreign key links them, so the Delete overloads remove orphaned history rows
        /// themselves.
        /// </summary>
        private const String SQL_CREATE_RESPONSE_HISTORY = "CREATE TABLE \"public\".\"response_history\" (\"parent\" varchar(50),\"q_response\" text,\"q_status\" varchar(1) DEFAULT 'N',\"date_upd\"  timestamp(6) NOT NULL DEFAULT now_ts(),\"id\" varchar(50))";
        /// <summary>
        /// Schema for app_queue. CheckDb uses it both when the table is missing and after
        /// app_queue_drop has removed the older layout; nothing else in this class reads or writes
        /// app_queue.
        /// </summary>
        private string script_CREATE_APP_QUEUE = "CREATE TABLE \"public\".\"app_queue\" (\"id\" uuid NOT NULL PRIMARY KEY, \"data_ext\" text NOT NULL, \"data_int\" text NOT NULL, \"print_buffer\" text, \"patient_id\" text NOT NULL, \"prescription_id\" text NOT NULL, \"status\" Integer NOT NULL DEFAULT 0, \"iup\" text, \"nre\" text, \"note\" text, \"dataset_version\" text, \"project_name\" text, \"date_upd\" timestamp, \"time_last\" timestamp, \"concessossn\" text, \"titolarecf\" text, \"titolarenome\" text, \"printed\" Boolean, \"printed_by_sender\" Boolean, \"sender_id\" text NOT NULL, \"receiver_id\" text NOT NULL, \"info\" text )";
        /// <summary>
        /// Schema for sync_queue, where direction defaults to 'S' and status to 'N';
        /// sync_queue_patientid_ndx adds a unique index on top of it.
        /// </summary>
        private string script_create_sync_queue = "CREATE TABLE \"public\".\"sync_queue\" (\"id\" uuid NOT NULL PRIMARY KEY, \"date_upd\" timestamp(6) DEFAULT now_ts(), \"time_last\" timestamp(6) DEFAULT now_ts(), \"user_id\" text NOT NULL, \"patient_id\" text, \"direction\"  varchar(1) DEFAULT 'S'::character varying, \"buffer\" text, \t\"type\"  varchar(1) NOT NULL,\"sub_type\"  varchar(1), \"status\"  varchar(1) DEFAULT 'N'::character varying)";
        /// <summary>
        /// The primary key spans patientid, userid and type, so the table holds one row per
        /// combination of the three.
        /// </summary>
        private string script_create_app_millebook_patients = "CREATE TABLE app_millebook_patients ( \tuserid character varying(7),  \tpatientid character varying(22) NOT NULL, \ttype character varying(1), \tdate_send  timestamp without time zone,  \tpatient_data text,  \tpatient_data_md5 character varying(32), \tCONSTRAINT app_millebook_patients_pkey PRIMARY KEY(patientid, userid, type)  ); ";
        /// <summary>
        /// Unique, so sync_queue can hold at most one row per patient_id and direction pair, and
        /// inserting a second such pair fails. Rows with a null patient_id are not limited this
        /// way, because a PostgreSQL unique index treats nulls as distinct.
        /// </summary>
        private string sync_queue_patientid_ndx = "CREATE UNIQUE INDEX sync_queue_patientid_direction ON sync_queue (patient_id , direction )";
        /// <summary>
        /// Supports lookups of app_queue by receiver_id alone or by receiver_id together with
        /// status.
        /// </summary>
        private string app_queue_receiver_ndx = "CREATE INDEX app_queue_receiver ON app_queue (receiver_id , status )";
        /// <summary>
        /// CheckDb runs this only when app_queue still has a q_mail_address column. The table is
        /// then rebuilt from script_CREATE_APP_QUEUE, and its rows are lost.
        /// </summary>
        private string app_queue_drop = "DROP TABLE app_queue";
        /// <summary>
        /// The primary key is data_upd plus userid, so a user can have only one row per data_upd
        /// value; a second insert at the same timestamp fails.
        /// </summary>
        private string log_accessi_table = "CREATE TABLE \"public\".\"log_accessi\" (\"data_upd\" timestamp without time zone NOT NULL DEFAULT now_ts(), \"time_last\" timestamp without time zone NOT NULL DEFAULT now_ts(), \"userid\" character varying(7) NOT NULL, \"cognome\" character varying(40), \"nome\" character varying(30), \"cf\" character varying(16), \"esito\" character varying(1), \"macchina_id\" character varying(40), \"nome_computer\" character varying(60), \"operazione\" character varying(10), \"descrizione\" text, \"fail_code\" character varying(10), \"applicazione\" character varying(20), CONSTRAINT \"log_accessi_pkey\" PRIMARY KEY (\"data_upd\", \"userid\"))";
        /// <summary>
        /// Besides the table, the script creates a PL/pgSQL function and an AFTER INSERT trigger,
        /// in that order because the trigger names the function. On every inserted row, they delete
        /// rows whose data_upd is more than three months before NOW(), so the table keeps only
        /// about three months of entries.
        /// </summary>
        private string log_operazioni_table = "CREATE TABLE \"public\".\"log_operazioni\" (\"operazione\" character varying(20) NOT NULL, \"descrizione\" text, \"userid\" character varying(7) NOT NULL, \"codice\" character varying(22), \"cf_paziente\" character varying(16), \"macchina_id\" character varying(40), \"nome_computer\" character varying(60), \"data_upd\" timestamp without time zone NOT NULL DEFAULT now_ts(), \"time_last\" timestamp without time zone NOT NULL DEFAULT now_ts(), CONSTRAINT \"log_operazioni_pkey\" PRIMARY KEY (\"data_upd\", \"userid\"));     CREATE OR REPLACE FUNCTION cleanup_log_operazioni_old_records()    RETURNS TRIGGER AS $$    BEGIN        DELETE FROM \"public\".\"log_operazioni\"        WHERE data_upd < NOW() - INTERVAL '3 months';        RETURN NEW;    END;    $$ LANGUAGE plpgsql;    CREATE TRIGGER trigger_cleanup_log_operazioni    AFTER INSERT ON \"public\".\"log_operazioni\"    FOR EACH ROW    EXECUTE PROCEDURE cleanup_log_operazioni_old_records();";

        /// <summary>
        /// Chooses how DbObjectCreateIfNotExist compares the count returned by the check query with
        /// its reference value before it runs the create script.
        /// </summary>
        private enum CampareOperator
        {
            EqualTo,
            GreaterThan,
            LessThan
        }

        /// <summary>
        /// Connection parameters go to BaseDao, and every method gets its connections from there
        /// through CreateConnection.
        /// </summary>
        public QueueConsumerDao(DBConnectionParams cnn_parameters) : base(cnn_parameters)
        {
        }

        /// <summary>
        /// Inserts Entry as a new app_queue_c row and returns the same instance with Id and DateIns
        /// filled in. A null or empty Id gets a new GUID string, and a null DateIns becomes the
        /// local current time; both are written back to Entry, so the caller sees the stored
        /// values. Entry.UserIdMw must be non-null because its IdEsa is read directly.
        /// </summary>
        public QueueEntry Create(QueueEntry Entry)
        {
            using (DbConnection cnn = CreateConnection())
            {
                // Placeholder names match the column names except @q_certificate_name, which feeds
                // the column spelled q_cerificate_name.
                string SQL_INSERT = "INSERT INTO app_queue_c (q_data, q_response, q_mail_address, p_mobile_number, q_status, date_upd, id, q_cerificate_name, q_blob, date_send, q_protocol, q_type, q_subtype, q_userid, q_prescriptionid, date_ins, q_data_send, q_project_name) VALUES (@q_data, @q_response, @q_mail_address, @p_mobile_number, @q_status, @date_upd, @id, @q_certificate_name, @q_blob, @date_send, @q_protocol, @q_type, @q_subtype, @q_userid, @q_prescriptionid, @date_ins, @q_data_send, @q_project_name)";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_INSERT;

                    // Parameters are declared here and get their values below by name, so every
                    // name must match both a placeholder in SQL_INSERT and the indexer lookup
                    // further down.
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_data", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_response", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_mail_address", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@p_mobile_number", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_status", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_upd", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_certificate_name", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_blob", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_send", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_protocol", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_type", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_subtype", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_userid", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_prescriptionid", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_ins", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_data_send", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_project_name", DbType.String));

                    String uid = string.IsNullOrEmpty(Entry.Id) ? Guid.NewGuid().ToString() : Entry.Id;
                    Entry.Id = uid;

                    // A null reference becomes DBNull, so the column stores SQL NULL for that
                    // field.
                    cmd.Parameters["@q_data"].Value = Entry.Data ?? (object)DBNull.Value;
                    cmd.Parameters["@q_response"].Value = Entry.Response ?? (object)DBNull.Value;
                    cmd.Parameters["@q_mail_address"].Value = Entry.MailAddress ?? (object)DBNull.Value;
                    cmd.Parameters["@p_mobile_number"].Value = Entry.MobileNumber ?? (object)DBNull.Value;
                    cmd.Parameters["@q_status"].Value = Entry.Status ?? (object)DBNull.Value;
                    cmd.Parameters["@date_upd"].Value = Entry.DateUpd ?? (object)DBNull.Value;
                    cmd.Parameters["@id"].Value = Entry.Id ?? (object)DBNull.Value;
                    cmd.Parameters["@q_certificate_name"].Value = Entry.CertificateName ?? (object)DBNull.Value;
                    // Blob is stored as Base64 text with a line break every 76 characters. A null
                    // Blob is stored as an empty string rather than NULL, so RetrieveEntry later
                    // reads it back as an empty byte array, not as null.
                    cmd.Parameters["@q_blob"].Value = Entry.Blob != null ? Convert.ToBase64String(Entry.Blob, Base64FormattingOptions.InsertLineBreaks) : String.Empty;
                    cmd.Parameters["@date_send"].Value = Entry.DateSend ?? (object)DBNull.Value;
                    cmd.Parameters["@q_protocol"].Value = Entry.Protocol ?? (object)DBNull.Value;
                    cmd.Parameters["@q_type"].Value = Entry.RecordType ?? (object)DBNull.Value;
                    cmd.Parameters["@q_subtype"].Value = Entry.Subtype ?? (object)DBNull.Value;
                    cmd.Parameters["@q_userid"].Value = Entry.UserIdMw.IdEsa ?? (object)DBNull.Value;
                    cmd.Parameters["@q_prescriptionid"].Value = Entry.PrescriptionId ?? (object)DBNull.Value;
                    Entry.DateIns = (Entry.DateIns == null) ? DateTime.Now : Entry.DateIns;
                    cmd.Parameters["@date_ins"].Value = Entry.DateIns ?? (object)DBNull.Value;
                    cmd.Parameters["@q_data_send"].Value = Entry.DataSend ?? (object)DBNull.Value;
                    cmd.Parameters["@q_project_name"].Value = Entry.ProjectName ?? (object)DBNull.Value;

                    // The affected row count is not checked. The schema in SQL_CREATE declares no
                    // key on id, so an id that already exists produces a second row instead of an
                    // error.
                    cmd.ExecuteNonQuery();

                    return Entry;
                }
            }
        }

        public void Vacuum()
        {
        }

        /// <summary>
        /// Appends a response_history row with Entry's current Response, Status and DateUpd under
        /// parent Entry.Id, using a fresh GUID as the row's own id. Earlier rows are kept, so each
        /// call adds one row. After Update, Entry.DateUpd holds the time Update stamped, so the
        /// history row gets that same timestamp.
        /// </summary>
        public void UpdateHistory(QueueEntry Entry)
        {
            using (DbConnection cnn = CreateConnection())
            {
                string SQL_INSERT = "INSERT INTO response_history (parent, q_response,q_status, date_upd, id) VALUES (@parent, @q_response, @q_status, @date_upd, @id)";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_INSERT;

                    cmd.Parameters.Add(CreateParameter(cmd, "@parent", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_response", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_status", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_upd", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));

                    // A new GUID on every call, so calling twice for the same entry adds two
                    // separate history rows.
                    String uid = Guid.NewGuid().ToString();

                    cmd.Parameters["@parent"].Value = Entry.Id;
                    cmd.Parameters["@q_response"].Value = Entry.Response ?? (object)DBNull.Value;
                    cmd.Parameters["@q_status"].Value = Entry.Status;
                    cmd.Parameters["@date_upd"].Value = Entry.DateUpd;
                    cmd.Parameters["@id"].Value = uid;

                    cmd.ExecuteNonQuery();

                    return;
                }
            }
        }

        /// <summary>
        /// Overwrites every column of the app_queue_c row whose id equals Entry.Id, and throws when
        /// Id is null or empty. DateIns is written as given, so a null DateIns clears the stored
        /// insert time. If no row has that id, the statement changes nothing and no error is
        /// raised.
        /// </summary>
        public QueueEntry Update(QueueEntry Entry)
        {
            if (String.IsNullOrEmpty(Entry.Id))
                throw new Exception("Entita' non trovata");

            using (DbConnection cnn = CreateConnection())
            {
                string SQL_UPDATE = "UPDATE app_queue_c SET q_data=@q_data, q_response=@q_response, q_mail_address=@q_mail_address, p_mobile_number=@p_mobile_number, q_status=@q_status, date_upd=@date_upd, q_cerificate_name=@q_certificate_name, q_blob=@q_blob, date_send=@date_send, q_protocol=@q_protocol, q_type=@q_type, q_subtype=@q_subtype, q_userid=@q_userid, q_prescriptionid=@q_prescriptionid, date_ins=@date_ins, q_data_send=@q_data_send, q_project_name=@q_project_name WHERE id=@id";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_UPDATE;

                    // As in Create, each declared name must match a placeholder in SQL_UPDATE and
                    // the lookup that sets its value.
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_data", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_response", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_mail_address", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@p_mobile_number", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_status", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_upd", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_certificate_name", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_blob", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_send", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_protocol", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_type", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_subtype", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_userid", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_prescriptionid", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@date_ins", DbType.DateTime));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_data_send", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@q_project_name", DbType.String));

                    // DateUpd always takes the local current time here, replacing any value the
                    // caller set. It is stamped before the parameters are filled, so both the row
                    // and the returned Entry carry the same time.
                    Entry.DateUpd = DateTime.Now;

                    cmd.Parameters["@q_data"].Value = Entry.Data ?? (object)DBNull.Value;
                    cmd.Parameters["@q_response"].Value = Entry.Response ?? (object)DBNull.Value;
                    cmd.Parameters["@q_mail_address"].Value = Entry.MailAddress ?? (object)DBNull.Value;
                    cmd.Parameters["@p_mobile_number"].Value = Entry.MobileNumber ?? (object)DBNull.Value;
                    cmd.Parameters["@q_status"].Value = Entry.Status ?? (object)DBNull.Value;
                    cmd.Parameters["@date_upd"].Value = Entry.DateUpd ?? (object)DBNull.Value;
                    cmd.Parameters["@q_certificate_name"].Value = Entry.CertificateName ?? (object)DBNull.Value;
                    // Same encoding as in Create, so RetrieveEntry decodes rows written by either
                    // method the same way.
                    cmd.Parameters["@q_blob"].Value = Entry.Blob != null ? Convert.ToBase64String(Entry.Blob, Base64FormattingOptions.InsertLineBreaks) : String.Empty;
                    cmd.Parameters["@date_send"].Value = Entry.DateSend ?? (object)DBNull.Value;
                    cmd.Parameters["@q_protocol"].Value = Entry.Protocol ?? (object)DBNull.Value;
                    cmd.Parameters["@q_type"].Value = Entry.RecordType ?? (object)DBNull.Value;
                    cmd.Parameters["@q_subtype"].Value = Entry.Subtype ?? (object)DBNull.Value;
                    // As in Create, UserIdMw must be non-null, because IdEsa is read from it
                    // without a check.
                    cmd.Parameters["@q_userid"].Value = Entry.UserIdMw.IdEsa ?? (object)DBNull.Value;
                    cmd.Parameters["@q_prescriptionid"].Value = Entry.PrescriptionId ?? (object)DBNull.Value;
                    cmd.Parameters["@id"].Value = Entry.Id ?? (object)DBNull.Value;

                    cmd.Parameters["@date_ins"].Value = Entry.DateIns ?? (object)DBNull.Value;
                    cmd.Parameters["@q_data_send"].Value = Entry.DataSend ?? (object)DBNull.Value;
                    cmd.Parameters["@q_project_name"].Value = Entry.ProjectName ?? (object)DBNull.Value;

                    cmd.ExecuteNonQuery();

                    return Entry;
                }
            }
        }

        /// <summary>
        /// Holds nothing to release, because connections and commands live only inside each
        /// method's using blocks.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Create object if not exist
        /// </summary>
        private void DbObjectCreateIfNotExist(string SQL_CHECK, string SQL_CREATE,
            CampareOperator compareOperator = CampareOperator.EqualTo, int referenceValue = 0)
        {
            // Runs SQL_CHECK as a scalar count, then runs SQL_CREATE on the same command when the
            // count passes the comparison with referenceValue. With the defaults, EqualTo and 0,
            // the create runs only when the check finds nothing. Any exception from either
            // statement is caught and discarded, so a failed check or create leaves the schema as
            // it was and the caller is not told.
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = SQL_CHECK;
                        int count = Convert.ToInt32(cmd.ExecuteScalar());

                        bool create_sql = false;
                        switch (compareOperator)
                        {
                            case CampareOperator.EqualTo:
                                // Example: CheckDb's index checks return 0 when the index is
                                // absent, and 0 == 0 lets the create script run.
                                create_sql = count == referenceValue;
                                break;
                            case CampareOperator.GreaterThan:
                                // CheckDb uses this to drop app_queue: a column count of 1 or more
                                // is greater than the reference value 0.
                                create_sql = count > referenceValue;
                                break;
                            case CampareOperator.LessThan:
                                create_sql = count > referenceValue;
                                break;
                            default:
                                break;
                        }

                        if (create_sql)
                        {
                            // Reuses the same command, so the create runs on the same connection
                            // right after the check.
                            cmd.CommandText = SQL_CREATE;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// Creates tableName with SQL_CREATE when counting systable rows with that table_name
        /// returns 0. The table name is placed into the query text as it is given. As in
        /// DbObjectCreateIfNotExist, every exception is swallowed: if the check throws, the create
        /// never runs, and a failing create leaves no table and raises no error.
        /// </summary>
        private void DbTableCreateIfNotExist(String tableName, string SQL_CREATE)
        {
            try
            {
                using (DbConnection cnn = CreateConnection())
                {
                    String SQL_CHECK = "SELECT count(*) FROM systable WHERE table_name='" + tableName + "'";

                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = SQL_CHECK;
                        int count = Convert.ToInt32(cmd.ExecuteScalar());
                        // Only a count of exactly 0 triggers the create. A table already present
                        // under that name is left as it is even when its columns differ from the
                        // script, which is why CheckDb removes the old app_queue before this runs
                        // for it.
                        if (count == 0)
                        {
                            cmd.CommandText = SQL_CREATE;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Brings the schema up to date in a fixed order, and can be called again because each step
        /// checks before it creates. The first step drops app_queue while it still has the old
        /// q_mail_address column, so the later create step rebuilds it; running the drop after the
        /// create would discard the new table. Tables come before the two index steps, because
        /// creating an index on a missing table fails and that failure would be swallowed.
        /// </summary>
        public void CheckDb()
        {

            // information_schema.columns has one row per matching column, so a count above 0 means
            // the old column is still there.
            DbObjectCreateIfNotExist("SELECT count(*) FROM information_schema.columns WHERE table_name='app_queue' and column_name='q_mail_address'",
                 app_queue_drop,
                 CampareOperator.GreaterThan,
                 0
               );

            DbTableCreateIfNotExist("app_queue_c", SQL_CREATE);
            DbTableCreateIfNotExist("response_history", SQL_CREATE_RESPONSE_HISTORY);

            DbTableCreateIfNotExist("app_queue", script_CREATE_APP_QUEUE);
            // sync_queue can also be created on its own through SyncQueue_CreateIfNotExist, which
            // is what this call uses.
            SyncQueue_CreateIfNotExist();

            // Looks the index up by name in pg_class within the public schema. The default EqualTo
            // 0 comparison creates the index only when no object with that name exists.
            DbObjectCreateIfNotExist(
                "SELECT count(*) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relname = 'sync_queue_patientid_direction' AND n.nspname = 'public'",
                sync_queue_patientid_ndx);

            DbObjectCreateIfNotExist(
                "SELECT count(*) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relname = 'app_queue_receiver' AND n.nspname = 'public'",
                app_queue_receiver_ndx);
            DbTableCreateIfNotExist("log_accessi", log_accessi_table);
            // Only the table's presence is checked, so when log_operazioni already exists, its
            // function and trigger statements are not run again.
            DbTableCreateIfNotExist("log_operazioni", log_operazioni_table);
            DbTableCreateIfNotExist("app_millebook_patients", script_create_app_millebook_patients);
        }
        /// <summary>
        /// Creates sync_queue on its own. CheckDb calls it too, and it changes nothing when
        /// systable already lists the table.
        /// </summary>
        public void SyncQueue_CreateIfNotExist()
        {
            DbTableCreateIfNotExist("sync_queue", script_create_sync_queue);



        }
        /// <summary>
        /// Returns every response_history row whose parent equals Id, and throws when Id is null or
        /// empty. The list is empty rather than null when no row matches. There is no ORDER BY, so
        /// rows come in whatever order the database returns them.
        /// </summary>
        public List<ResponseHistoryEntry> GetRHEntry(string Id)
        {
            List<ResponseHistoryEntry> RLEntries = null;

            if (String.IsNullOrEmpty(Id))
                throw new Exception("Entita' non trovata");

            using (DbConnection cnn = CreateConnection())
            {
                String SQL_SELECT = "select * from response_history WHERE parent=@ID";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_SELECT;

                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));

                    cmd.Parameters["@ID"].Value = Id;


                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        RLEntries = new List<ResponseHistoryEntry>();
                        while (reader.Read())
                        {
                            ResponseHistoryEntry entry = RetrieveResponseHEntry(reader);
                            RLEntries.Add(entry);
                        }
                        return RLEntries;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the app_queue_c row with this id, or null when none matches; if several rows
        /// share the id, only the first row read is returned. Throws when Id is null or empty.
        /// </summary>
        public QueueEntry Get(string Id)
        {
            if (String.IsNullOrEmpty(Id))
                throw new Exception("Entita' non trovata");

            using (DbConnection cnn = CreateConnection())
            {
                String SQL_SELECT = "select * from app_queue_c WHERE id=@id";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_SELECT;

                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));

                    cmd.Parameters["@id"].Value = Id;


                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        // HasRows is checked first so that a missing row yields null, instead of
                        // RetrieveEntry reading from a reader that sits before any row.
                        if (!reader.HasRows)
                            return null;

                        reader.Read();
                        return RetrieveEntry(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Looks rows up by q_protocol rather than by id; the parameter Id carries the protocol
        /// value. Several rows may share a protocol, and with no ORDER BY the one returned is
        /// whichever the database yields first, or null when none matches.
        /// </summary>
        public QueueEntry GetByProtocol(string Id)
        {
            if (String.IsNullOrEmpty(Id))
                throw new Exception("Entita' non trovata");

            using (DbConnection cnn = CreateConnection())
            {
                String SQL_SELECT = "select * from app_queue_c WHERE q_protocol=@id";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_SELECT;

                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));

                    cmd.Parameters["@id"].Value = Id;


                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.HasRows)
                            return null;

                        reader.Read();
                        return RetrieveEntry(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Works like GetByProtocol but also requires q_project_name to equal Project. Only Id is
        /// checked for emptiness; Project is used as it is given.
        /// </summary>
        public QueueEntry GetByProtocolAndProject(string Id, string Project)
        {
            if (String.IsNullOrEmpty(Id))
                throw new Exception("Entita' non trovata");

            using (DbConnection cnn = CreateConnection())
            {
                String SQL_SELECT = "select * from app_queue_c WHERE q_protocol = @ID and q_project_name = @PROJECT";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_SELECT;

                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));
                    cmd.Parameters.Add(CreateParameter(cmd, "@PROJECT", DbType.String));

                    cmd.Parameters["@ID"].Value = Id;
                    cmd.Parameters["@PROJECT"].Value = Project;


                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.HasRows)
                            return null;

                        reader.Read();
                        return RetrieveEntry(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the reader's current row onto a new QueueEntry, so the caller must already have
        /// called Read. Text columns go through Convert.ToString, which turns DBNull into an empty
        /// string, so nullable text fields come back as "" rather than null. Date columns are set
        /// only when they are not NULL, and otherwise keep the entry's default.
        /// </summary>
        private static QueueEntry RetrieveEntry(DbDataReader reader)
        {
            QueueEntry Entry = new QueueEntry();

            Entry.Id = Convert.ToString(reader["id"]);
            Entry.Data = Convert.ToString(reader["q_data"]);
            Entry.Response = Convert.ToString(reader["q_response"]);
            Entry.MailAddress = Convert.ToString(reader["q_mail_address"]);
            Entry.MobileNumber = Convert.ToString(reader["p_mobile_number"]);
            Entry.Status = Convert.ToString(reader["q_status"]);

            if (reader["date_upd"] != DBNull.Value)
                Entry.DateUpd = Convert.ToDateTime(reader["date_upd"]);

            Entry.CertificateName = Convert.ToString(reader["q_cerificate_name"]);

            if (reader["date_send"] != DBNull.Value)
                Entry.DateSend = Convert.ToDateTime(reader["date_send"]);

            // Decodes the Base64 written by Create and Update. Convert.FromBase64String skips the
            // inserted line breaks, and the empty string stored for a null Blob decodes to an
            // empty array. Text that is not valid Base64 throws FormatException, which fails the
            // whole read.
            if (reader["q_blob"] != DBNull.Value)
                Entry.Blob = Convert.FromBase64String(Convert.ToString(reader["q_blob"]));

            Entry.Protocol = Convert.ToString(reader["q_protocol"]);
            Entry.RecordType = Convert.ToString(reader["q_type"]);
            Entry.Subtype = Convert.ToString(reader["q_subtype"]);
            // q_userid holds the IdEsa that Create and Update stored, and IdMwUser.GetIdMw
            // rebuilds the user object from it.
            Entry.UserIdMw = IdMwUser.GetIdMw(Convert.ToString(reader["q_userid"]));
            Entry.PrescriptionId = Convert.ToString(reader["q_prescriptionid"]);

            if (reader["date_ins"] != DBNull.Value)
                Entry.DateIns = Convert.ToDateTime(reader["date_ins"]);

            Entry.DataSend = Convert.ToString(reader["q_data_send"]);
            Entry.ProjectName = Convert.ToString(reader["q_project_name"]);

            return Entry;
        }

        /// <summary>
        /// Maps a response_history row the same way as RetrieveEntry: text columns go through
        /// Convert.ToString, so NULL becomes "", and date_upd is set only when it is not NULL.
        /// </summary>
        private static ResponseHistoryEntry RetrieveResponseHEntry(DbDataReader reader)
        {
            ResponseHistoryEntry Entry = new ResponseHistoryEntry();

            Entry.Parent = Convert.ToString(reader["parent"]);
            Entry.Id = Convert.ToString(reader["id"]);
            Entry.Response = Convert.ToString(reader["q_response"]);
            Entry.Status = Convert.ToString(reader["q_status"]);
            if (reader["date_upd"] != DBNull.Value)
                Entry.DateUpd = Convert.ToDateTime(reader["date_upd"]);
            return Entry;
        }

        /// <summary>
        /// Returns the app_queue_c rows that match every non-empty filter list, with the lists
        /// combined by AND; within one list, CreateSQLFilter chooses among equality, comparison, IN
        /// and BETWEEN. Null or empty lists add no condition, so when all of them are empty every
        /// row is returned. Filter values are written into the SQL text rather than bound as
        /// parameters, and OrderBy entries are appended as ORDER BY terms exactly as given.
        /// </summary>
        public List<QueueEntry> Get(List<string> Projects, List<string> Statuses, List<string> RecordTypes, List<IdMwUser> UsersIdMw, List<string> CertificateNames, List<string> OrderBy, List<DateTime> IntervalDates, List<string> SubTypes)
        {
            string SQL_SELECT = "select * from app_queue_c";
            List<String> filters = new List<string>();

            //Calcola i filtri dinamici
            if (Projects != null && Projects.Count != 0)
                filters.Add(CreateSQLFilter(Projects, "q_project_name"));

            // Status values may carry CreateSQLFilter prefixes; for example, a single !E selects
            // every row whose status is not E.
            if (Statuses != null && Statuses.Count != 0)
                filters.Add(CreateSQLFilter(Statuses, "q_status"));

            if (RecordTypes != null && RecordTypes.Count != 0)
                filters.Add(CreateSQLFilter(RecordTypes, "q_type"));

            // Users are reduced to their IdEsa strings, which is the form stored in q_userid.
            if (UsersIdMw != null && UsersIdMw.Count != 0)
            {
                List<string> tmpfilter = new List<string>();
                foreach (IdMwUser item in UsersIdMw)
                    tmpfilter.Add(item.IdEsa);
                filters.Add(CreateSQLFilter(tmpfilter, "q_userid"));
            }

            if (CertificateNames != null && CertificateNames.Count != 0)
                filters.Add(CreateSQLFilter(CertificateNames, "q_cerificate_name"));

            // Filters on date_send. With two dates both set, it selects from the start day to
            // 23:59:59 of the end day. With only the second set (the first equal to
            // DateTime.MinValue), it selects times before the full second timestamp; with only the
            // first set, times after the first day; with both unset, it adds nothing. A list of
            // one date, or of more than two, uses > on its first date.
            if (IntervalDates != null && IntervalDates.Count != 0)
            {
                List<string> tmpfilter = new List<string>();
                string symbol = string.Empty;

                if (IntervalDates.Count == 2)
                {

                    if (IntervalDates[0] != DateTime.MinValue
                        && IntervalDates[1] != DateTime.MinValue)
                    {

                        symbol = "between";
                        // The between prefix tells CreateSQLFilter to build a BETWEEN. Example: a
                        // start and end on the same day give date_send BETWEEN 'day' AND 'day
                        // 23:59:59', which covers that whole day.
                        tmpfilter.Add(symbol + IntervalDates[0].ToString("yyyy-MM-dd"));
                        tmpfilter.Add(IntervalDates[1].ToString("yyyy-MM-dd 23:59:59"));

                    }
                    else if (IntervalDates[0] == DateTime.MinValue
                        && IntervalDates[1] != DateTime.MinValue)
                    {
                        symbol = "<";
                        // Keeps the time of day; the other branches format only the date.
                        tmpfilter.Add(symbol + IntervalDates[1].ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else if (IntervalDates[0] != DateTime.MinValue
                        && IntervalDates[1] == DateTime.MinValue)
                    {
                        symbol = ">";
                        tmpfilter.Add(symbol + IntervalDates[0].ToString("yyyy-MM-dd"));

                    }

                }
                else
                {
                    symbol = ">";
                    tmpfilter.Add(symbol + IntervalDates[0].ToString("yyyy-MM-dd"));
                }

                // Needed for the case where both dates are MinValue: tmpfilter then stays empty,
                // and CreateSQLFilter would read Values[0] of an empty list.
                if (tmpfilter.Count > 0)
                    filters.Add(CreateSQLFilter(tmpfilter, "date_send"));
            }

            if (SubTypes != null && SubTypes.Count != 0)
            {
                filters.Add(CreateSQLFilter(SubTypes, "q_subtype"));
            }

            //Join dei filtri
            if (filters.Count > 0) { SQL_SELECT += " WHERE "; }

            // Example: Statuses [S] and RecordTypes [P] give select * from app_queue_c WHERE  (
            // q_status = Quote(S) ) AND  ( q_type = Quote(P) ).
            for (int i = 0; i < filters.Count; i++)
            {
                if (i != 0) { SQL_SELECT += " AND "; }
                SQL_SELECT += filters[i];
            }

            //Crea ordinamento se esiste
            SQL_SELECT += CreateOrderByClause(OrderBy);

            //Crea query e recupera oggetti
            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_SELECT;
                    // Each row becomes a QueueEntry through RetrieveEntry, and an empty result
                    // gives an empty list.
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        List<QueueEntry> Entries = new List<QueueEntry>();

                        while (reader.Read())
                        {
                            QueueEntry entry = RetrieveEntry(reader);
                            Entries.Add(entry);
                        }

                        return Entries;
                    }
                }
            }
        }
        /// <summary>
        /// Joins the OrderBy items with commas after ORDER BY. Each item is taken as raw SQL, so it
        /// can include a direction; a null or empty list gives an empty string. Example: [date_ins
        /// DESC, id] gives ORDER BY date_ins DESC, id.
        /// </summary>
        private string CreateOrderByClause(List<String> OrderBy)
        {
            string res = "";

            if (OrderBy != null && OrderBy.Count != 0)
            {
                res = " ORDER BY ";
                for (int i = 0; i < OrderBy.Count; i++)
                {
                    if (i != 0) { res += ", "; }
                    res += OrderBy[i];
                }
            }

            return res;
        }
        /// <summary>
        /// Builds one parenthesised condition on FiledName from Values, which must hold at least
        /// one item. A single value gives equality, or &lt;&gt; when it starts with !, or the &gt;
        /// or &lt; it starts with. Several values give IN, or NOT IN when the first starts with !,
        /// while a first value starting with between gives BETWEEN over the first two values. Every
        /// value except the BETWEEN bounds goes through Quote.
        /// </summary>
        private string CreateSQLFilter(List<string> Values, string FiledName)
        {
            string res = " ( " + FiledName;

            if (Values.Count == 1)
            {
                string val = Values[0];

                if (val.StartsWith("!"))
                {
                    res += " <> ";
                    // Replace strips every !, not only the leading one. Example: [!E] on q_status
                    // gives ( q_status <> Quote(E) ).
                    val = val.Replace("!", "");
                }
                else if (val.StartsWith(">") || val.StartsWith("<"))
                {
                    // The operator is appended without surrounding spaces. Example: [>X] on
                    // date_send gives ( date_send>Quote(X) ). Every > and < in the value is
                    // removed, not only the first.
                    res += val.Substring(0, 1);
                    val = val.Replace(">", "");
                    val = val.Replace("<", "");
                }
                else
                {
                    res += " = ";
                }

                res += Quote(val);
            }
            else if (Values[0].StartsWith("between"))
            {
                // The bounds are wrapped in single quotes here rather than passed through Quote,
                // and only Values[0] and Values[1] are used; the between prefix is removed from
                // the first bound.
                res += " BETWEEN '" + Values[0].Replace("between", "") +
                             "' AND '" + Values[1] + "'";

            }
            else
            {
                // Only the first value decides NOT: [!A, B] gives NOT IN (Quote(A), Quote(B)), and
                // [A, !B] gives IN (Quote(A), Quote(B)), because ! is stripped from every item
                // either way.
                if (Values[0].StartsWith("!")) { res += " NOT "; }
                res += " IN (";
                for (int i = 0; i < Values.Count; i++)
                {
                    if (i != 0)
                        res += ", ";

                    res += Quote(Values[i].StartsWith("!") ? Values[i].Replace("!", "") : Values[i]);
                }

                res += " )";
            }
            // Closes the parenthesis opened at the start, so callers can join filters with AND
            // without worrying about operator precedence.
            res += " )";

            return res;
        }

        /// <summary>
        /// Adds a string parameter and sets its value by name; the Delete overloads use it for
        /// their optional filters.
        /// </summary>
        private void AddStringParameter(DbCommand cmd, string name, string value)
        {
            cmd.Parameters.Add(CreateParameter(cmd, name, DbType.String));
            cmd.Parameters[name].Value = value;
        }

        /// <summary>
        /// Removes the app_queue_c row with this id, and throws when Id is null or empty. Its
        /// response_history rows stay until a later call to one of the age-based Delete overloads
        /// removes orphans.
        /// </summary>
        public void Delete(string Id)
        {
            if (String.IsNullOrEmpty(Id))
                throw new Exception("Entita' non specificata");

            using (DbConnection cnn = CreateConnection())
            {
                String SQL_DELETE = "delete from app_queue_c WHERE id=@id";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    cmd.Parameters.Add(CreateParameter(cmd, "@id", DbType.String));

                    cmd.Parameters["@id"].Value = Id;

                    cmd.ExecuteNonQuery();

                    return;
                }
            }
        }

        /// <summary>
        /// Deletes app_queue_c rows whose date_upd lies before today's date minus
        /// LastDayToPreserve; a NULL date_upd is replaced by the ymd fallback. The delete is
        /// narrowed by Type when one is given and by the selected statuses. It then deletes
        /// response_history rows whose parent matches no remaining app_queue_c id.
        /// </summary>
        public void Delete(string Type, bool Sended, bool Warning, bool Error, int LastDayToPreserve)
        {
            using (DbConnection cnn = CreateConnection())
            {
                String filter = String.Empty;
                // Today's date comes from the local clock and is written into the text, and
                // LastDayToPreserve is appended as a number. Example: with 30, a row last updated
                // 31 days ago is removed, and one updated 30 days ago, after midnight, is kept.
                String SQL_DELETE = "delete from app_queue_c WHERE (coalesce(date_upd,ymd(1999,1,1)) < (cast( '" + DateTime.Now.ToString("yyyy-MM-dd") + "' as date";
                SQL_DELETE += ") - " + LastDayToPreserve + "))";


                if (!String.IsNullOrEmpty(Type))
                    SQL_DELETE += " AND ( q_type = @q_type)";



                // Status flags are combined with OR in one group. Example: Sended and Error give
                // AND ( (q_status = 'S') OR (q_status = 'E')). With no flag set there is no status
                // condition, so old rows of every status are deleted.
                if (Sended)
                    filter = " (q_status = 'S')";



                if (Warning)
                    filter += String.IsNullOrEmpty(filter) ? " (q_status = 'W')" : " OR (q_status = 'W')";

                if (Error)
                    filter += String.IsNullOrEmpty(filter) ? " (q_status = 'E')" : " OR (q_status = 'E')";

                if (!String.IsNullOrEmpty(filter))
                    SQL_DELETE += " AND (" + filter + ")";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    if (!String.IsNullOrEmpty(Type))
                        AddStringParameter(cmd, "@q_type", Type);

                    cmd.ExecuteNonQuery();

                }

                //cancello anche le risposte collegate
                SQL_DELETE = "delete from response_history where parent not in (select cast(ID as varchar) from app_queue_c)";

                // Runs on the same connection after the main delete, so it clears the history of
                // the entries just removed. It also clears any history whose parent was deleted
                // earlier, for example by Delete(Id).
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    cmd.ExecuteNonQuery();

                    return;
                }
            }
        }

        /// <summary>
        /// Same as the previous overload, with added optional Userid and ProjectName filters. Each
        /// condition and its parameter are added under the same non-empty test, so the SQL text and
        /// the parameter list always match.
        /// </summary>
        public void Delete(string Userid, string Type, string ProjectName, bool Sended, bool Warning, bool Error, int LastDayToPreserve)
        {




            using (DbConnection cnn = CreateConnection())
            {
                String filter = String.Empty;

                String SQL_DELETE = "delete from app_queue_c WHERE (coalesce(date_upd,ymd(1999,1,1)) < (cast( '" + DateTime.Now.ToString("yyyy-MM-dd") + "' as date";
                SQL_DELETE += ") - " + LastDayToPreserve + "))";

                if (!string.IsNullOrEmpty(Userid))
                    SQL_DELETE += " AND ( q_userid = @q_userid)";

                if (!String.IsNullOrEmpty(Type))
                    SQL_DELETE += " AND ( q_type = @q_type)";

                if (!String.IsNullOrEmpty(ProjectName))
                    SQL_DELETE += " AND ( q_project_name = @q_project_name)";

                if (Sended)
                    filter = " (q_status = 'S')";

                if (Warning)
                    filter += String.IsNullOrEmpty(filter) ? " (q_status = 'W')" : " OR (q_status = 'W')";

                if (Error)
                    filter += String.IsNullOrEmpty(filter) ? " (q_status = 'E')" : " OR (q_status = 'E')";

                if (!String.IsNullOrEmpty(filter))
                    SQL_DELETE += " AND (" + filter + ")";



                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    if (!string.IsNullOrEmpty(Userid))
                        AddStringParameter(cmd, "@q_userid", Userid);

                    if (!String.IsNullOrEmpty(Type))
                        AddStringParameter(cmd, "@q_type", Type);

                    if (!String.IsNullOrEmpty(ProjectName))
                        AddStringParameter(cmd, "@q_project_name", ProjectName);

                    cmd.ExecuteNonQuery();

                }

                //cancello anche le risposte collegate
                SQL_DELETE = "delete from response_history where parent not in (select cast(ID as varchar) from app_queue_c)";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    cmd.ExecuteNonQuery();

                    return;
                }
            }
        }

        /// <summary>
        /// Rimuove le prescrizioni non aggiornate negli ultimi giorni da preservare
        /// </summary>
        /// <param name="Type">Il tipo</param>
        /// <param name="LastDayToPreserve">Gli ultimi giorni da preservare</param>
        public void Delete(string Type, int LastDayToPreserve, string ProjectName)
        {
            // Age-based delete with optional Type and ProjectName filters and no status condition,
            // followed by the same orphan cleanup of response_history.
            using (DbConnection cnn = CreateConnection())
            {
                string SQL_DELETE = "delete from app_queue_c WHERE (coalesce(date_upd,ymd(1999,1,1)) < (cast( '" + DateTime.Now.ToString("yyyy-MM-dd") + "' as date";
                SQL_DELETE += ") - " + LastDayToPreserve + "))";

                if (!String.IsNullOrEmpty(Type))
                    SQL_DELETE += " AND ( q_type = @q_type)";

                if (!String.IsNullOrEmpty(ProjectName))
                    SQL_DELETE += " AND q_project_name = @q_project_name";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    if (!String.IsNullOrEmpty(Type))
                        AddStringParameter(cmd, "@q_type", Type);

                    if (!String.IsNullOrEmpty(ProjectName))
                        AddStringParameter(cmd, "@q_project_name", ProjectName);

                    cmd.ExecuteNonQuery();
                }

                //cancello anche le risposte collegate
                SQL_DELETE = "delete from response_history where parent not in (select ID from app_queue_c)";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    cmd.ExecuteNonQuery();

                    return;
                }
            }
        }

        /// <summary>
        /// Deletes every app_queue_c row of ProjectName whatever its age or status, and leaves
        /// response_history alone. A null ProjectName is sent as NULL, and = NULL matches no row in
        /// SQL, so nothing is deleted.
        /// </summary>
        public void DeleteAllPrescriptionByProjectName(string ProjectName)
        {
            using (DbConnection cnn = CreateConnection())
            {
                string SQL_DELETE = "delete from app_queue_c WHERE q_project_name = @q_project_name";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = SQL_DELETE;

                    cmd.Parameters.Add(CreateParameter(cmd, "@q_project_name", DbType.String));
                    cmd.Parameters["@q_project_name"].Value = ProjectName ?? (object)DBNull.Value;

                    cmd.ExecuteNonQuery();

                    return;
                }
            }
        }

        /// <summary>
        /// Counts app_queue_c rows that match the given filters, combined with AND as in Get, and
        /// always excludes the one project name fixed in the query.
        /// </summary>
        public int GetCount(List<string> Statuses, List<IdMwUser> Users, List<string> RecordTypes)
        {
            List<string> filters = new List<string>();

            if (Statuses != null && Statuses.Count != 0)
                filters.Add(CreateSQLFilter(Statuses, "q_status"));

            if (Users != null && Users.Count != 0)
            {
                List<String> tmpfilter = new List<string>();
                foreach (IdMwUser item in Users)
                    tmpfilter.Add(item.IdEsa);
                filters.Add(CreateSQLFilter(tmpfilter, "q_userid"));
            }

            if (RecordTypes != null && RecordTypes.Count != 0)
                filters.Add(CreateSQLFilter(RecordTypes, "q_type"));


            string SQL_SELECT = "select count(*) from app_queue_c";

            if (filters.Count > 0) { SQL_SELECT += " WHERE "; }

            for (int i = 0; i < filters.Count; i++)
            {
                if (i != 0) { SQL_SELECT += " AND "; }
                SQL_SELECT += filters[i];
            }
            
            // coalesce turns a NULL project into 'X' so that such rows are still counted; a bare
            // != test would be unknown for NULL and leave them out. Whether WHERE or AND is used
            // depends on whether the filters already opened a WHERE.
            SQL_SELECT += (filters.Count > 0 ? " AND" : " WHERE") + " coalesce(q_project_name , 'X' ) != 'THALES' ";

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {

                    cmd.CommandText = SQL_SELECT;
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Counts error rows (q_status 'E') of the fixed project whose date_ins equals that
        /// project's latest date_ins. A result of 0 means the newest row or rows are not in error,
        /// or the project has no rows, since max() is then NULL and equals nothing. A result of 1
        /// or more means at least one of the newest rows is in error.
        /// </summary>
        public int GetLastThalesIsError()
        {
            string SQL_SELECT = "select count(*) from app_queue_c";

            SQL_SELECT += " WHERE q_project_name = 'THALES' and q_status= 'E' ";
            SQL_SELECT += " and date_ins = ( select max(date_ins ) from app_queue_c where q_project_name  = 'THALES'  ) ";

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {

                    cmd.CommandText = SQL_SELECT;
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }
        /// <summary>
        /// Counts like the other GetCount, but with optional Projects and SubTypes filters and
        /// without the fixed project exclusion. When every list is null or empty, it counts the
        /// whole table.
        /// </summary>
        public int GetCount(List<string> Statuses, List<IdMwUser> Users, List<string> RecordTypes, List<string> Projects, List<string> SubTypes = null)
        {
            List<string> filters = new List<string>();

            if (Statuses != null && Statuses.Count != 0)
                filters.Add(CreateSQLFilter(Statuses, "q_status"));

            if (Users != null && Users.Count != 0)
            {
                List<String> tmpfilter = new List<string>();
                foreach (IdMwUser item in Users)
                    tmpfilter.Add(item.IdEsa);
                filters.Add(CreateSQLFilter(tmpfilter, "q_userid"));
            }

            if (RecordTypes != null && RecordTypes.Count != 0)
                filters.Add(CreateSQLFilter(RecordTypes, "q_type"));

            if (Projects != null && Projects.Count != 0)
                filters.Add(CreateSQLFilter(Projects, "q_project_name"));

            if (SubTypes != null && SubTypes.Count != 0)
                filters.Add(CreateSQLFilter(SubTypes, "q_subtype"));


            string SQL_SELECT = "select count(*) from app_queue_c";

            if (filters.Count > 0) { SQL_SELECT += " WHERE "; }

            for (int i = 0; i < filters.Count; i++)
            {
                if (i != 0) { SQL_SELECT += " AND "; }
                SQL_SELECT += filters[i];
            }

            using (DbConnection cnn = CreateConnection())
            {
                using (DbCommand cmd = cnn.CreateCommand())
                {

                    cmd.CommandText = SQL_SELECT;
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }
    }
}
