/*
 * Manages a database table of sync work rows, one row per patient and direction. Insert and Put
 * create rows with status "N" and type "P". Pop hands one of them to a worker and marks it "P"
 * through Lock. Reset puts rows back to "N", and the Delete methods remove them. Every method
 * opens its own connection through the inherited CreateConnection and closes it before returning,
 * so a multi-step method such as Pop, Update or Put runs its reads and writes as separate commands
 * with no transaction around them.
 */
using Beans;
using Beans.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Utility;

namespace MilleBridge.QueueAdapter
{
    public class SyncQueueDao : BaseDao, IDisposable
    {
        /// <summary>
        /// Shared by all instances; the catch blocks use it to log a failure before rethrowing it
        /// or turning it into a false result.
        /// </summary>
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SyncQueueDao));

        /// <summary>
        /// Kept so that Insert and DeleteOwnPatientsFromQueue can open a MilleDbStorage on the same
        /// connection settings this DAO was built with.
        /// </summary>
        private Utility.DBConnectionParams _cnn_parameter;
        public SyncQueueDao(Utility.DBConnectionParams cnn_parameters) : base(cnn_parameters)
        {
            _cnn_parameter = cnn_parameters;
        }
        /// <summary>
        /// Has no body: this class keeps no open resources, because each method disposes its own
        /// connection and command, so the using blocks around it release nothing extra.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Ritorna la riga della coda più indietro nel tempo
        /// </summary>
        public SyncQueue Pop(IdMwUser userIdMw)
        {
            // Loads every row of the user and keeps only free rows ("N") of type "P"; the
            // candidates are tried in the order the query returned them, since the query has no
            // ORDER BY.
            List<SyncQueue> queue = GetList(userIdMw).Where(x => x.Status.Equals("N") && x.Type.Equals("P")).ToList();

            if (queue.Count > 0)
            {
                foreach (SyncQueue element in queue)
                {
                    // Stays null when the stored patient id cannot be turned into an IdMwPatient,
                    // which makes the checks below skip that row.
                    IdMwPatient patient = null;
                    try
                    {
                        patient = new IdMwPatient(element.PatientId);
                    }
                    catch (Exception ex)
                    {
                        // The marker row written by AddRowForNewSync carries the literal
                        // "startnewsync" as patient id, so it is expected to fail conversion and
                        // is not logged.
                        if (element.PatientId != "startnewsync")
                        {
                            logger.Error("trovato codice paziente non conforme: " + element.PatientId);
                        }
                    }
                    // Asks the inherited SyncMLInProgressCheck whether this patient is already
                    // locked; a row for a locked patient is passed over and the next candidate is
                    // tried.
                    bool isPatientLocked = patient != null && SyncMLInProgressCheck(SyncLockType.Patient, patient.IdStr);
                    if (patient != null && !isPatientLocked)
                    {
                        // Queries the table again for this candidate, so that a row another worker
                        // locked since the first read is also seen; if any row of the same user
                        // and patient is already "P", the candidate is skipped, so one patient is
                        // processed by one worker at a time.
                        List<SyncQueue> queue_inprogress = GetList(userIdMw).Where(x => x.Status.Equals("P") && x.Type.Equals("P") && x.PatientId == element.PatientId).ToList();
                        if (queue_inprogress.Count == 0)
                        {
                            // Lock fails when another caller set the row to "P" first or when any
                            // error occurs; in both cases the loop goes on to the next candidate
                            // rather than returning.
                            bool locked = Lock(element.Id);
                            if (locked)
                            {
                                return element;
                            }
                        }
                    }
                }
            }

            // Reached when there are no candidates or every candidate was skipped or lost to
            // another worker, so callers must treat null as "nothing to do".
            return null;
        }
        /// <summary>
        /// Carica la riga della coda con l'id specificato
        /// </summary>
        public SyncQueue Get(string id)
        {
            // Rejects null and empty ids before the try block, so this error is thrown without
            // being logged.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"SELECT * FROM sync_queue WHERE id = @id";
                        #endregion
                        // The id must parse as a Guid; a malformed id makes the Guid constructor
                        // throw, and the catch below logs that error and rethrows it.
                        AddParameter(dbCommand, "@id", DbType.Guid, new Guid(id));

                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        using (DbDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            // Gives null when no row has this id; Update and Lock rely on that to
                            // detect a missing row.
                            return GetSingleRow(dataReader);
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con id {0}", id), ex);
                throw ex;
            }
        }
        /// <summary>
        /// Ritorna la lista delle righe di sincornizzazione associate ad un paziente
        /// </summary>
        public List<SyncQueue> GetList(string patientId)
        {
            // Only null is rejected; an empty string runs the query and simply matches rows whose
            // patient_id is empty.
            if (patientId == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        // Matches patient_id exactly as stored, so the caller must pass the same
                        // textual form that was written (Insert stores IdEsa); AddRowForNewSync
                        // uses this with the literal "startnewsync".
                        string sqlText = @"SELECT * FROM sync_queue WHERE patient_id = @patientId";
                        #endregion
                        AddParameter(dbCommand, "@patientId", DbType.String, patientId);

                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        using (DbDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            return GetList(dataReader);
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con patientId {0}", patientId), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Ritorna la lista delle righe di sincornizzazione associate ad un titolare
        /// </summary>
        public List<SyncQueue> GetOutgoingList(IdMwUser userIdMw)
        {
            if (userIdMw == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"SELECT * FROM sync_queue WHERE user_id = @userId";
                        #endregion
                        // Rows store the user in IdEsa form, so the filter uses IdEsa; the error
                        // log prints IdStr instead, which is easier to read.
                        AddParameter(dbCommand, "@userId", DbType.String, userIdMw.IdEsa);
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        using (DbDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            return GetList(dataReader);
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con userId {0}", userIdMw.IdStr), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the same query as GetOutgoingList and returns all of the user's rows in any status;
        /// Pop filters them in memory.
        /// </summary>
        public List<SyncQueue> GetList(IdMwUser userIdMw)
        {
            if (userIdMw == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"SELECT * FROM sync_queue WHERE user_id = @userId";
                        #endregion
                        AddParameter(dbCommand, "@userId", DbType.String, userIdMw.IdEsa);
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        using (DbDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            return GetList(dataReader);
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nel caricamento della lista di queuerow con userId {0}", userIdMw.IdStr), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Aggiorna la riga della coda di sincronizzazione mandata in input
        /// </summary>
        /// <param name="queueRow">riga contenente i dati da modificare</param>
        /// <param name="propertyName">nome della proprietà da modificare</param>
        public void Update(SyncQueue queueRow, string propertyName)
        {
            // The id is needed because the current database row is read back by id before the
            // named property is changed.
            if (queueRow == null || string.IsNullOrEmpty(queueRow.Id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                // Read-modify-write: the stored row is the base, and only the named property is
                // taken from queueRow, so other fields changed in memory on queueRow are not
                // saved.
                SyncQueue rowOnDB = Get(queueRow.Id);
                bool isRowPresent = (rowOnDB != null);

                using (DbConnection dbConnection = this.CreateConnection())
                {
                    // When no row has this id, nothing is written and no error is raised; the
                    // update is silently skipped.
                    if (isRowPresent)
                    {
                        // For example, Update(row, "Status") with row.Status = "E" changes only
                        // the status column, and every other column is written back with the value
                        // just read from the database.
                        rowOnDB.SetPropertyValue(propertyName, queueRow.GetPropertyValue(propertyName));

                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            #region testo sql
                            string sqlText = @"UPDATE sync_queue SET direction = @direction, buffer = @buffer, type = @type, sub_type = @sub_type, patient_id = @patient_id, status = @status, date_upd = @date_upd, time_last = @time_last, user_id = @user_id WHERE id = @id";
                            #endregion
                            AddParameters(dbCommand, rowOnDB, false);

                            dbCommand.CommandText = sqlText;
                            dbCommand.CommandType = CommandType.Text;
                            dbCommand.Prepare();
                            // Exactly one row must change; zero rows (deleted after the read) or
                            // several rows are treated as an error, logged and rethrown.
                            if (dbCommand.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("Errore nell'aggiornamento della riga");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nell'aggiornamento della riga con id {0}", queueRow.Id.ToString()), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Aggiorna la riga della coda di sincronizzazione con id mandato in input
        /// </summary>
        /// <param name="id">id della riga da modificare</param>
        /// <param name="propertyName">nome della proprietà da modificare</param>
        /// <param name="propertyValue">valore della proprietà da modificare</param>
        public void Update(string id, string propertyName, object propertyValue)
        {
            // A null value is refused, so this overload cannot be used to set a column to null.
            if (propertyValue == null || string.IsNullOrEmpty(propertyName) || string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                SyncQueue rowOnDB = Get(id);
                bool isRowPresent = (rowOnDB != null);

                using (DbConnection dbConnection = this.CreateConnection())
                {
                    if (isRowPresent)
                    {
                        // Sets the property by name on the freshly read row; the whole row is then
                        // written back, so concurrent changes to other columns made between the
                        // read and the write are overwritten with the values read here.
                        rowOnDB.SetPropertyValue(propertyName, propertyValue);

                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            #region testo sql
                            string sqlText = @"UPDATE sync_queue SET direction = @direction, buffer = @buffer, type = @type, sub_type = @sub_type, patient_id = @patient_id, status = @status, date_upd = @date_upd, time_last = @time_last, user_id = @user_id WHERE id = @id";
                            #endregion
                            AddParameters(dbCommand, rowOnDB, false);

                            dbCommand.CommandText = sqlText;
                            dbCommand.CommandType = CommandType.Text;
                            dbCommand.Prepare();
                            if (dbCommand.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("Errore nell'aggiornamento della riga");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nell'aggiornamento della riga con id {0}", id), ex);
                throw ex;
            }
        }
        /// <summary>
        /// Setta la riga come in elaborazione
        /// </summary>
        /// <param name="id">id sulla tabella relativa</param>
        public bool Lock(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            bool result = false;
            try
            {
                // A missing id makes Get return null, and reading Status then throws; the catch
                // below turns that into a false result instead of an exception.
                SyncQueue rowOnDB = Get(id);
                // Checks status on the row just read to avoid a write when the row is already
                // taken; the real guard is the WHERE clause of the UPDATE below.
                result = !rowOnDB.Status.Equals("P");
                if (result)
                {
                    using (DbConnection dbConnection = this.CreateConnection())
                    {
                        rowOnDB.SetPropertyValue("Status", "P");
                        // Stamps the lock time; Reset with fromTimeLast compares time_last against
                        // this value to find rows that have been held too long.
                        rowOnDB.TimeLast = DateTime.Now;
                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            #region testo sql
                            // The status <> 'P' condition makes the lock conditional in the
                            // database: if two callers both read a free row, only the first UPDATE
                            // matches, and the second gets zero affected rows and returns false.
                            string sqlText = @"UPDATE sync_queue SET direction = @direction, buffer = @buffer, type = @type, sub_type = @sub_type, patient_id = @patient_id, status = @status, date_upd = @date_upd, time_last = @time_last, user_id = @user_id WHERE id = @id AND status <> 'P'";
                            #endregion
                            AddParameters(dbCommand, rowOnDB, false);

                            dbCommand.CommandText = sqlText;
                            dbCommand.CommandType = CommandType.Text;
                            dbCommand.Prepare();
                            result = dbCommand.ExecuteNonQuery() > 0;
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nell'aggiornamento della riga con id {0}", id), ex);
                // Lock never throws after its argument check; every database or conversion error
                // is logged and reported as a failed lock.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Aggiorna la riga della coda di sincronizzazione mandata in input
        /// </summary>
        /// <param name="queueRow">riga contenente i dati da modificare</param>
        public void Update(SyncQueue queueRow)
        {
            // Writes every column from queueRow as given, with no read first, so fields left at
            // defaults on the object overwrite the stored values.
            if (queueRow == null || string.IsNullOrEmpty(queueRow.Id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"UPDATE sync_queue SET direction = @direction, buffer = @buffer, type = @type, sub_type = @sub_type, patient_id = @patient_id, status = @status, date_upd = @date_upd, time_last = @time_last, user_id = @user_id WHERE id = @id";
                        #endregion
                        AddParameters(dbCommand, queueRow, false);

                        dbCommand.CommandText = sqlText;
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Prepare();
                        // Exactly one row must match the id; a missing row raises an error, unlike
                        // the property-based Update overloads, which skip it quietly.
                        if (dbCommand.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Errore nell'aggiornamento della riga");
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nell'aggiornamento della riga con id {0}", queueRow.Id.ToString()), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Resetta tutte le eventuali righe in stato di elaborazione
        /// </summary>
        public void Reset(string userid)
        {
            // With an empty status and a zero age, no status or time filter is added: every row of
            // the user becomes "N", and if userid is empty too, every row in the table does.
            this.Reset(userid, string.Empty, 0);
        }
        /// <summary>
        /// Resetta tutte le eventuali righe in stato di elaborazione, con il check sulla data di ultimo aggiornamento
        /// </summary>
        public void Reset(string userid, string fromStatus, int fromTimeLast)
        {
            // Builds the WHERE clause from whichever filters are given and sets the matching rows
            // back to "N". The userid and fromStatus filters apply only when non-empty, and the
            // time filter only when fromTimeLast is above zero, so a negative value behaves like
            // zero.
            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = "UPDATE sync_queue SET status = 'N' ";
                        string filters = string.Empty;

                        if (!string.IsNullOrEmpty(userid))
                        {
                            // Each clause ends in " and" so the next one can be appended; the last
                            // trailing "and" is cut off below.
                            filters = " WHERE user_id = @userid and";
                        }
                        if (!string.IsNullOrEmpty(fromStatus))
                        {
                            // Adds its own WHERE when the userid filter was skipped, by checking
                            // whether the text built so far already contains one.
                            filters += (!filters.Contains("WHERE") ? " WHERE " : "") + " status = @status and";
                        }
                        if (fromTimeLast > 0)
                        {
                            filters += (!filters.Contains("WHERE") ? " WHERE " : "") + " time_last <= @dateCheckTimeLast and";
                        }
                        // Example with userid "u", fromStatus "P" and fromTimeLast 30: the text is
                        // " WHERE user_id = @userid and status = @status and time_last <=
                        // @dateCheckTimeLast and"; removing from the last "and" leaves three
                        // conditions joined by "and". With no filters, the string is empty,
                        // LastIndexOf gives -1 and nothing is removed.
                        if (filters.LastIndexOf("and") > 0)
                        {
                            filters = filters.Remove(filters.LastIndexOf("and"));
                        }
                        sqlText += filters;

                        #endregion
                        // Parameters are added under the same conditions as their clauses, so the
                        // command never has a parameter without a placeholder or the reverse.
                        if (!string.IsNullOrEmpty(userid))
                        {
                            AddParameter(dbCommand, "@userid", DbType.String, userid);
                        }
                        if (!string.IsNullOrEmpty(fromStatus))
                        {
                            AddParameter(dbCommand, "@status", DbType.String, fromStatus);
                        }
                        if (fromTimeLast > 0)
                        {
                            // The cutoff is now minus fromTimeLast minutes: with 30, only rows
                            // whose time_last is at least 30 minutes old are reset.
                            AddParameter(dbCommand, "@dateCheckTimeLast", DbType.DateTime, DateTime.Now.AddMinutes(-fromTimeLast));
                        }
                        dbCommand.CommandText = sqlText;
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.Prepare();
                        dbCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nel reset delle righe in stato P"), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Push di una lista di id di pazienti in sync_queue
        /// </summary>
        /// <param name="server_patients"></param>
        public void Insert(List<string> server_patients, string userid, bool fromServer, string originOfOperation, DateTime operationDateTime)
        {
            // "S" marks rows coming from the server and "C" rows from the client; rows from one
            // call all share the same direction.
            string direction = fromServer ? "S" : "C";
            foreach (string item in server_patients)
            {
                // Built outside any try block, so an id that cannot be converted stops the whole
                // loop with an exception, and the rows already inserted stay.
                IdMwPatient idPat = new IdMwPatient(item);
                List<string> buffer = new List<string>();
                // The buffer is a JSON array of two strings: the origin of the operation first,
                // then the patient details as JSON text, or an empty string.
                buffer.Add(originOfOperation);
                string patientInfo = string.Empty;
                try
                {
                    using (MilleDbStorage _dbStorage = new MilleDbStorage(_cnn_parameter))
                    {
                        // Looks up the patient by its raw identifier; if the lookup finds nothing
                        // or throws, the error is swallowed and patientInfo stays empty, so the
                        // row is still queued.
                        List<DBModel.pazienti_nos02> ret = _dbStorage.LoadPatientsInfoFromIdentifiers(new List<string> { item });
                        if (ret.Count > 0)
                            patientInfo = Newtonsoft.Json.JsonConvert.SerializeObject(new DBModel.pazienti
                            {
                                codice = item,
                                codice_fiscale = ret[0].codice_fiscale,
                                cognome = ret[0].cognome,
                                nome = ret[0].nome
                            });
                    }
                }
                catch (Exception ex)
                {
                }

                buffer.Add(patientInfo);

                //la data di invisibilità lavorata sul server è quella dell'operazione in cui è stata modificata e non è quella
                //di quando viene effettivamente letto
                DateTime dateInvisibility = operationDateTime;
                // Status "N" with type "P" is exactly what Pop selects, so each row inserted here
                // becomes available to workers right away.
                SyncQueue row = new SyncQueue
                {
                    Id = Guid.NewGuid().ToString(),
                    Status = "N",
                    Direction = direction,
                    Type = "P",
                    SubType = string.Empty,
                    PatientId = idPat.IdEsa,
                    UserId = new IdMwUser(userid).IdEsa,
                    TimeLast = dateInvisibility, //questa è la data di invisibilità delle righe
                    DateUpd = dateInvisibility,
                    Buffer = Newtonsoft.Json.JsonConvert.SerializeObject(buffer)
                };
                try
                {
                    // A fresh Guid means Put finds no existing row and takes its INSERT path.
                    row = this.Put(row);
                }
                catch (Exception ex)
                {
                    // An error whose message contains sync_queue_patientid_direction is ignored,
                    // so the database refusing a row for that reason skips only this patient; any
                    // other error is rethrown and ends the loop.
                    if (!ex.Message.ToLower().Contains("sync_queue_patientid_direction"))
                        throw ex;
                }
            }
        }
        /// <summary>
        /// Aggiorna oppure inserisce una nuova riga qualora non esista sul db nella coda di sincronizzazione
        /// </summary>
        /// <param name="queueRow">riga da inserire o aggiornare</param>
        public SyncQueue Put(SyncQueue queueRow)
        {
            // The id must be set by the caller: it selects between UPDATE and INSERT and becomes
            // the stored key.
            if (queueRow == null || string.IsNullOrEmpty(queueRow.Id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                // Checks for the id in a separate query before the write; the two steps are not
                // atomic, so the INSERT can still fail on a key or unique constraint.
                bool rowIsPresent = this.PrescriptionHasRow(queueRow.Id);

                using (DbConnection dbConnection = this.CreateConnection())
                {
                    if (rowIsPresent)
                    {
                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            #region testo sql
                            string sqlText = @"UPDATE sync_queue SET direction = @direction, buffer = @buffer, type = @type, sub_type = @sub_type, patient_id = @patient_id, status = @status, date_upd = @date_upd, time_last = @time_last, user_id = @user_id WHERE id = @id";
                            #endregion
                            AddParameters(dbCommand, queueRow, false);

                            dbCommand.CommandText = sqlText;
                            dbCommand.CommandType = CommandType.Text;

                            dbCommand.Prepare();
                            // One affected row counts as success; any other count throws, and the
                            // catch below rethrows it.
                            if (dbCommand.ExecuteNonQuery() == 1)
                            {
                                return queueRow;
                            }
                            else
                            {
                                throw new Exception("Errore nel salvataggio dei dati");
                            }
                        }
                    }
                    else
                    {
                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            #region testo sql
                            string sqlText = @"INSERT INTO sync_queue (id, buffer, patient_id, status, date_upd, time_last, user_id, direction, type, sub_type) VALUES (@id, @buffer, @patient_id, @status, @date_upd, @time_last, @user_id, @direction, @type, @sub_type)";
                            #endregion
                            // Because the id was already checked to be non-empty, this passes
                            // false, so the row is stored under the id the caller supplied.
                            AddParameters(dbCommand, queueRow, queueRow.Id == null);

                            dbCommand.CommandText = sqlText;
                            dbCommand.CommandType = CommandType.Text;

                            dbCommand.Prepare();
                            if (dbCommand.ExecuteNonQuery() == 1)
                            {
                                return queueRow;
                            }
                            else
                            {
                                throw new Exception("Errore nel salvataggio dei dati");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                // Errors naming sync_queue_patientid_direction are not logged here, because Insert
                // expects and swallows them; they are still rethrown.
                if (!ex.Message.ToLower().Contains("sync_queue_patientid_direction"))
                    logger.Error(string.Format("Errore nel push della riga con id {0}", queueRow.Id.ToString()), ex);
                throw ex;
            }
        }

        /// <summary>
        /// Push di una riga di patient_id 'startnewsync' per sincronizzare i pazienti in batch mediante newSync.exe
        /// </summary>
        /// <param name="userIdMw"></param>
        public bool AddRowForNewSync(IdMwUser userIdMw)
        {
            try
            {
                // Opens a second DAO on connection settings from GenericUtils instead of this
                // instance's settings, so the marker row goes to that database.
                using (SyncQueueDao queueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    // At most one marker row exists in the table: the check is on patient id
                    // alone, so a marker from any user blocks a new one.
                    if (queueDao.GetList("startnewsync").Count == 0)
                    {
                        DateTime dateInvisibility = DateTime.Now;
                        // The empty Type keeps Pop from returning this row, since Pop only takes
                        // rows of type "P".
                        SyncQueue row = new SyncQueue
                        {
                            Id = Guid.NewGuid().ToString(),
                            Status = "N",
                            Direction = "C",
                            Type = string.Empty,
                            SubType = string.Empty,
                            PatientId = "startnewsync",
                            UserId = userIdMw.IdEsa,
                            Buffer = string.Empty,
                            TimeLast = dateInvisibility, //questa è la data di invisibilità delle righe
                            DateUpd = dateInvisibility
                        };
                        row = queueDao.Put(row);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Errore nell'inserimento della riga per lanciare sincronizzazione batch con newSync exe", ex);
                // Any failure, including a lookup error, gives false; true means either that the
                // marker was written or that one already existed.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Cancella la riga sulla tabella di sincronizzazione localmente
        /// </summary>
        /// <param name="queueRow">La riga da cancellare</param>
        public bool Delete(SyncQueue queueRow)
        {
            if (queueRow == null)
            {
                throw new ArgumentNullException();
            }

            // An empty Id reaches Delete(string) and fails its argument check with
            // ArgumentNullException.
            return Delete(queueRow.Id);
        }

        /// <summary>
        /// Cancella la riga sulla tabella di sincronizzazione localmente
        /// </summary>
        /// <param name="id">la riga da cancellare</param>
        public bool Delete(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"DELETE FROM sync_queue WHERE id = @id";
                        #endregion
                        AddParameter(dbCommand, "@id", DbType.Guid, new Guid(id));

                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        // Returns false when no row had this id; a malformed id throws from the
                        // Guid constructor, and the catch block logs and rethrows it.
                        if (dbCommand.ExecuteNonQuery() == 1)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nella cancellazione della queueRow con id {0}", id.ToString()));
                throw ex;
            }
        }
        /// <summary>
        /// Cancella le righe di sincronizzazione associate ad un particolare paziente
        /// </summary>
        /// <param name="patientId">l'id del paziente</param>
        public bool DeleteByPatientId(string patientId)
        {
            if (string.IsNullOrEmpty(patientId))
            {
                throw new ArgumentNullException();
            }
            // Converts the id to its IdEsa form, which is how Insert stores patient_id; an id that
            // cannot be converted throws before the try block.
            IdMwPatient pat = new IdMwPatient(patientId);
            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"DELETE FROM sync_queue WHERE patient_id = @patientId";
                        #endregion
                        AddParameter(dbCommand, "@patientId", DbType.String, pat.IdEsa);

                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        // True only when exactly one row was removed; if the patient had several
                        // rows, all of them are deleted but the result is false, as it is when
                        // none matched.
                        if (dbCommand.ExecuteNonQuery() == 1)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nella cancellazione della queueRow con patientId {0}", patientId.ToString()));
                throw ex;
            }
        }

        /// <summary>
        /// Cancella dalla tabella di sincronizzazione pazienti il cui medico di riferimento è 'userid'
        /// </summary>
        /// <param name="userId">l'id del titolare</param>
        public bool DeletePatientsByPa_Medi(IdMwUser userId)
        {
            if (userId == null)
            {
                throw new ArgumentNullException();
            }
            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        // A join delete: each stored patient_id is hex-decoded and read as latin1
                        // text to get the patient code, which is matched against nos_002.codice;
                        // rows go when that patient's pa_medi equals the user.
                        string sqlText = @"DELETE FROM sync_queue " +
                            " USING nos_002 " +
                            " WHERE nos_002.codice = convert_from(decode(sync_queue.patient_id, 'hex'), 'latin1') " +
                            " AND nos_002.pa_medi = @userId ";
                        #endregion
                        // pa_medi is compared with the IdStr form, not the IdEsa form stored in
                        // sync_queue.user_id.
                        AddParameter(dbCommand, "@userId", DbType.String, userId.IdStr);

                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        // Like DeleteByPatientId, this gives true only when exactly one row was
                        // removed, although the statement can remove many.
                        if (dbCommand.ExecuteNonQuery() == 1)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nella cancellazione dalla sync_queue dei pazienti appartenenti al titolare {0}", userId.IdStr.ToString()));
                throw ex;
            }
        }

        /// <summary>
        /// Cancella la riga sulla tabella di sincronizzazione localmente
        /// </summary>
        /// <param name="status">status delle righe da cancellare</param>
        public void Delete(string status, IdMwUser UserIdMw)
        {
            // No argument checks: a null UserIdMw throws inside the try block and is logged and
            // rethrown, and a null status matches no rows, because "status = NULL" is never true
            // in SQL.
            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"DELETE FROM sync_queue WHERE status = @status AND user_id = @user_id";
                        #endregion
                        AddParameter(dbCommand, "@user_id", DbType.String, UserIdMw.IdEsa);
                        AddParameter(dbCommand, "@status", DbType.String, status);
                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        int numRowDel = dbCommand.ExecuteNonQuery();
                        logger.Debug(string.Format("Cancellate con successo {0} righe", numRowDel));
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error("Errore nella cancellazione delle queueRow: " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Uses Pop as a cursor over the user's free rows: each popped row is locked to "P", so the
        /// next Pop cannot return it again, and the loop ends when Pop finds no more candidates.
        /// </summary>
        public void DeleteOwnPatientsFromQueue(IdMwUser UserIdMw)
        {
            using (MilleDbStorage _dbStorage = new MilleDbStorage(_cnn_parameter))
            {
                // Loads once the patients whose pa_medi is this user; each popped row is matched
                // against this list.
                List<DBModel.pazienti_nos02> medi_patients = _dbStorage.LoadPatientsFromPaMedi(new List<string> { UserIdMw.IdStr });
                List<SyncQueue> skipped = new List<SyncQueue>();
                while (true)
                {
                    SyncQueue queue_element = Pop(UserIdMw);
                    if (queue_element == null)
                        break;
                    // Compares in IdStr form, converting the stored IdEsa patient id back; Pop
                    // only returns rows whose id converted without error, so this conversion does
                    // not fail.
                    if (medi_patients.FindAll(x => x.codice == new IdMwPatient(queue_element.PatientId).IdStr).Count > 0)
                    {
                        Delete(queue_element.Id);
                    }
                    else
                    {
                        // A kept row stays "P" until the loop ends, so while it is held, Pop skips
                        // any other row of the same patient in this pass.
                        skipped.Add(queue_element);
                    }
                }
                // Popped rows that are kept are written back as they were read, still free.
                foreach (SyncQueue element in skipped)
                {
                    // Writes back the object Pop read before locking it, so status and time_last
                    // return to their values from before the lock.
                    Update(element);
                }
            }
        }

        private List<SyncQueue> GetList(DbDataReader reader)
        {
            try
            {
                List<SyncQueue> rowList = new List<SyncQueue>();
                // Returns an empty list, never null, when the reader has no rows, so callers can
                // filter or count without a null check.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        SyncQueue row = NewRow(reader);
                        rowList.Add(row);
                    }
                }
                return rowList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private bool PrescriptionHasRow(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException();
            }
            int resultCount = 0;

            try
            {
                using (DbConnection dbConnection = this.CreateConnection())
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        #region testo sql
                        string sqlText = @"SELECT 1 FROM sync_queue WHERE id = @id";
                        #endregion
                        AddParameter(dbCommand, "@id", DbType.Guid, new Guid(id));

                        dbCommand.CommandType = CommandType.Text;
                        dbCommand.CommandText = sqlText;
                        dbCommand.Prepare();
                        // ExecuteScalar gives null when no row matches, and Convert.ToInt32(null)
                        // returns 0, which makes the result false.
                        resultCount = Convert.ToInt32(dbCommand.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex) //e' un errore bloccante
            {
                logger.Error(string.Format("Errore nel caricamento della queuerow con id {0}", id), ex);
                throw ex;
            }

            return resultCount > 0;
        }
        private SyncQueue GetSingleRow(DbDataReader reader)
        {
            try
            {
                SyncQueue row = null;

                if (reader.HasRows)
                {
                    // Reads only the first row; the query is by primary id, so at most one is
                    // expected.
                    if (reader.Read())
                    {
                        row = NewRow(reader);
                    }
                }
                return row;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private SyncQueue NewRow(DbDataReader reader)
        {
            try
            {
                // The indexer returns DBNull rather than null for empty columns, so these checks
                // do not catch null values; a null id, status or date instead fails at the casts
                // below.
                if (reader["id"] == null)
                    throw new DataException("Errore nel DB: id della queuerow non può essere nullo");

                if (reader["date_upd"] == null || reader["time_last"] == null)
                    throw new DataException("Errore nel DB: date_upd e time_last della queuerow non possono essere nulli");

                // The id column is read as a Guid and turned into text, which is the form that
                // Get, Lock, Put and Delete parse again with new Guid; type, sub_type, direction,
                // buffer, patient_id and user_id become null when empty.
                var ret = new SyncQueue
                {
                    Id = ((Guid)reader["id"]).ToString(),
                    Buffer = reader["buffer"] is System.DBNull ? null : (string)reader["buffer"],
                    PatientId = reader["patient_id"] is System.DBNull ? null : (string)reader["patient_id"],
                    Status = (string)reader["status"],
                    Type = reader["type"] is System.DBNull ? null : (string)reader["type"],
                    SubType = reader["sub_type"] is System.DBNull ? null : (string)reader["sub_type"],
                    Direction = reader["direction"] is System.DBNull ? null : (string)reader["direction"],
                    DateUpd = (DateTime)reader["date_upd"],
                    TimeLast = (DateTime)reader["time_last"],
                    UserId = reader["user_id"] is System.DBNull ? null : (string)reader["user_id"]
                };
                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        private void AddParameters(DbCommand command, SyncQueue queueRow, bool generateId)
        {
            if (queueRow == null || command == null)
            {
                throw new ArgumentNullException();
            }

            // Passes the stored user id through IdMwUser.GetIdMw and writes its IdEsa form, so the
            // user_id column keeps one textual form whatever form the object holds.
            IdMwUser userIdMw = queueRow.UserId != null ? IdMwUser.GetIdMw(queueRow.UserId) : null;


            // With generateId false, the row's own Id is parsed, so a non-Guid Id fails here
            // before any statement runs.
            Guid newId = generateId ? Guid.NewGuid() : new Guid(queueRow.Id);

            // All ten parameters are always added; each UPDATE and INSERT in this class uses every
            // one of them, so the set must stay in step with those statements.
            AddParameter(command, "@id", DbType.Guid, newId);
            AddParameter(command, "@date_upd", DbType.DateTime, queueRow.DateUpd);
            AddParameter(command, "@time_last", DbType.DateTime, queueRow.TimeLast);
            AddParameter(command, "@user_id", DbType.String, userIdMw != null ? userIdMw.IdEsa : null);
            AddParameter(command, "@patient_id", DbType.String, queueRow.PatientId);
            AddParameter(command, "@direction", DbType.String, queueRow.Direction);
            AddParameter(command, "@buffer", DbType.String, queueRow.Buffer);
            AddParameter(command, "@type", DbType.String, queueRow.Type);
            AddParameter(command, "@sub_type", DbType.String, queueRow.SubType);
            AddParameter(command, "@status", DbType.String, queueRow.Status);
        }
    }
}
