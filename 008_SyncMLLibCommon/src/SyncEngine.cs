/*
 * Connects a sync protocol to a local database. Each public *Do method takes a SyncMethod and
 * works in one of two directions. On GET it reads records through MilleDbStorage and returns them
 * as a compressed Base64 string. On PUT it takes such a string from the other side, unpacks it
 * into typed row lists and hands them to the storage to save. Payloads are JSON objects whose keys
 * are row type names and whose values are JSON array texts, so the generic DeserializeDataToSync
 * helpers do most of the packing and unpacking, while system tables travel as deflated JSON lines
 * or raw SQL inside OptionSync.Base64Data. One MilleDbStorage, created in the constructor and
 * dropped by Dispose, is shared by all calls, and the merge checks at the end combine it with
 * PazienteAdapter and SyncQueueDao to re-send patients whose merge is not settled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using Utility;
using MilleBridge;
using MilleBridge.Adapter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Beans;
using MilleBridge.DBModel;
using SyncMLContract;
using log4net;

namespace SyncMLLibCommon
{
    public class SyncEngine : IDisposable
    {
        /// <summary>
        /// Marks a system-table payload whose Base64 body is UTF-8 SQL text to execute rather than
        /// deflated JSON lines; _systemTableDoPut looks for it at the start of Base64Data.
        /// </summary>
        private const string STREAM_TYPE_PREFIX = "sql: ";

        /// <summary>
        /// Exposes the shared storage so callers can reach operations this class does not wrap; it
        /// is null after Dispose.
        /// </summary>
        public MilleDbStorage DbStorege => _dbStorage;

        /// <summary>
        /// Created in the constructors and used by most methods; Dispose sets it to null, so any
        /// later call that uses it fails with a NullReferenceException.
        /// </summary>
        private MilleDbStorage _dbStorage = null;
        /// <summary>
        /// Kept so the merge checks can open their own PazienteAdapter and SyncQueueDao on the same
        /// database.
        /// </summary>
        private DBConnectionParams _connectionParams = null;

        /// <summary>
        /// Builds the storage without attaching any record-affected handler; an exception from the
        /// storage constructor reaches the caller.
        /// </summary>
        public SyncEngine(DBConnectionParams vdb_cnn_params)
        {
            try
            {
                _dbStorage = new MilleDbStorage(vdb_cnn_params);
                _dbStorage.NotifyRecordAffected += null;
                _connectionParams = vdb_cnn_params;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same as the other constructor, but subscribes notifyHandler to the storage's
        /// NotifyRecordAffected event before the engine is used.
        /// </summary>
        public SyncEngine(DBConnectionParams vdb_cnn_params, NotifyRecordAffectedEventHandler notifyHandler)
        {
            try
            {
                _dbStorage = new MilleDbStorage(vdb_cnn_params);
                _dbStorage.NotifyRecordAffected += notifyHandler;
                _connectionParams = vdb_cnn_params;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        //metodo distruttore
        ~SyncEngine()
        {
            // The finalizer passes false; both values of the flag do the same thing in
            // Dispose(bool).
            this.Dispose(false);
        }

        /// <summary>
        /// Only drops the reference to the storage; nothing is closed here.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            _dbStorage = null;
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Keeps the finalizer from running on an object already released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns null both when no row matches and when the identifier matches more than one row,
        /// so a null result does not tell the caller which case happened.
        /// </summary>
        public pazienti_nos02 PatientInfoGetFromId(string patientId)
        {
            List<pazienti_nos02> retValue = _dbStorage.LoadPatientsInfoFromIdentifiers(new List<string> { patientId });
            if (retValue.Count == 1)
                return retValue[0];
            else
                return null;
        }

        public pazienti PatientInfoGetFromCodice(string codice)
        {
            return _dbStorage.LoadPatientInfoFromCodice(codice);
        }

        public users UserInfoGetFromId(string userId)
        {
            return _dbStorage.LoadUserInfo(userId);
        }

        public users UserInfoGetFromCF(string codiceFiscale)
        {
            return _dbStorage.LoadUserInfoByCF(codiceFiscale);
        }

        public List<Figura> GetFigureFromMedico(string userId)
        {
            // Wraps the raw user id in IdMwUser before asking the storage, so callers pass the
            // plain string form.
            IdMwUser idMedico = new IdMwUser(userId);
            return _dbStorage.GetFigureFromMedico(idMedico);
        }

        public int AddFigure(figure figura)
        {
            return _dbStorage.SetFigura(figura);
        }

        public string GetSchemaVersion()
        {
            return _dbStorage.GetSchemaVersion();
        }

        public string GetRecuperaNomeRegione()
        {
            return _dbStorage.GetRecuperaNomeRegione();
        }

        public string FullUserDo(SyncMethod method, string codiceFiscale, string stream)
        {
            // Overload for the non-guest case.
            return FullUserDo(method, codiceFiscale, stream, false);
        }

        /// <summary>
        /// Any SyncMethod other than GET or PUT falls through and returns the empty string; with
        /// ospite true the PUT path rewrites the received user's nomepass.
        /// </summary>
        public string FullUserDo(SyncMethod method, string codiceFiscale, string stream, bool ospite)
        {
            string jsonFullUser = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    jsonFullUser = _fullUserDoGet(codiceFiscale);
                    break;
                case SyncMethod.PUT:
                    jsonFullUser = _fullUserDoPut(codiceFiscale, stream, ospite);
                    break;
            }

            return jsonFullUser;
        }

        /// <summary>
        /// GET passes both release times to the storage; PUT uses only myReleaseTime, as both time
        /// arguments of the save. Other methods return the empty string.
        /// </summary>
        public string UserDo(SyncMethod method, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime, string stream, bool update_time_last)
        {
            string jsonUser = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    jsonUser = _userDoGet(userId, myReleaseTime, oppositeReleaseTime);
                    break;

                case SyncMethod.PUT:
                    jsonUser = _userDoPut(userId, myReleaseTime, stream, update_time_last);
                    break;
            }

            return jsonUser;
        }


        /// <summary>
        /// GET reads the patient's rows for time_rilascio; PUT saves the received rows, retrying
        /// once with a different nos_002 row class on one specific foreign-key failure. forceInsert
        /// is passed through to the save.
        /// </summary>
        public string PatientDo(SyncMethod method, string patientId, DateTime time_rilascio, DateTime time_start_syncro, string stream, bool update_time_last, bool forceInsert = false)
        {
            string jsonPatient = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    jsonPatient = _patientDoGet(patientId, time_rilascio);
                    break;

                case SyncMethod.PUT:
                    jsonPatient = _patientDoPut(patientId, time_start_syncro, time_rilascio, stream, update_time_last, forceInsert);
                    break;
            }

            return jsonPatient;
        }

        /// <summary>
        /// Saves nothing: it rewrites the received patient under newpatientId and hands the
        /// rewritten payload back through newstream, returning "0" or "-1".
        /// </summary>
        public string PatientDoNewPatient(string newpatientId, string adminuserid, DateTime time_rilascio, DateTime time_start_syncro, string stream, bool update_time_last, ref string newstream, bool forceInsert = false)
        {
            return _patientDoPutNewPatient(newpatientId, adminuserid, time_start_syncro, time_rilascio, stream, update_time_last, forceInsert, ref newstream);
        }

        /// <summary>
        /// GET always returns the empty string and places each table's data in its
        /// OptionSync.Base64Data; PUT returns the stored record count; DELETE returns "True" or
        /// "False" from the truncate.
        /// </summary>
        public string SystemTableDo(SyncMethod method, List<OptionSync> Tables)
        {
            string execResult = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    _systemTableDoGet(Tables);
                    break;

                case SyncMethod.PUT:
                    execResult = _systemTableDoPut(Tables);
                    break;

                case SyncMethod.DELETE:
                    // Only tables flagged MustTruncate are emptied; an empty resulting list is
                    // still handed to the storage.
                    List<string> truncateTables = new List<string>();
                    foreach (var item in Tables)
                    {
                        if (item.MustTruncate)
                        {
                            truncateTables.Add(item.TableName);
                        }
                    }
                    execResult = _systemTableDoDelete(truncateTables).ToString();
                    break;
            }

            return execResult;
        }

        /// <summary>
        /// patientOrUserId is passed as a patient or user key for GET and PUT and as a user id for
        /// GET_DELETED_PATIENT. Other methods return the empty string.
        /// </summary>
        public string DelStoryDo(SyncMethod method, string patientOrUserId, DateTime time_rilascio, string stream)
        {
            string retValue = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    retValue = _delStoryDoGet(patientOrUserId, time_rilascio);
                    break;

                case SyncMethod.GET_DELETED_PATIENT:
                    retValue = _delStoryPatientDeletedDoGet(patientOrUserId, time_rilascio);
                    break;

                case SyncMethod.PUT:	// Ricezione del delstory dall'altro e applicazione in locale delle modifiche del delstory
                    retValue = _delStoryDoPut(patientOrUserId, stream);
                    break;
            }

            return retValue;
        }

        public List<gettoni> tokens_get(string codice, string origine, TipoGettone tipo)
        {
            return _dbStorage.GettoniGet(codice, origine, tipo);
        }

        /// <summary>
        /// Any exception from the save is logged and turned into false, so callers see failure only
        /// through the return value.
        /// </summary>
        public bool tokens_set(MilleBridge.DBModel.gettoni gettone)
        {
            bool ret;

            try
            {
                _dbStorage.Save(gettone);
                ret = true;
            }
            catch (Exception e)
            {
                logger.Error(e);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the first local token, in the order the storage returns them, whose gettone_id
        /// also appears among the partner's tokens. Example: local ids [A, B] and partner ids [C,
        /// B] give the local B token. Returns null when the partner list is null or empty or no id
        /// is shared; the cost is local count times partner count comparisons.
        /// </summary>
        public gettoni DetectLastSync(List<gettoni> partnerTokens, string codice, string origine, TipoGettone tipoGettone)
        {
            if (partnerTokens == null || partnerTokens.Count == 0)
                return null;

            List<MilleBridge.DBModel.gettoni> myTokens = _dbStorage.GettoniGet(codice, origine, tipoGettone);
            foreach (MilleBridge.DBModel.gettoni myToken in myTokens)
            {
                foreach (MilleBridge.DBModel.gettoni partnerToken in partnerTokens)
                {
                    if (myToken.gettone_id.Equals(partnerToken.gettone_id))
                        return myToken;
                }
            }
            return null;
        }

        private string _delStoryPatientDeletedDoGet(string userid, DateTime time_rilascio)
        {
            string retValue = _dbStorage.PatientDeletedDelStoryLoad(userid, time_rilascio);
            // Replace works on the whole JSON text, so every occurrence of the substring changes,
            // not only the table name key.
            retValue = retValue.Replace("accorpa_pazienti", "pazienti"); // scambio il nome della tabella perché sul remoto devo fare l'update
            // Unlike _delStoryDoGet there is no empty check here; the result is always compressed.
            return retValue.CompressedBase64String();
        }

        private string _delStoryDoGet(string patientOrUserId, DateTime time_rilascio)
        {
            string retValue = _dbStorage.PatientDelStoryLoad(patientOrUserId, time_rilascio);
            retValue = retValue.Replace("accorpa_pazienti", "pazienti"); // scambio il nome della tabella perché sul remoto devo fare l'update

            // An empty load is returned as is, so the caller can tell "nothing to send" apart from
            // a compressed payload.
            if (!string.IsNullOrEmpty(retValue))
                retValue = retValue.CompressedBase64String();

            return retValue;
        }

        private string _patientDoGet(string patientId, DateTime time_rilascio)
        {
            string retValue = _dbStorage.PatientLoad(patientId, time_rilascio);

            if (!string.IsNullOrEmpty(retValue))
                retValue = retValue.CompressedBase64String();

            return retValue;
        }

        /// <summary>
        /// For each requested table with a non-empty array in the loaded JObject, writes every
        /// record as one JSON line ending in CRLF into a deflate stream and stores the Base64 of
        /// the compressed bytes in that table's Base64Data. Tables with no rows keep whatever
        /// Base64Data they had. _systemTableDoPut reads this format back line by line.
        /// </summary>
        private void _systemTableDoGet(List<OptionSync> Tables)
        {
            JObject joTables = _dbStorage.SystemTableLoad(Tables);
            if (joTables != null)
            {
                foreach (OptionSync table in Tables)
                {
                    JArray dataForTable = joTables[table.TableName] as JArray;
                    if (dataForTable != null && dataForTable.Count > 0)
                    {
                        using (var compressedStream = new MemoryStream())
                        {
                            // leaveOpen is true so that disposing the deflate stream flushes its
                            // last block into compressedStream without closing it; ToArray must
                            // run after this using ends or the last compressed block would be
                            // missing.
                            using (var zipStream = new DeflateStream(compressedStream, CompressionMode.Compress, true))
                            {
                                for (int i = 0; i < dataForTable.Count; i++)
                                {
                                    // Each array element must be a JSON object; the cast throws
                                    // otherwise.
                                    JObject joRecord = (JObject)dataForTable[i];
                                    string jsonRecord = JsonConvert.SerializeObject(joRecord);
                                    // The CRLF separator lets StreamReader.ReadLine on the
                                    // receiving side split records, since one serialized record
                                    // has no raw line breaks.
                                    byte[] jsonByteArray = Encoding.UTF8.GetBytes(jsonRecord + "\r\n");
                                    zipStream.Write(jsonByteArray, 0, jsonByteArray.Length);
                                }
                            }
                            table.Base64Data = Convert.ToBase64String(compressedStream.ToArray());
                        }
                    }
                }
            }
        }

        private bool _systemTableDoDelete(List<string> system_tables)
        {
            return _dbStorage.SystemTablesTruncate(system_tables);
        }

        private string _userDoGet(string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            string retValue = _dbStorage.UserLoad(userId, myReleaseTime, oppositeReleaseTime);

            if (!string.IsNullOrEmpty(retValue))
                retValue = retValue.CompressedBase64String();

            return retValue;
        }

        private string _fullUserDoGet(string codiceFiscale)
        {
            string retValue = _dbStorage.FullUserLoad(codiceFiscale);

            retValue = retValue.CompressedBase64String();

            return retValue;
        }

        /// <summary>
        /// Expects the decompressed stream to be a JSON object whose "delstory" property holds the
        /// delstory array as a JSON string. Returns "" for an empty stream, an empty list or an
        /// empty patientId, the storage's result otherwise, and "-1" after logging any exception.
        /// </summary>
        private string _delStoryDoPut(string patientId, string stream)
        {
            string ret = "";

            try
            {
                if (string.IsNullOrEmpty(stream))
                    return ret;

                List<object> beansToStore = new List<object>();
                string unZipped = stream.UncompressedString();

                JObject obj = JObject.Parse(unZipped);

                // The string cast requires the property to be a JSON string; an inline array there
                // makes it throw, which ends in "-1".
                List<delstory> beans = JsonConvert.DeserializeObject<List<delstory>>((string)obj["delstory"]);
                if (beans.Count <= 0)
                    return ret;

                // The payload is still parsed and checked when patientId is empty, but nothing is
                // applied and "" is returned.
                if (!string.IsNullOrEmpty(patientId))
                {
                    ret = _dbStorage.ProcessDelStoryBeans(beans).ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to process delstory for " + patientId, e);
                ret = "-1";
            }
            return ret;
        }

        /// <summary>
        /// Handles each OptionSync in turn. Local tables are first loaded from the file named in
        /// Base64Data, then the Base64 body is either run as SQL or inflated into records and
        /// stored. A failing table is logged and recorded but does not stop the others. After the
        /// loop the last error is rethrown, wrapped with the failing names when any table was SQL,
        /// and the return value is the total stored record count as text.
        /// </summary>
        private string _systemTableDoPut(List<OptionSync> Tables)
        {
            string ret = "0"; // meglio impostare a 0 xchè invece comunica con il client che vuoto e non allinea LastTimeLog
            bool hasAnySql = false;
            Exception catchedExc = null;
            List<string> tablesInError = new List<string>();
            try
            {
                // maxRow and step only drive progress events: with 50000 and 5000, an event fires
                // every 5000 lines read.
                int TotRecUpdate = 0;
                int maxRow = 50000;
                int step = maxRow / 10;
                foreach (OptionSync table in Tables)
                {
                    // Tables with null data are skipped here; emptying them is done through the
                    // DELETE path.
                    if (table.Base64Data == null)
                        continue; // se la tabella è svuotata non ci sono dati in base64, ma va svuotata lo stesso

                    // Taken before a local file is read, so for local tables this is the file name
                    // without extension, and it is what ends up in tablesInError.
                    string tableOrFileName = Path.GetFileNameWithoutExtension(table.Base64Data);
                    if (table.IsLocal)
                    {
                        // il the Base64Data contiene il nome del file; prima leggo tutti i dati e poi reimposto il file 
                        table.Base64Data = File.ReadAllText(table.Base64Data);    // legge il file tutto in memoria, ma va bene ed è più veloce (al massimo sono 200 MB, ma di solito molto meno)
                    }

                    // Checked after any local file has been read, so the prefix is looked for in
                    // the file content.
                    bool itsSql = table.Base64Data.StartsWith(STREAM_TYPE_PREFIX);
                    // Records whether any table in the batch was SQL, even one that succeeded;
                    // this decides the exception type thrown after the loop.
                    hasAnySql |= itsSql;
                    try
                    {
                        // Nel caso sia un file, il chunk di dati è contenuto direttamente nel Base64
                        string base64 = table.Base64Data.Replace(STREAM_TYPE_PREFIX, "").Trim().Replace(Environment.NewLine, string.Empty);
                        // Restores stripped padding: a 10-character body has 10 % 4 = 2, so it is
                        // padded to 10 + 4 - 2 = 12 characters with '='. Lengths already divisible
                        // by 4 are left alone.
                        if ((base64.Length % 4) > 0)
                            base64 = base64.PadRight(base64.Length + 4 - (base64.Length % 4), '=');
                        byte[] compressedArray = Convert.FromBase64String(base64);
                        // Clears the possibly large string once its bytes are decoded, so the
                        // OptionSync object no longer holds it.
                        table.Base64Data = string.Empty;

                        if (itsSql)
                        {
                            logger.Info("Processing Table " + table.TableName + " by sql command");
                            // SQL payloads are not deflated: the decoded bytes are the UTF-8
                            // command text itself.
                            _dbStorage.SqlExecute(Encoding.UTF8.GetString(compressedArray));
                        }
                        else
                        {
                            logger.Info("Processing Table " + table.TableName + " Where: " + table.WhereCondition);
                            List<object> TableData = new List<object>();
                            using (var ms = new MemoryStream(compressedArray))
                            {
                                using (var zipStream = new DeflateStream(ms, CompressionMode.Decompress))
                                {
                                    using (var reader = new StreamReader(zipStream))
                                    {
                                        string line;
                                        int row = 0;
                                        while ((line = reader.ReadLine()) != null)
                                        {
                                            // Each line is deserialized into the runtime type of
                                            // the table object itself (table.GetType()), not into
                                            // a type looked up from TableName.
                                            TableData.Add(JsonConvert.DeserializeObject(line, table.GetType()));
                                            if (row++ % step == 0) _dbStorage.HandleEvent(null, new RecordArgs("Preprocessing data for " + table.TableName, string.Empty, (row % maxRow), maxRow));
                                        }
                                    }
                                }
                            }
                            compressedArray = null;
                            // Reports a fresh 0-of-1 progress before the storage import starts.
                            _dbStorage.HandleEvent(null, new RecordArgs("Start import for table " + table.TableName, string.Empty, 0, 1));
                            // MustTruncate and WhereCondition go to the storage with the rows; the
                            // returned count adds up across tables.
                            TotRecUpdate += _dbStorage.StoreSystemTable(TableData, table.MustTruncate, table.WhereCondition);
                            logger.Info("Processed Table " + table.TableName + " TotRow: " + TotRecUpdate.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        tablesInError.Add(tableOrFileName);
                        // Only the last failing table's exception is kept; earlier ones are only
                        // logged.
                        catchedExc = ex;
                    }
                }
                ret = TotRecUpdate.ToString() ?? "";
                if (catchedExc != null)
                {
                    // With any SQL table in the batch the caller gets a SystemTableException
                    // listing the failing names; otherwise the caught exception is rethrown.
                    // Either way the outer catch logs it again before rethrowing.
                    throw hasAnySql ? new SystemTableException(catchedExc.Message, catchedExc.InnerException, tablesInError) : catchedExc;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// Decompresses the stream once, then rebuilds the row lists from it on each attempt. On
        /// the first attempt nos_002 rows go in as nos_002. If the save returns -1 with
        /// LastErrorCode 23503 and an error text naming a foreign-key violation on nos_cod_fam_3,
        /// the loop runs again and reads the same section as nos_0022. A second such failure, any
        /// other result, or an empty patientId ends the loop. Returns "0" for an empty stream or
        /// patientId, the save result otherwise, and "-1" on exceptions.
        /// </summary>
        private string _patientDoPut(string patientId, DateTime time_start_syncro, DateTime time_rilascio, string stream, bool update_time_last, bool forceInsert)
        {
            string ret = "0";
            try
            {
                bool retryFlag = true;

                if (string.IsNullOrEmpty(stream))
                    return ret;

                string unZipped = stream.UncompressedString();
                JObject obj = JObject.Parse(unZipped);

                do
                {
                    // Rebuilt on each attempt so the second pass does not carry over the first
                    // pass's lists.
                    List<object> beansToStore = new List<object>();

                    // beansToStore receives one list per section in this call order; sections
                    // absent from the payload add nothing.
                    DeserializeDataToSync<pazienti>(beansToStore, obj);
                    DeserializeDataToSync<famiglie>(beansToStore, obj);
                    if (retryFlag)
                        DeserializeDataToSync<nos_002>(beansToStore, obj);  // prima si passa con il NOS_002
                    else
                    {
                        // se va male si prova senza NOS_002 che viene ricreato come paziente nuovo del sito ricevente
                        DeserializeDataToSync2<nos_002, nos_0022>(beansToStore, obj);
                    }
                    DeserializeDataToSync<autorizzazioni>(beansToStore, obj);
                    DeserializeDataToSync<cart_accert>(beansToStore, obj);
                    DeserializeDataToSync<cart_certif>(beansToStore, obj);
                    DeserializeDataToSync<cart_concessioni_pip>(beansToStore, obj);
                    DeserializeDataToSync<cart_consig>(beansToStore, obj);
                    DeserializeDataToSync<cart_descriz>(beansToStore, obj);
                    DeserializeDataToSync<cart_gero_camp>(beansToStore, obj);
                    DeserializeDataToSync<cart_immagini>(beansToStore, obj);
                    DeserializeDataToSync<cart_impegnative>(beansToStore, obj);
                    DeserializeDataToSync<cart_incent>(beansToStore, obj);
                    DeserializeDataToSync<cart_intoll>(beansToStore, obj);
                    DeserializeDataToSync<cart_mlocal>(beansToStore, obj);
                    DeserializeDataToSync<cart_origine_accert>(beansToStore, obj);
                    DeserializeDataToSync<cart_paz_ese>(beansToStore, obj);
                    DeserializeDataToSync<cart_pazpbl>(beansToStore, obj);
                    DeserializeDataToSync<cart_press>(beansToStore, obj);
                    DeserializeDataToSync<cart_profilo>(beansToStore, obj);
                    DeserializeDataToSync<cart_registri>(beansToStore, obj);
                    DeserializeDataToSync<cart_riabil>(beansToStore, obj);
                    DeserializeDataToSync<cart_righe_impegnative>(beansToStore, obj);
                    DeserializeDataToSync<cart_scadenze>(beansToStore, obj);
                    DeserializeDataToSync<cart_terap>(beansToStore, obj);
                    DeserializeDataToSync<cart_vaccini>(beansToStore, obj);
                    DeserializeDataToSync<cart_visite>(beansToStore, obj);
                    DeserializeDataToSync<cart_virtual>(beansToStore, obj);
                    DeserializeDataToSync<cart_problemi>(beansToStore, obj);
                    DeserializeDataToSync<ut_story>(beansToStore, obj);

                    if (!string.IsNullOrEmpty(patientId))
                    {
                        ret = _dbStorage.SaveMillewinBeans(beansToStore, time_start_syncro, time_rilascio, update_time_last, forceInsert, false).ToString();
                        // The retry happens only when all three checks on LastErrorCode and
                        // LastError match.
                        if (ret.Equals("-1") && _dbStorage.LastErrorCode == 23503 && _dbStorage.LastError.Contains("violates foreign key constraint") && _dbStorage.LastError.Contains("nos_cod_fam_3"))
                        {
                            if (retryFlag)
                            {
                                // se è la prima volta che provo modifico il paziente da aggiungere
                                retryFlag = false;
                            }
                            else
                            {
                                // se è la seconda volta provo con un paziente nuovo
                                break;
                            }
                        }
                        else
                            break;
                    }
                    else
                        break;

                } while (!retryFlag);
            }
            catch (Exception e)
            {
                logger.Error("Failed to process patient", e);
                ret = "-1";
            }

            return ret;
        }

        /// <summary>
        /// Same save as the first attempt of _patientDoPut but with no retry, and with pa_medi of
        /// the first received nos_002 row replaced by newpa_medi before saving.
        /// </summary>
        public string patientDoPutPaMedi(string patientId, DateTime time_start_syncro, DateTime time_rilascio, string stream, bool update_time_last, bool forceInsert, string newpa_medi)
        {
            string ret = "0";
            try
            {
                if (string.IsNullOrEmpty(stream))
                    return ret;

                List<object> beansToStore = new List<object>();
                string unZipped = stream.UncompressedString();
                JObject obj = JObject.Parse(unZipped);

                DeserializeDataToSync<pazienti>(beansToStore, obj);
                DeserializeDataToSync<famiglie>(beansToStore, obj);

                int ind = beansToStore.Count;


                DeserializeDataToSync<nos_002>(beansToStore, obj);

                ind = beansToStore.Count;
                // Relies on nos_002 having just been appended as the last list. If the payload has
                // no nos_002 section, the last element is another list type and the cast throws;
                // an empty nos_002 array makes [0] throw. The catch turns either into "-1".
                List<nos_002> nos002Rows = (List<nos_002>)beansToStore[ind - 1];
                nos002Rows[0].pa_medi = newpa_medi; // assegno il cittadino di prova

                DeserializeDataToSync<autorizzazioni>(beansToStore, obj);
                DeserializeDataToSync<cart_accert>(beansToStore, obj);
                DeserializeDataToSync<cart_certif>(beansToStore, obj);
                DeserializeDataToSync<cart_concessioni_pip>(beansToStore, obj);
                DeserializeDataToSync<cart_consig>(beansToStore, obj);
                DeserializeDataToSync<cart_descriz>(beansToStore, obj);
                DeserializeDataToSync<cart_gero_camp>(beansToStore, obj);
                DeserializeDataToSync<cart_immagini>(beansToStore, obj);
                DeserializeDataToSync<cart_impegnative>(beansToStore, obj);
                DeserializeDataToSync<cart_incent>(beansToStore, obj);
                DeserializeDataToSync<cart_intoll>(beansToStore, obj);
                DeserializeDataToSync<cart_mlocal>(beansToStore, obj);
                DeserializeDataToSync<cart_origine_accert>(beansToStore, obj);
                DeserializeDataToSync<cart_paz_ese>(beansToStore, obj);
                DeserializeDataToSync<cart_pazpbl>(beansToStore, obj);
                DeserializeDataToSync<cart_press>(beansToStore, obj);
                DeserializeDataToSync<cart_profilo>(beansToStore, obj);
                DeserializeDataToSync<cart_registri>(beansToStore, obj);
                DeserializeDataToSync<cart_riabil>(beansToStore, obj);
                DeserializeDataToSync<cart_righe_impegnative>(beansToStore, obj);
                DeserializeDataToSync<cart_scadenze>(beansToStore, obj);
                DeserializeDataToSync<cart_terap>(beansToStore, obj);
                DeserializeDataToSync<cart_vaccini>(beansToStore, obj);
                DeserializeDataToSync<cart_visite>(beansToStore, obj);
                DeserializeDataToSync<cart_virtual>(beansToStore, obj);
                DeserializeDataToSync<cart_problemi>(beansToStore, obj);
                DeserializeDataToSync<ut_story>(beansToStore, obj);

                if (!string.IsNullOrEmpty(patientId))
                {
                    ret = _dbStorage.SaveMillewinBeans(beansToStore, time_start_syncro, time_rilascio, update_time_last, forceInsert, false).ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to process patient", e);
                ret = "-1";
            }

            return ret;
        }

        /// <summary>
        /// Builds a copy of the received patient under newpatientId without saving it. Each section
        /// is re-serialized with codice replaced and data_upd and time_last set to now; famiglie
        /// rows get a null code_capo and nos_002 rows get adminuserid as pa_medi. ut_story is not
        /// carried over. The result, in the same name-to-JSON-string layout, is compressed into
        /// newstream.
        /// </summary>
        private string _patientDoPutNewPatient(string newpatientId, string adminuserid, DateTime time_start_syncro, DateTime time_rilascio, string stream, bool update_time_last, bool forceInsert, ref string newstream)
        {
            string ret = "0";
            try
            {
                if (string.IsNullOrEmpty(stream))
                    return ret;

                string unZipped = stream.UncompressedString();
                JObject obj = JObject.Parse(unZipped);

                JObject objNewJson = new JObject();

                DeserializeDataToSyncNewPatient<pazienti>(obj, newpatientId, objNewJson);
                // null is passed as capo_famiglia, so every copied famiglie row gets a null
                // code_capo.
                DeserializeDataToSyncNewCapoFamiglia<famiglie>(obj, newpatientId, null, objNewJson);
                DeserializeDataToSyncNewNos_002Admin<nos_002>(obj, newpatientId, adminuserid, objNewJson);
                DeserializeDataToSyncNewPatient<autorizzazioni>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_accert>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_certif>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_concessioni_pip>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_consig>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_descriz>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_gero_camp>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_immagini>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_impegnative>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_incent>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_intoll>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_mlocal>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_origine_accert>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_paz_ese>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_pazpbl>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_press>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_profilo>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_registri>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_riabil>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_righe_impegnative>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_scadenze>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_terap>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_vaccini>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_visite>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_virtual>(obj, newpatientId, objNewJson);
                DeserializeDataToSyncNewPatient<cart_problemi>(obj, newpatientId, objNewJson);

                // Assigned only after every section has succeeded; a failure above leaves the
                // caller's newstream as it was.
                newstream = objNewJson.ToString();
                newstream = newstream.CompressedBase64String();
            }
            catch (Exception e)
            {
                logger.Error("Failed to process patient", e);
                ret = "-1";
            }

            return ret;
        }

        /// <summary>
        /// Saves users_for_sync, user_opzioni and phone rows, with time_rilascio used for both time
        /// arguments of the save. An empty userId skips the save and returns "0".
        /// </summary>
        private string _userDoPut(string userId, DateTime time_rilascio, string stream, bool update_time_last)
        {
            string ret = "0";
            try
            {
                List<object> beansToStore = new List<object>();
                string unZipped = stream.UncompressedString();
                JObject obj = JObject.Parse(unZipped);

                DeserializeDataToSync<users_for_sync>(beansToStore, obj);

                DeserializeDataToSync<user_opzioni>(beansToStore, obj);
                DeserializeDataToSync<phone>(beansToStore, obj);

                if (!string.IsNullOrEmpty(userId))
                {
                    ret = _dbStorage.SaveMillewinBeans(beansToStore, time_rilascio, time_rilascio, update_time_last, false, false).ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to process user " + userId, e);
                ret = "-1";
            }

            return ret;
        }

        /// <summary>
        /// Loads users and user_opzioni rows and saves them with the current time for both time
        /// arguments and update_time_last false. Unlike most other PUT paths, an exception here is
        /// logged and "0" is returned, not "-1".
        /// </summary>
        private string _fullUserDoPut(string codiceFiscale, string stream, bool ospite)
        {
            string ret = "0";
            try
            {
                List<object> beansToStore = new List<object>();
                string unZipped = stream.UncompressedString();
                JObject obj = JObject.Parse(unZipped);

                DeserializeDataToSync<users>(beansToStore, obj);
                // For a guest, the first users row gets nomepass built from its ut_cf plus
                // "_ospite". The Count check only covers a missing users section; any error in
                // this step is logged and the save still goes ahead.
                if (ospite && beansToStore.Count > 0)
                {
                    try
                    {
                        ((List<users>)beansToStore[beansToStore.Count - 1])[0].nomepass = ((List<users>)beansToStore[beansToStore.Count - 1])[0].ut_cf + "_ospite";
                    }
                    catch (Exception ex)
                    {
                        logger.Error(this, ex);
                    }
                }
                DeserializeDataToSync<user_opzioni>(beansToStore, obj);

                ret = _dbStorage.SaveMillewinBeans(beansToStore, DateTime.Now, DateTime.Now, false, false, false).ToString();
            }
            catch (Exception e)
            {
                logger.Error(this, e);
            }

            return ret;
        }

        /// <summary>
        /// Reads obj[typeof(T).Name], which must be a JSON string holding array text, not an inline
        /// array: the JValue cast throws on an array or object. When present, its rows are added to
        /// beansToStore as one List&lt;T&gt;, so beansToStore is a list of lists in call order.
        /// </summary>
        public void DeserializeDataToSync<T>(List<object> beansToStore, JObject obj)
        {
            JValue jPatientsArray = null;
            if ((jPatientsArray = (JValue)obj[typeof(T).Name]) != null)
                beansToStore.Add(JsonConvert.DeserializeObject<List<T>>(jPatientsArray.ToString()));
        }

        /// <summary>
        /// Like DeserializeDataToSync, but finds the section by T's name and deserializes it as T1,
        /// so one payload section can be read into a different row class.
        /// </summary>
        public void DeserializeDataToSync2<T, T1>(List<object> beansToStore, JObject obj)
        {
            JValue jPatientsArray = null;
            if ((jPatientsArray = (JValue)obj[typeof(T).Name]) != null)
                beansToStore.Add(JsonConvert.DeserializeObject<List<T1>>(jPatientsArray.ToString()));
        }

        /// <summary>
        /// Stamps data_upd and time_last of every row with the current time before deserializing
        /// into List&lt;T&gt;.
        /// </summary>
        private void DeserializeDataToSyncNow<T>(List<object> beansToStore, JObject obj)
        {
            JValue jPatientsArray = null;
            if ((jPatientsArray = (JValue)obj[typeof(T).Name]) != null)
            {
                JArray ja = JArray.Parse(jPatientsArray.ToString());
                foreach (var item in ja)
                {
                    JObject jo = (JObject)item;
                    jo["data_upd"] = DateTime.Now;
                    jo["time_last"] = DateTime.Now;
                }
                string s = ja.ToString();
                beansToStore.Add(JsonConvert.DeserializeObject<List<T>>(s));
            }
        }

        /// <summary>
        /// Parses T's section, sets codice, data_upd and time_last on every row, and adds the rows
        /// to objNewJson as a JSON string. The key is the runtime type name of the first
        /// deserialized row. An empty array makes beansToStore[0] throw, and a key already in
        /// objNewJson makes Add throw.
        /// </summary>
        private void DeserializeDataToSyncNewPatient<T>(JObject obj, string newpatientid, JObject objNewJson)
        {
            JValue jPatientsArray = null;
            if ((jPatientsArray = (JValue)obj[typeof(T).Name]) != null)
            {
                List<T> beansToStore = new List<T>();

                JArray ja = JArray.Parse(jPatientsArray.ToString());
                foreach (var item in ja)
                {
                    JObject jo = (JObject)item;
                    jo["codice"] = newpatientid;
                    jo["data_upd"] = DateTime.Now;
                    jo["time_last"] = DateTime.Now;
                }
                string s = ja.ToString();
                beansToStore = JsonConvert.DeserializeObject<List<T>>(s);
                objNewJson.Add(beansToStore[0].GetType().Name, JsonConvert.SerializeObject(beansToStore));
            }
        }
        /// <summary>
        /// Same as DeserializeDataToSyncNewPatient, but also sets pa_medi to adminuserid on every
        /// row.
        /// </summary>
        private void DeserializeDataToSyncNewNos_002Admin<T>(JObject obj, string newpatientid, string adminuserid, JObject objNewJson)
        {
            JValue jPatientsArray = null;
            if ((jPatientsArray = (JValue)obj[typeof(T).Name]) != null)
            {
                List<T> beansToStore = new List<T>();

                JArray ja = JArray.Parse(jPatientsArray.ToString());
                foreach (var item in ja)
                {
                    JObject jo = (JObject)item;
                    jo["codice"] = newpatientid;
                    jo["pa_medi"] = adminuserid;
                    jo["data_upd"] = DateTime.Now;
                    jo["time_last"] = DateTime.Now;
                }
                string s = ja.ToString();
                beansToStore = JsonConvert.DeserializeObject<List<T>>(s);
                objNewJson.Add(beansToStore[0].GetType().Name, JsonConvert.SerializeObject(beansToStore));
            }
        }

        /// <summary>
        /// Sets only code_capo on each row; codice and the timestamps stay as received.
        /// </summary>
        private void DeserializeDataToSyncNewCapoFamiglia<T>(JObject obj, string newpatientid, string capo_famiglia, JObject objNewJson)
        {
            JValue jPatientsArray = null;
            if ((jPatientsArray = (JValue)obj[typeof(T).Name]) != null)
            {
                List<T> beansToStore = new List<T>();

                JArray ja = JArray.Parse(jPatientsArray.ToString());
                foreach (var item in ja)
                {
                    JObject jo = (JObject)item;
                    jo["code_capo"] = capo_famiglia;
                }
                string s = ja.ToString();
                beansToStore = JsonConvert.DeserializeObject<List<T>>(s);
                objNewJson.Add(beansToStore[0].GetType().Name, JsonConvert.SerializeObject(beansToStore));
            }
        }

        /// <summary>
        /// Same pattern as the other GET paths: an empty load is returned uncompressed.
        /// </summary>
        private string _agendaeDoGet(string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            string retValue = _dbStorage.AgendaeLoad(userId, myReleaseTime, oppositeReleaseTime);

            if (!string.IsNullOrEmpty(retValue))
                retValue = retValue.CompressedBase64String();

            return retValue;
        }

        /// <summary>
        /// Saves agendae, crossage and agenda rows with time_rilascio for both save times. Failures
        /// are logged as a warning and return "-1"; an empty userId returns "0".
        /// </summary>
        private string _agendaeDoPut(string userId, DateTime time_rilascio, string stream, bool update_time_last)
        {
            string ret = "0";
            try
            {
                List<object> beansToStore = new List<object>();
                string unZipped = stream.UncompressedString();
                JObject obj = JObject.Parse(unZipped);

                DeserializeDataToSync<agendae>(beansToStore, obj);
                DeserializeDataToSync<crossage>(beansToStore, obj);
                DeserializeDataToSync<agenda>(beansToStore, obj);

                if (!string.IsNullOrEmpty(userId))
                {
                    ret = _dbStorage.SaveMillewinBeans(beansToStore, time_rilascio, time_rilascio, update_time_last, false, false).ToString();
                }
            }
            catch (Exception e)
            {
                logger.Warn("Faile dto syn agendae for user " + userId + " " + e.Message, e);
                ret = "-1";
            }
            return ret;
        }

        /// <summary>
        /// Only GET and PUT are handled; other methods return the empty string.
        /// </summary>
        public string AgendaeDo(SyncMethod method, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime, string stream, bool update_time_last)
        {
            string jsonAgendae = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    jsonAgendae = _agendaeDoGet(userId, myReleaseTime, oppositeReleaseTime);
                    break;

                case SyncMethod.PUT:
                    jsonAgendae = _agendaeDoPut(userId, myReleaseTime, stream, update_time_last);
                    break;
            }

            return jsonAgendae;
        }

        public string PrescriptionDo(SyncMethod method, string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime, List<string> not_in_status, int limit, string stream, bool update_time_last, out DateTime newReleaseTime)
        {
            // Stays at 1900-01-01 for unhandled methods; both handled branches set it again
            // themselves.
            newReleaseTime = new DateTime(1900, 1, 1);
            string jsonPrescriptions = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    jsonPrescriptions = _prescriptionDoGet(userId, myReleaseTime, oppositeReleaseTime, not_in_status, limit, out newReleaseTime);
                    break;

                case SyncMethod.PUT:
                    jsonPrescriptions = _prescriptionDoPut(userId, myReleaseTime, stream, update_time_last, out newReleaseTime);
                    break;
            }

            return jsonPrescriptions;
        }

        private string _prescriptionDoGet(string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime, List<string> not_in_status, int limit, out DateTime newReleaseTime)
        {
            // not_in_status and limit are passed straight to the storage, which also fills
            // newReleaseTime.
            string retValue = _dbStorage.GetPrescriptions(userId, myReleaseTime, oppositeReleaseTime, not_in_status, limit, out newReleaseTime);

            if (!string.IsNullOrEmpty(retValue))
                retValue = retValue.CompressedBase64String();

            return retValue;
        }

        /// <summary>
        /// The stream decompresses to a plain JSON array of app_queue rows, not the keyed object
        /// used elsewhere. newReleaseTime becomes the time_last of the last row in received order.
        /// An empty array makes Last() throw, so the result is "-1" with newReleaseTime still
        /// 1900-01-01. Returns "1" when SaveBeans reports success and "0" when it does not.
        /// </summary>
        private string _prescriptionDoPut(string userId, DateTime time_rilascio, string stream, bool update_time_last, out DateTime newReleaseTime)
        {
            string ret = "0";
            newReleaseTime = new DateTime(1900, 1, 1);
            try
            {
                List<object> beansToStore = new List<object>();
                string unZipped = stream.UncompressedString();
                List<app_queue> prescriptions = new List<app_queue>();
                prescriptions = JsonConvert.DeserializeObject<List<app_queue>>(unZipped);
                newReleaseTime = prescriptions.Last().time_last;
                beansToStore.Add(prescriptions);

                if (_dbStorage.SaveBeans(beansToStore, time_rilascio, update_time_last))
                {
                    ret = "1";
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to sync prescriptions for user " + userId + " " + e.Message, e);
                ret = "-1";
            }
            return ret;
        }

        /// <summary>
        /// Only GET is handled; other methods return the empty string.
        /// </summary>
        public string DelStoryTable(SyncMethod method, string userId, List<string> tables, DateTime time_rilascio)
        {
            string jsonDelStory = string.Empty;

            switch (method)
            {
                case SyncMethod.GET:
                    jsonDelStory = _delStoryTableDoGet(userId, tables, time_rilascio);
                    break;
            }

            return jsonDelStory;
        }

        private string _delStoryTableDoGet(string userId, List<string> tables, DateTime time_rilascio)
        {
            string retValue = _dbStorage.TableDelStoryLoad(userId, tables, time_rilascio);
            // Compressed even when the load is empty, unlike most GET paths.
            return retValue.CompressedBase64String();
        }

        #region Merge Check OnMaster/OnSlave

        /// <summary>
        /// Acts only when the patient is no longer found locally, and then gives each entry in
        /// delstory_accorpato_su a new patient code. With sendBySyncQueue, a patient still found
        /// under its new code is queued for re-send under its owner, and the result becomes false
        /// so the caller stops. Returns true when the patient exists or nothing was queued.
        /// </summary>
        public bool ChenkOnMaster(List<delstory> delstory_accorpato_su, string patientId, bool sendBySyncQueue)
        {
            bool retVal = true;

            PazienteAdapter pa = new PazienteAdapter(_connectionParams);
            IPaziente tmpPaz = pa.GetPatientFromId(new IdMwPatient(patientId).IdStr);

            // Se non trovo più quell'id significa che:
            // se divento slave di A allora
            // a) maggiore
            // a) sono il master ed uno slave mi ha promosso master
            // b) se minore
            // devo attendere di diventare slave di B  
            if (tmpPaz == null)
            {
                // gestisco il maggiore finchè non cancello
                logger.Debug("ChenkOnMaster: il paziente master non è più presente nel db " + new IdMwPatient(patientId).IdStr);
                foreach (delstory s in delstory_accorpato_su)
                {
                    string newGid = string.Empty;
                    // An empty newGid from the code change skips the queueing below.
                    pa.ChangePatientCode(s.codice, out newGid); // assegno un nuovo codice
                    logger.Debug("ATTENZIONE (CheckOnMaster): cambiato codice del paziente " + s.codice + " in " + newGid);
                    if (sendBySyncQueue && !string.IsNullOrEmpty(newGid))
                    {
                        // accodo il paziente
                        using (MilleBridge.QueueAdapter.SyncQueueDao dao = new MilleBridge.QueueAdapter.SyncQueueDao(_connectionParams))
                        {
                            tmpPaz = pa.GetPatientFromId(new IdMwPatient(newGid).IdStr);    // se non lo trovo vuol dire che lo slave mi ha ceduto ancora il paziente (come master)
                            if(tmpPaz != null)
                            {
                                dao.Insert(new List<string> { newGid }, tmpPaz.IDTitolare.IdStr, false, "ResendSlavePatient", DateTime.Now);
                                // The loop still goes on over the remaining entries; only the
                                // return value signals the early exit.
                                retVal = false; // in questo caso devo uscire subito
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Looks up delstory rows for the rowids of the given appointments and removes, in place,
        /// every appointment whose rowid equals a delstory codice. Returns true when the lookup
        /// found any delstory row.
        /// </summary>
        public bool RemoveDeletedAppointmentsFromList(List<agenda> lstAgenda)
		{
            List<delstory> delStoryList = _dbStorage.TableDelStoryAgendaLoad(lstAgenda.Select(a => a.rowid).ToList());
            lstAgenda.RemoveAll(a => delStoryList.Exists(d => d.codice == a.rowid));
            return delStoryList.Count > 0;
        }

        /// <summary>
        /// Metodo che controlla i pazienti che non posso cancellare se non sono in sync con i cloni o fino a quando non si crea un gettone da uno dei cloni che riguarda quel codice
        /// </summary>
        /// <param name="delstory_accorpato_su">la lista delle cose da rimuovere dalla tavola degli effetivi se si è concordi sul via libera</param>
        /// <returns>true se si è terminato il controllo; false se si è terminato prematuramente per avvisare il chiamante di finire senza effetuare altre azioni.</returns>

        public bool ChenkOnSlave(List<delstory> delstory_accorpato_su)
        {
            // Becomes false for any entry that is still in sync or that gets queued again; the
            // remaining entries are still processed.
            bool retVal = true;

            foreach (var pz in delstory_accorpato_su)
            {
                try
                {
                    // faccio il check solo se non ci sono altri SyncMlInprogress (altri clone o altri pc oltre quello inserito nel fast_data (che probabilmente sono io)
                    if (((BaseDao)_dbStorage).SyncMLInProgressCheck(SyncLockType.Patient, pz.codice))
                    {
                        // se ci sono ancora altri in sync lascio perdere (non dovrebbe succedere, pero in caso faccio il clean del fast_data
                        _dbStorage.DeleteGettoni(pz.codice);
                        retVal = false;
                        continue;
                    }

                    // 1) raccolgo tutti i gettoni riferiti a quel paziente (master o slave)
                    List<gettoni> lstGet = _dbStorage.GettoniGet(pz.codice, "E", TipoGettone.Entrante);

                    // 2) detecto il gettone che ho creato più recente
                    gettoni gLast = lstGet.OrderByDescending(T => T.time_rilascio).FirstOrDefault();

                    try
                    {
                        // 3) detect se esiste un paziente da trascinare finche non divento slave perchè uno dei clone ha aperto il paziente
                        if (gLast != null && _dbStorage.IsPatientToSyncByMaxTimeLast(pz.codice, gLast.time_rilascio))
                        {
                            // se c'è resetto lo stato del time_last di accorpa pazienti per forzare l'ack di nuovo (che riporterà il mio clone a master)
                            // qui aggiorno solo il time_last, se faccio l'update con il nuovo time_start_ack va sotto
                            // devo forzare il do_post solo se l'accorpa pazienti sopravvive
                            DateTime dtPostUpdate = DateTime.Now;   // questo deve entrare sotto sul dopo check
                            // Both codes are passed in IdEsa form together with the current time;
                            // queueing and the false result happen only when this call returns
                            // true.
                            if (_dbStorage.AccorpaPazienti(new IdMwPatient(pz.accorpato_su).IdEsa, new IdMwPatient(pz.codice).IdEsa, dtPostUpdate, null, false))
                            {
                                // accodo il paziente
                                using (MilleBridge.QueueAdapter.SyncQueueDao dao = new MilleBridge.QueueAdapter.SyncQueueDao(_connectionParams))
                                {
                                    // Queued under the merge target code and the entry's userid,
                                    // with reason "ResendMasterPatient".
                                    dao.Insert(new List<string> { pz.accorpato_su }, pz.userid, false, "ResendMasterPatient", DateTime.Now);
                                }
                                retVal = false; // in questo caso devo uscire subito
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Errors in this step are logged without changing retVal, so the method
                        // can still return true.
                        logger.Error("Error checking if patient (" + pz.codice + ") is to delete for sync del story (don't interrumpt cycle on patients): " + ex1.Message);
                    }
                    
                }
                catch (Exception ex)
                {
                    // Covers the in-progress check and the token lookup; after logging, the loop
                    // moves on to the next patient.
                    logger.Error("Error in ChenkOnSlave for patient " + pz.codice + " (don't interrumpt cycle on patients): " + ex.Message);
                }
            }
            return retVal;
        }

        #endregion Merge Check OnMaster/OnSlave

        /// <summary>
        /// Shared by all instances; records per-table progress and the errors that are turned into
        /// "-1" or false results.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(typeof(SyncEngine));
    }
}
