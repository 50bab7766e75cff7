/*
 * Reads patient, prescription, user and agenda rows from the database and packs them into
 * Newtonsoft JSON objects for a caller, and writes user option rows back. Each public method opens
 * its own connection with CreateConnection, runs the table readers (reader, readerFromWhere and
 * the specialised reader* helpers) and maps rows with MilleBridgeUtility.DataReaderMapToList.
 * GetPrescriptions walks a chain from app_queue through cart_impegnative and
 * cart_righe_impegnative to the detail tables, updating the queue rows it picked. The sync loaders
 * use AddDataToSync, which stores each non-empty table as a serialized JSON string under its own
 * property. The option writers build user_opzioni rows and hand them to SaveMillewinBeans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Npgsql;
using log4net;
using Eu.Teltaza.MilleCommons.Utility;
using Eu.Teltaza.MilleCommons.Beans.Beans;

namespace MilleBridge
{
    using System;

    /// <summary>
    /// Gestisce lo storico di un paziente su richiedta.
    /// </summary>
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        /// <summary>
        /// Returns a JSON object whose properties each hold a JSON-encoded string of one table's
        /// rows, so a caller parses twice. The status argument is a comma-separated list of
        /// statuses. A positive limit caps the queue rows. Dataset 1 or 2 filters on the
        /// dataset_version prefix. When update is true, the selected queue rows are marked printed.
        /// A non-empty newStatus that differs from status is written to those rows.
        /// </summary>
        public string GetPrescriptions(string userid_, string status, int limit, bool update = true, int dataset = 0, string newStatus = "")
        {
            string resultJson = String.Empty;
            string userId = userid_;
            
            // Prescriptions
            List<DBModel.app_queue> cart_patient = new List<DBModel.app_queue>();
            List<DBModel.cart_impegnative> cart_impegnative = new List<DBModel.cart_impegnative>();
            List<DBModel.cart_righe_impegnative> cart_righe_impegnative = new List<DBModel.cart_righe_impegnative>();
            List<DBModel.cart_accert> cart_accert = new List<DBModel.cart_accert>();
            List<DBModel.cart_terap> cart_terap = new List<DBModel.cart_terap>();
            List<DBModel.cart_riabil> cart_riabil = new List<DBModel.cart_riabil>();
            List<DBModel.cart_mlocal> cart_mlocal = new List<DBModel.cart_mlocal>();

            using (DbConnection cnn = CreateConnection())
            {
                // Each comma-separated part is trimmed and quoted on its own, so "0, 1" becomes
                // Quote("0"),Quote("1") inside the IN list. A null status becomes a single quoted
                // empty string.
                string quotedStatus = string.Join(",", (status ?? string.Empty).Split(',').Select(st => Quote(st.Trim())));
                string where = " receiver_id = " + Quote(userId) + " and status in ( " + quotedStatus + ") and printed = false";
                // The placeholder exclusion is applied only when status is exactly "0". A list
                // such as "0,1" does not get it.
                if (status == "0")
                {
                    where += " and data_int != 'PLACE_HOLDER_SAASPE'";
                }

                // Order for limit
                string order = " patient_id,date_upd";

                // add limit number
                if (limit > 0)
                {
                    // The limit is appended to the ordering text handed to readerFromWhere, so it
                    // applies after sorting by patient_id and date_upd. A zero or negative limit
                    // adds nothing.
                    order = order + " limit " + limit.ToString();
                }

                //dataset_version
                if (dataset == 1)
                {
                    where += " and dataset_version like '1.%'";
                }

                // Any dataset value other than 1 or 2 adds no version filter.
                if (dataset == 2)
                {
                    where += " and dataset_version like '2.%'";
                }

                //Load Cart_patient
                using (DbDataReader reader_cart_patient = readerFromWhere(cnn, "app_queue", where, order))
                {
                    cart_patient = MilleBridgeUtility.DataReaderMapToList<DBModel.app_queue>(reader_cart_patient);
                }

                // Stays empty when no queue rows were found, so neither update below runs and no
                // empty "id in ()" clause is ever built.
                string sCartPatientIds = string.Empty;

                // Load Cart_pres
                if (cart_patient.Count > 0)
                {
                    // Get concatenated cart_pattient Id
                    sCartPatientIds = " id in (";
                    foreach (DBModel.app_queue row in cart_patient)
                    {
                        // Builds the clause one quoted id at a time. For ids 5 and 9 the text
                        // becomes " id in ('5','9',", the Substring drops the trailing comma, and
                        // the closing parenthesis completes it.
                        sCartPatientIds = sCartPatientIds + "'" + row.id.ToString() + "',";
                    }
                    sCartPatientIds = sCartPatientIds.Substring(0, sCartPatientIds.Length - 1);
                    sCartPatientIds = sCartPatientIds + ")";

                    // Update New Status
                    if ((newStatus != "") && (newStatus != status))
                    {
                        // AppQueue Update
                        string sqlAppQueueUpdateNewStatus = "update app_queue set status =  " + Quote(newStatus) + " where" + sCartPatientIds;
                        // Only the database rows change here. The cart_patient objects already in
                        // memory keep their old status, so the status 3 check below still sees the
                        // value that was read.
                        ExecSqlCmd(cnn, sqlAppQueueUpdateNewStatus);
                    }

                    if (update)
                    {
                        // Aggiorna printed
                        string sqlAppQueueUpdatePrinted = "update app_queue set printed = true where" + sCartPatientIds + " and printed = false";
                        // The extra printed = false guard keeps the update limited to rows that
                        // were unprinted, matching the selection filter.
                        ExecSqlCmd(cnn, sqlAppQueueUpdatePrinted);
                    }
                }

                // Retrieves every prescription in Queue list
                foreach (DBModel.app_queue r_app in cart_patient)
                {
                    // Queue rows with status 3 are still returned under app_queue but load no
                    // impegnative.
                    if (r_app.status != 3)
                    {
                        // Patient ids longer than 22 characters and prescription ids longer than 7
                        // go through HexToString before the lookup. Shorter ids are used as they
                        // are.
                        string patientcode = r_app.patient_id.Length > 22 ? GenericExtensionMethods.HexToString(r_app.patient_id) : r_app.patient_id;
                        string prescriptioncode = r_app.prescription_id.Length > 7 ? GenericExtensionMethods.HexToString(r_app.prescription_id) : r_app.prescription_id;

                        // Get cart_impegnative
                        using (DbDataReader reader_cart_impegnative = reader(cnn, "cart_impegnative", patientcode, prescriptioncode))
                        {
                            // Uses the reader overload that takes a patient code and a
                            // prescription code. Results from every queue row accumulate in one
                            // list.
                            cart_impegnative.AddRange(MilleBridgeUtility.DataReaderMapToList<DBModel.cart_impegnative>(reader_cart_impegnative));
                        }
                    }
                }

                // Get cart_righe_impegnative
                foreach (DBModel.cart_impegnative r_imp in cart_impegnative)
                {
                    where = " codice = " + Quote(r_imp.codice) + " and rowid_imp = " + Quote(r_imp.rowid);

                    // Get cart_righe_impegnative
                    List<DBModel.cart_righe_impegnative> cart_righe_impegnative_list = new List<DBModel.cart_righe_impegnative>();
                    // Detail rows are matched on the parent's codice and on rowid_imp equal to the
                    // parent's rowid.
                    using (DbDataReader reader_cart_righe_impegnative = readerFromWhere(cnn, "cart_righe_impegnative", where, String.Empty))
                    {
                        cart_righe_impegnative_list = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_righe_impegnative>(reader_cart_righe_impegnative);
                    }
                    // All rows go to the combined list, while the per-parent list drives the
                    // detail lookups just below.
                    cart_righe_impegnative.AddRange(cart_righe_impegnative_list);

                    // Get cart_accert | cart_riabil | cart_terap
                    foreach (DBModel.cart_righe_impegnative cart_righe_impegnative_item in cart_righe_impegnative_list)
                    {
                        // The parent impegnativa's tipo_operaz picks the detail table: ACC, RIA or
                        // TER. Any other value loads only cart_mlocal for the row.
                        switch (r_imp.tipo_operaz)
                        {
                            case "ACC":
                                // The Find check skips a codice/rowid_tar pair whose row is
                                // already loaded, so several lines pointing at the same
                                // accertamento query it once. If the lookup returned no rows, the
                                // pair is queried again the next time it appears.
                                if (cart_accert.Find(delegate (DBModel.cart_accert cart_xxx) { return cart_xxx.codice.Equals(cart_righe_impegnative_item.codice) && cart_xxx.rowid.Equals(cart_righe_impegnative_item.rowid_tar); }) == null)
                                {
                                    using (DbDataReader reader_cart_accert = reader(cnn, "cart_accert", cart_righe_impegnative_item.codice, cart_righe_impegnative_item.rowid_tar))
                                    {
                                        cart_accert.AddRange(MilleBridgeUtility.DataReaderMapToList<DBModel.cart_accert>(reader_cart_accert));
                                    }
                                }
                                break;

                            case "RIA":
                                // Same de-duplication as the ACC case, applied to cart_riabil on
                                // codice and rowid.
                                if (cart_riabil.Find(delegate (DBModel.cart_riabil cart_xxx) { return cart_xxx.codice.Equals(cart_righe_impegnative_item.codice) && cart_xxx.rowid.Equals(cart_righe_impegnative_item.rowid_tar); }) == null)
                                {
                                    using (DbDataReader reader_cart_riabil = reader(cnn, "cart_riabil", cart_righe_impegnative_item.codice, cart_righe_impegnative_item.rowid_tar))
                                    {
                                        cart_riabil.AddRange(MilleBridgeUtility.DataReaderMapToList<DBModel.cart_riabil>(reader_cart_riabil));
                                    }
                                }
                                break;

                            case "TER":
                                // Same de-duplication as the ACC case, applied to cart_terap on
                                // codice and rowid.
                                if (cart_terap.Find(delegate (DBModel.cart_terap cart_xxx) { return cart_xxx.codice.Equals(cart_righe_impegnative_item.codice) && cart_xxx.rowid.Equals(cart_righe_impegnative_item.rowid_tar); }) == null)
                                {
                                    using (DbDataReader reader_cart_terap = reader(cnn, "cart_terap", cart_righe_impegnative_item.codice, cart_righe_impegnative_item.rowid_tar))
                                    {
                                        cart_terap.AddRange(MilleBridgeUtility.DataReaderMapToList<DBModel.cart_terap>(reader_cart_terap));
                                    }
                                }
                                break;

                        }

                        // Get cart_mlocal
                        if (cart_mlocal.Find(delegate (DBModel.cart_mlocal cart_xxx) { return cart_xxx.codice.Equals(cart_righe_impegnative_item.codice) && cart_xxx.ref_rowid.Equals(cart_righe_impegnative_item.rowid_tar); }) == null)
                        {
                            where = " codice = " + Quote(cart_righe_impegnative_item.codice) + " and ref_rowid = " + Quote(cart_righe_impegnative_item.rowid_tar);
                            // cart_mlocal is loaded for every line, whatever the operation type.
                            // It is keyed on ref_rowid rather than rowid and is de-duplicated the
                            // same way.
                            using (DbDataReader reader_cart_mlocal = readerFromWhere(cnn, "cart_mlocal", where, string.Empty))
                            {
                                cart_mlocal.AddRange(MilleBridgeUtility.DataReaderMapToList<DBModel.cart_mlocal>(reader_cart_mlocal));
                            }
                        }

                    }
                }

                // Serialize
                string cart_patient_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_patient);
                // Empty lists serialize to "[]", so every property is present even when nothing
                // matched.
                string cart_impegnative_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_impegnative);
                string cart_righe_impegnative_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_righe_impegnative);
                string cart_accert_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_accert);
                string cart_riabil_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_riabil);
                string cart_terap_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_terap);
                string cart_mlocal_json = Newtonsoft.Json.JsonConvert.SerializeObject(cart_mlocal);

                // Create final json to send to caller
                Newtonsoft.Json.Linq.JObject oJson = new Newtonsoft.Json.Linq.JObject();
                // JObject.Add receives a string, so each value is stored as a JSON string literal
                // rather than a nested array.
                oJson.Add("app_queue", cart_patient_json);
                oJson.Add("cart_impegnative", cart_impegnative_json);
                oJson.Add("cart_righe_impegnative", cart_righe_impegnative_json);
                oJson.Add("cart_accert", cart_accert_json);
                oJson.Add("cart_riabil", cart_riabil_json);
                oJson.Add("cart_terap", cart_terap_json);
                oJson.Add("cart_mlocal", cart_mlocal_json);

                // Send result back to caller
                resultJson = oJson.ToString();
            }

            // The object text is returned after the connection is disposed. Even with no queue
            // rows it holds seven properties, each with "[]".
            return resultJson;
        }



        /// <summary>
        /// Carica tutti i dati del paziente in memoria. Questa operazione consente di ridurre il tempo di lettura dati
        /// </summary>
        /// <param name="codice_">codice del paziente</param>
        public void Load(string codice_)
        {
            // Replaces the cached patient code and every cached table list on each call. The lists
            // are loaded with the single-code reader overload, with no time filter.
            _curent_patient = codice_;
            string patientId = codice_;
            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                // Each line fills one instance field from its table. Later readers of these fields
                // see only the patient passed to the latest Load.
                _autorizzazioni = MilleBridgeUtility.DataReaderMapToList<DBModel.autorizzazioni>(reader(cnn, "autorizzazioni", patientId));
                _cart_accert = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_accert>(reader(cnn, "cart_accert", patientId));
                _cart_impegnative = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_impegnative>(reader(cnn, "cart_impegnative", patientId));
                _cart_intoll = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_intoll>(reader(cnn, "cart_intoll", patientId));
                _cart_paz_ese = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_paz_ese>(reader(cnn, "cart_paz_ese", patientId));
                _cart_pazpbl = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_pazpbl>(reader(cnn, "cart_pazpbl", patientId));
                _cart_press = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_press>(reader(cnn, "cart_press", patientId));
                _cart_righe_impegnative = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_righe_impegnative>(reader(cnn, "cart_righe_impegnative", patientId));
                _cart_terap = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_terap>(reader(cnn, "cart_terap", patientId));
                _cart_vaccini = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_vaccini>(reader(cnn, "cart_vaccini", patientId));
                _cart_descriz = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_descriz>(reader(cnn, "cart_descriz", patientId));
                _cart_visite = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_visite>(reader(cnn, "cart_visite", patientId));
                _cart_incent = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_incent>(reader(cnn, "cart_incent", patientId));
                _cart_certif = MilleBridgeUtility.DataReaderMapToList<DBModel.cart_certif>(reader(cnn, "cart_certif", patientId));
            }


        }

        /// <summary>
        /// Maps every row into a list of T. If any rows came back, it adds one property named after
        /// the runtime class name of the first element, for example cart_accert for
        /// DBModel.cart_accert, holding the list serialized as a JSON string, and returns true.
        /// With no rows it adds nothing and returns false. JObject.Add throws if the name already
        /// exists, so each T can be added at most once per object.
        /// </summary>
        private bool AddDataToSync<T>(Newtonsoft.Json.Linq.JObject obj, DbDataReader reader)
        {
            System.Collections.IList lstValues = null;
            lstValues = MilleBridgeUtility.DataReaderMapToList<T>(reader);
            if (lstValues.Count > 0)
            {
                obj.Add(lstValues[0].GetType().Name, Newtonsoft.Json.JsonConvert.SerializeObject(lstValues));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Carica i dati di un singolo paziente relative ad una data precisa; deleg a al caller la decisione di quale data prendere in
        /// considerazione
        /// </summary>
        public string PatientLoad(string codice_, DateTime time_rilascio)
        {
            // Defaults familiari to true.
            return PatientLoad(codice_, time_rilascio, true);
        }

        public string PatientLoad(string codice_, DateTime time_rilascio, bool familiari)
        {
            // Defaults ifprivacy to true.
            return PatientLoad(codice_, time_rilascio, familiari, true);
        }

        /// <summary>
        /// Builds one object of every table with rows for the patient and release time. It returns
        /// the text of that object, or an empty string when no table produced rows.
        /// </summary>
        public string PatientLoad(string codice_, DateTime time_rilascio, bool familiari, bool ifprivacy)
        {
            Newtonsoft.Json.Linq.JObject oJ_main = new Newtonsoft.Json.Linq.JObject();

            string codice = codice_;

            bool active_data_sync = false;

            logger.Debug("inizio Patient Load ");

            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                // The call is written before the || so it always runs. Writing active_data_sync
                // first would short-circuit and skip every later table once the flag turned true.
                active_data_sync = AddDataToSync<DBModel.famiglie>(oJ_main, readerFamiglie(cnn, codice, time_rilascio)) || active_data_sync;

                // With ifprivacy false, autorizzazioni rows are left out of the result.
                if (ifprivacy)
                {
                    active_data_sync = AddDataToSync<DBModel.autorizzazioni>(oJ_main, reader(cnn, "autorizzazioni", codice, time_rilascio)) || active_data_sync;
                }


                active_data_sync = AddDataToSync<DBModel.cart_accert>(oJ_main, reader(cnn, "cart_accert", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_certif>(oJ_main, reader(cnn, "cart_certif", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_concessioni_pip>(oJ_main, reader(cnn, "cart_concessioni_pip", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_consig>(oJ_main, reader(cnn, "cart_consig", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_descriz>(oJ_main, reader(cnn, "cart_descriz", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_gero_camp>(oJ_main, reader(cnn, "cart_gero_camp", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_immagini>(oJ_main, reader(cnn, "cart_immagini", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_impegnative>(oJ_main, reader(cnn, "cart_impegnative", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_incent>(oJ_main, reader(cnn, "cart_incent", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_intoll>(oJ_main, reader(cnn, "cart_intoll", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_mlocal>(oJ_main, reader(cnn, "cart_mlocal", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_origine_accert>(oJ_main, reader(cnn, "cart_origine_accert", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_paz_ese>(oJ_main, reader(cnn, "cart_paz_ese", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_pazpbl>(oJ_main, reader(cnn, "cart_pazpbl", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_press>(oJ_main, reader(cnn, "cart_press", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_problemi>(oJ_main, reader(cnn, "cart_problemi", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_profilo>(oJ_main, reader(cnn, "cart_profilo", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_registri>(oJ_main, reader(cnn, "cart_registri", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_riabil>(oJ_main, reader(cnn, "cart_riabil", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_righe_impegnative>(oJ_main, reader(cnn, "cart_righe_impegnative", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_scadenze>(oJ_main, reader(cnn, "cart_scadenze", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_terap>(oJ_main, reader(cnn, "cart_terap", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_vaccini>(oJ_main, reader(cnn, "cart_vaccini", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_visite>(oJ_main, reader(cnn, "cart_visite", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.cart_virtual>(oJ_main, reader(cnn, "cart_virtual", codice, time_rilascio)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.pazienti>(oJ_main, reader(cnn, "pazienti", codice, time_rilascio)) || active_data_sync;

                active_data_sync = AddDataToSync<DBModel.nos_002>(oJ_main, reader(cnn, "nos_002", codice, time_rilascio)) || active_data_sync;
                // ut_story goes through its own reader instead of the generic table reader used
                // above.
                active_data_sync = AddDataToSync<DBModel.ut_story>(oJ_main, readerUtStoryByPatient(cnn, codice, time_rilascio)) || active_data_sync;
            }

            // The empty string lets a caller tell "nothing to sync" apart from an object with
            // data.
            if (active_data_sync)
            {
                return oJ_main.ToString();
            }

            return string.Empty;
        }


        /// <summary>
        /// Return data of Cart Patient for a passed patient Id
        /// </summary>
        /// <param name="codice"></param>
        /// <returns></returns>
        public Newtonsoft.Json.Linq.JObject load_cart_patient(string codice)
        {
            // Loads the same cart_* tables as PatientLoad, but with the single-code reader and no
            // release-time filter, and without famiglie, autorizzazioni, pazienti, nos_002 or
            // ut_story. Tables without rows are simply absent, and the result is an empty JObject
            // when none match.
            Newtonsoft.Json.Linq.JObject oJ_main = new Newtonsoft.Json.Linq.JObject();

            using (DbConnection cnn = CreateConnection())
            {
                AddDataToSync<DBModel.cart_accert>(oJ_main, reader(cnn, "cart_accert", codice));
                AddDataToSync<DBModel.cart_certif>(oJ_main, reader(cnn, "cart_certif", codice));
                AddDataToSync<DBModel.cart_concessioni_pip>(oJ_main, reader(cnn, "cart_concessioni_pip", codice));
                AddDataToSync<DBModel.cart_consig>(oJ_main, reader(cnn, "cart_consig", codice));
                AddDataToSync<DBModel.cart_descriz>(oJ_main, reader(cnn, "cart_descriz", codice));
                AddDataToSync<DBModel.cart_gero_camp>(oJ_main, reader(cnn, "cart_gero_camp", codice));
                AddDataToSync<DBModel.cart_immagini>(oJ_main, reader(cnn, "cart_immagini", codice));
                AddDataToSync<DBModel.cart_impegnative>(oJ_main, reader(cnn, "cart_impegnative", codice));
                AddDataToSync<DBModel.cart_incent>(oJ_main, reader(cnn, "cart_incent", codice));
                AddDataToSync<DBModel.cart_intoll>(oJ_main, reader(cnn, "cart_intoll", codice));
                AddDataToSync<DBModel.cart_mlocal>(oJ_main, reader(cnn, "cart_mlocal", codice));
                AddDataToSync<DBModel.cart_origine_accert>(oJ_main, reader(cnn, "cart_origine_accert", codice));
                AddDataToSync<DBModel.cart_paz_ese>(oJ_main, reader(cnn, "cart_paz_ese", codice));
                AddDataToSync<DBModel.cart_pazpbl>(oJ_main, reader(cnn, "cart_pazpbl", codice));
                AddDataToSync<DBModel.cart_press>(oJ_main, reader(cnn, "cart_press", codice));
                AddDataToSync<DBModel.cart_problemi>(oJ_main, reader(cnn, "cart_problemi", codice));
                AddDataToSync<DBModel.cart_profilo>(oJ_main, reader(cnn, "cart_profilo", codice));
                AddDataToSync<DBModel.cart_registri>(oJ_main, reader(cnn, "cart_registri", codice));
                AddDataToSync<DBModel.cart_riabil>(oJ_main, reader(cnn, "cart_riabil", codice));
                AddDataToSync<DBModel.cart_righe_impegnative>(oJ_main, reader(cnn, "cart_righe_impegnative", codice));
                AddDataToSync<DBModel.cart_scadenze>(oJ_main, reader(cnn, "cart_scadenze", codice));
                AddDataToSync<DBModel.cart_terap>(oJ_main, reader(cnn, "cart_terap", codice));
                AddDataToSync<DBModel.cart_vaccini>(oJ_main, reader(cnn, "cart_vaccini", codice));
                AddDataToSync<DBModel.cart_visite>(oJ_main, reader(cnn, "cart_visite", codice));
                AddDataToSync<DBModel.cart_virtual>(oJ_main, reader(cnn, "cart_virtual", codice));
            }
            return oJ_main;
        }

        /// <summary>
        /// Collects users_for_sync, user_opzioni and phone rows for the user, passing both release
        /// times to each reader. It returns the object text, or an empty string when all three were
        /// empty.
        /// </summary>
        public string UserLoad(string userId_, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            Newtonsoft.Json.Linq.JObject oJ_main = new Newtonsoft.Json.Linq.JObject();

            string userId = userId_;
            bool active_data_sync = false;

            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                active_data_sync = AddDataToSync<DBModel.users_for_sync>(oJ_main, readerUserForSync(cnn, userId, myReleaseTime, oppositeReleaseTime)) || active_data_sync;

                active_data_sync = AddDataToSync<DBModel.user_opzioni>(oJ_main, readerUserOpzioni(cnn, userId, myReleaseTime, oppositeReleaseTime)) || active_data_sync;

                active_data_sync = AddDataToSync<DBModel.phone>(oJ_main, readerPhone(cnn, userId, myReleaseTime, oppositeReleaseTime)) || active_data_sync;
            }

            if (active_data_sync)
            {
                return oJ_main.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Same pattern as UserLoad for agendae, crossage and agenda rows. Property names come from
        /// those class names.
        /// </summary>
        public string AgendaeLoad(string userId, DateTime myReleaseTime, DateTime oppositeReleaseTime)
        {
            Newtonsoft.Json.Linq.JObject joAgendaE = new Newtonsoft.Json.Linq.JObject();

            bool active_data_sync = false;

            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                active_data_sync = AddDataToSync<DBModel.agendae>(joAgendaE, readerAgendae(cnn, userId, myReleaseTime, oppositeReleaseTime)) || active_data_sync;

                active_data_sync = AddDataToSync<DBModel.crossage>(joAgendaE, readerCrossAge(cnn, userId, myReleaseTime, oppositeReleaseTime)) || active_data_sync;
                active_data_sync = AddDataToSync<DBModel.agenda>(joAgendaE, readerAgenda(cnn, userId, myReleaseTime, oppositeReleaseTime)) || active_data_sync;
            }

            if (active_data_sync)
            {
                return joAgendaE.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// The fiscal code goes in as a bound parameter. The options of every user with that code
        /// are gathered into one list.
        /// </summary>
        public string FullUserLoad(string codiceFiscale)
        {
            Newtonsoft.Json.Linq.JObject oJ_main = new Newtonsoft.Json.Linq.JObject();

            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                Dictionary<string, object> objSqlDict = new Dictionary<string, object>();
                objSqlDict.Add("@ut_cf", codiceFiscale);
                string targetSql = "select * from users where ut_cf = @ut_cf";
                var users = MilleBridgeUtility.DataReaderMapToList<DBModel.users>(reader(cnn, targetSql, objSqlDict));

                List<DBModel.user_opzioni> user_opzionis = new List<DBModel.user_opzioni>();
                foreach (DBModel.users user in users)
                {
                    // Leaves out options whose names match PRF_%, PROT% or PSSP_RRS_9%. In LIKE, _
                    // matches any single character. The last pattern also matches PSSP_RRS_9_2.
                    string sWherePart = " NOT opzione like 'PRF_%' AND NOT opzione like 'PROT%' AND NOT opzione like 'PSSP_RRS_9%' ";
                    user_opzionis.AddRange(MilleBridgeUtility.DataReaderMapToList<DBModel.user_opzioni>(readerGenericUserOpzioni(cnn, user.userid, sWherePart)));
                }
                // Unlike AddDataToSync, both properties are added even when empty, so the result
                // always has users and user_opzioni.
                oJ_main.Add("users", Newtonsoft.Json.JsonConvert.SerializeObject(users));
                oJ_main.Add("user_opzioni", Newtonsoft.Json.JsonConvert.SerializeObject(user_opzionis));
            }

            return oJ_main.ToString();
        }

        public List<DBModel.user_opzioni> GetGenericUserOpzioni(string whereCondition)
        {
            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                // The condition text is passed through to readerGenericUserOpzioni as a SQL
                // fragment. The list is fully mapped before the connection is disposed.
                return MilleBridgeUtility.DataReaderMapToList<DBModel.user_opzioni>(readerGenericUserOpzioni(cnn, whereCondition));
            }
        }

        public List<DBModel.user_opzioni> GetGenericUserOpzioni(string userId, string whereCondition)
        {
            // preparamola connessione
            using (DbConnection cnn = CreateConnection())
            {
                // Same as the overload above, with the rows also limited to one user id.
                return MilleBridgeUtility.DataReaderMapToList<DBModel.user_opzioni>(readerGenericUserOpzioni(cnn, userId, whereCondition));
            }
        }

        /// <summary>
        /// Splits the stored value on '|' and drops empty parts. For "name|secret|" the first part
        /// is the user name and the second goes through rrs_pwd_decrypt. A single part sets only
        /// the user name, and no parts leaves both outputs empty.
        /// </summary>
        public void GetCredenzialiRRSNet(string userIdStr, out string rrsUerName, out string rrsPassword)
        {
            rrsUerName = string.Empty;
            rrsPassword = string.Empty;

            string[] splitedRrsCred = GetCredenzialiRRSNet(userIdStr).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (splitedRrsCred.Length >= 2)
            {
                rrsUerName = splitedRrsCred[0];
                rrsPassword = Utility.Deda32W0.rrs_pwd_decrypt(splitedRrsCred[1]);
            }
            else if (splitedRrsCred.Length == 1)
            {
                rrsUerName = splitedRrsCred[0];
            }
        }

        /// <summary>
        /// The stored value can span two options. PSSP_RRS_9 holds up to 60 characters, and when it
        /// is exactly 60 long the PSSP_RRS_9_2 value is appended. Anything other than exactly one
        /// non-empty PSSP_RRS_9 row yields an empty string.
        /// </summary>
        public string GetCredenzialiRRSNet(string userIdStr)
        {
            string retVal = string.Empty;

            List<DBModel.user_opzioni> rrsCredential = GetGenericUserOpzioni(userIdStr, " opzione = 'PSSP_RRS_9'");
            if ((rrsCredential.Count == 1) && (!string.IsNullOrEmpty(rrsCredential[0].valore)))
            {
                if (rrsCredential[0].valore.Length == 60)
                {
                    List<DBModel.user_opzioni> rrsCredential2 = GetGenericUserOpzioni(userIdStr, " opzione = 'PSSP_RRS_9_2'");
                    if ((rrsCredential2.Count == 1) && (!string.IsNullOrEmpty(rrsCredential2[0].valore)))
                    {
                        rrsCredential[0].valore = rrsCredential[0].valore + rrsCredential2[0].valore;
                    }
                }

                retVal = rrsCredential[0].valore;
            }
            else
            {
                retVal = String.Empty;
            }

            return retVal;
        }

        /// <summary>
        /// Stores "user|password|" with the password passed through rrs_pwd_crypt first. Text
        /// longer than 60 characters is split between PSSP_RRS_9 and PSSP_RRS_9_2. Returns true
        /// when the main write reported a non-zero result.
        /// </summary>
        public bool SetCredenzialiRRSNet(string userIdStr, string rrsUserName, string rrsPassword)
        {
            int retVal = 0;

            string someResult = string.Empty;
            string someResult2 = string.Empty;

            if (!string.IsNullOrEmpty(rrsPassword))
            {
                rrsPassword = Utility.Deda32W0.rrs_pwd_crypt(rrsPassword);
            }

            someResult = rrsUserName + "|" + rrsPassword + "|";
            // A 75-character value becomes 60 characters in someResult and the remaining 15 in
            // someResult2. This mirrors the 60-character check in GetCredenzialiRRSNet.
            if (someResult.Length > 60)
            {
                someResult2 = someResult.Substring(60);
                someResult = someResult.Substring(0, 60);
            }

            // The old continuation is removed first. If a new 60-character value were written with
            // no continuation, a stale PSSP_RRS_9_2 would otherwise be appended on read.
            DeleteUserOpzioni(userIdStr, "PSSP_RRS_9_2");

            // Without a user id, the only write possible is this update. It needs an empty
            // password and a non-empty name, and it rewrites every PSSP_RRS_9 row whose value
            // starts with the name, matched case-insensitively by ILIKE, for any user. In every
            // other case retVal stays 0.
            if (string.IsNullOrEmpty(userIdStr))
            {
                if ((string.IsNullOrEmpty(rrsPassword) && !string.IsNullOrEmpty(rrsUserName)))
                {
                    // preparamola connessione
                    using (DbConnection cnn = CreateConnection())
                    {
                        // Update informations
                        string sqlAppQueueUpdatePrinted = "UPDATE user_opzioni SET valore = " + Quote(someResult) + ", data_upd = now(), time_last = now() WHERE opzione = 'PSSP_RRS_9' AND valore  ILIKE " + Quote(rrsUserName + "%");
                        retVal = ExecSqlCmd(cnn, sqlAppQueueUpdatePrinted);
                    }
                }
            }
            else
            {
                // Only this first write decides the return value. The result of the continuation
                // write is not checked.
                retVal = SetUserOpzioni_WithRes(userIdStr, someResult, "PSSP_RRS_9");

                if (!string.IsNullOrEmpty(someResult2))
                {
                    SetUserOpzioni_WithRes(userIdStr, someResult2, "PSSP_RRS_9_2");
                }
            }

            return retVal != 0;
        }

        /// <summary>
        /// Keys of 30 characters or fewer are returned unchanged. A longer key becomes the last 15
        /// hex digits of its MD5 hash followed by its own last 15 characters. For example, a
        /// 40-character key gives a 30-character result.
        /// </summary>
        public static string GetKeyForUserOpzioni(string key)
        {
            string get_md5_from_string(String str)
            {
                if (String.IsNullOrWhiteSpace(str))
                {
                    return String.Empty;
                }
                else
                {
                    return GetMD5HashBinHex2(str);
                }
            }

            string GetMD5HashBinHex2(string toBeHashed)
            {
                // Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving
                // a 32-character string.
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();

                byte[] inBytes = System.Text.Encoding.UTF8.GetBytes(toBeHashed);
                byte[] hash = md5.ComputeHash(inBytes);

                // convert the hash to a hex string
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }

            string md5_from_string = get_md5_from_string(key);
            if (key.Length > 30)
            {
                return md5_from_string.Substring(md5_from_string.Length - 15) + key.Substring(key.Length - 15);
            }
            return key;
        }

        /// <summary>
        /// Discards the int result of SetUserOpzioni_WithRes.
        /// </summary>
        public void SetUserOpzioni(string idMedico, string optValue, string optName)
        {
            SetUserOpzioni_WithRes(idMedico, optValue, optName);
        }

        /// <summary>
        /// Uses the supplied timestamp for both data_upd and time_last instead of the current time.
        /// A blank option name writes nothing.
        /// </summary>
        public void SetUserOpzioni(string idMedico, string optValue, string optName, DateTime data_upd)
        {
            if (!string.IsNullOrWhiteSpace(optName))
            {
                DBModel.user_opzioni user_opzioni1 = new DBModel.user_opzioni();
                user_opzioni1.userid = idMedico;
                user_opzioni1.opzione = optName;
                user_opzioni1.valore = optValue;
                user_opzioni1.data_upd = data_upd;
                user_opzioni1.time_last = data_upd;

                List<DBModel.user_opzioni> user_opzioni = new List<DBModel.user_opzioni>();
                user_opzioni.Add(user_opzioni1);

                // preparamola connessione
                using (DbConnection cnn = CreateConnection())
                {
                    System.Collections.Generic.List<object> millewinBeansList = new System.Collections.Generic.List<object>();
                    // The row list is added as one element of millewinBeansList, matching what
                    // SetUserOpzioni_WithRes passes to SaveMillewinBeans.
                    millewinBeansList.Add(user_opzioni);
                    SaveMillewinBeans(millewinBeansList, DateTime.Now, DateTime.Now, false, false, true);
                }
            }
        }

        /// <summary>
        /// Wraps one name and value pair and defers to the list overload, returning its result.
        /// </summary>
        public int SetUserOpzioni_WithRes(string idMedico, string optValue, string optName)
        {
            List<KeyValuePair<string, string>> opzioneValore = new List<KeyValuePair<string, string>>();
            KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(optName, optValue);
            opzioneValore.Add(kvp);
            return SetUserOpzioni_WithRes(idMedico, opzioneValore);
        }

        /// <summary>
        /// Discards the int result of the list overload.
        /// </summary>
        public void SetUserOpzioni(string idMedico, List<KeyValuePair<string, string>> opzioneValore)
        {
            SetUserOpzioni_WithRes(idMedico, opzioneValore);
        }

        /// <summary>
        /// Pairs with a null or empty key are skipped. If none remain, the method returns 0 without
        /// touching the database. Otherwise every row is stamped with the same local DateTime.Now,
        /// and the int from SaveMillewinBeans is returned.
        /// </summary>
        public int SetUserOpzioni_WithRes(string idMedico, List<KeyValuePair<string, string>> opzioneValore)
        {
            int retVal = 0;
            List<DBModel.user_opzioni> user_opzionis = new List<DBModel.user_opzioni>();
            foreach (KeyValuePair<string, string> optVal in opzioneValore)
            {
                if (!string.IsNullOrEmpty(optVal.Key))
                {
                    DBModel.user_opzioni user_opzioni1 = new DBModel.user_opzioni();
                    user_opzioni1.opzione = optVal.Key;
                    user_opzioni1.data_upd = DateTime.Now;
                    user_opzioni1.time_last = user_opzioni1.data_upd;
                    user_opzioni1.valore = optVal.Value;
                    user_opzioni1.userid = idMedico;
                    user_opzionis.Add(user_opzioni1);
                }
            }

            if (user_opzionis.Count > 0)
            {
                // preparamola connessione
                using (DbConnection cnn = CreateConnection())
                {
                    System.Collections.Generic.List<object> millewinBeansList = new System.Collections.Generic.List<object>();
                    millewinBeansList.Add(user_opzionis);
                    retVal = SaveMillewinBeans(millewinBeansList, DateTime.Now, DateTime.Now, false, false, true);
                }
            }
            return retVal;
        }
    }

}
