/*
 * Updates system tables from a REST service, tracking a separate version for each table instead of
 * one release. VerifyUpdate fetches the table list, calls VerifyVersion for each table with its
 * locally stored version, and keeps the requests for upgradeable tables in TableToUpdate.
 * InputData calls Get for just those tables, records each returned version in InstalledVersionList
 * and passes the data to CollectStream. SaveStream writes those versions to the database and
 * empties the list. InputData depends on an earlier VerifyUpdate to fill TableToUpdate.
 */
using log4net;
using MilleBridge;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using Utility;

namespace SyncMLLibCommon.updater
{
    public class InstallWebSystems : AbstractWebManager
    {
        /// <summary>
        /// Table names are sent with this prefix, so table X goes out as "sql: X"; the prefix is
        /// removed again after each call.
        /// </summary>
        private const string STREAM_TYPE_PREFIX = "sql: ";
        private static ILog logger = LogManager.GetLogger(typeof(InstallWebSystems));
        /// <summary>
        /// Requests for tables reported as upgradeable. VerifyUpdate fills this list and InputData
        /// reads it, rewriting each TableName in place around its call.
        /// </summary>
        private List<SyncMLContract.UpdaterRequest> TableToUpdate = new List<SyncMLContract.UpdaterRequest>();
        public InstallWebSystems(string baseUrl, WebProxy proxy, int timeout = 120 * 1000) : base(baseUrl, proxy, timeout)
        {
        }

        public override VerifyResponse VerifyUpdate()
        {
            // Cleared so that tables found by an earlier check are not downloaded again.
            TableToUpdate.Clear();
            VersionVerified = false;
            IsSilent = true;  // default is silent
            VerifyResponse verify = new VerifyResponse();
            verify.SilentMode = true;

            DBConnectionParams dbcpDest = DetectDatabaseInfo("");
            DetectRegionAndVersion(dbcpDest);
            DecodeRegion();

            String listJson = callRest("List", null);
            Dictionary<String, String> tables = JsonConvert.DeserializeObject<Dictionary<String, String>>(listJson);
            SyncMLContract.UpdaterResponse response = null;
            using (MilleDbStorage storage_int = new MilleDbStorage(dbcpDest))
            {
                foreach (string key in tables.Keys)
                {
                    SyncMLContract.UpdaterRequest updater_request = new SyncMLContract.UpdaterRequest();
                    updater_request.CodiceRegione = this.RegionCode;
                    // Each table is checked against its own locally stored version.
                    updater_request.Version = storage_int.getVersion(key);
                    updater_request.TableName = STREAM_TYPE_PREFIX+key;
                    string contents = callRest("VerifyVersion", updater_request);
                    // The request is stored without the prefix, so InputData can add the prefix
                    // exactly once.
                    updater_request.TableName = key;
                    response = JsonConvert.DeserializeObject<SyncMLContract.UpdaterResponse>(contents);
                    if (response.IsUpgradeable)
                    {
                        logger.Debug("Table "+ key+ "is upgradable");
                        TableToUpdate.Add(updater_request);
                    }
                }
            }
            // Any single upgradeable table is enough to report an update.
            if (TableToUpdate.Count > 0)
            {
                HandleEvent(new MilleBridge.RecordArgs("Aggiornamento di sistema disponibile", string.Empty, 0, 0));
                verify.ExistUpdate = true;
                verify.Message = "Aggiornamento delle tabelle di sistema disponibile";
            }
            else
            {
                HandleEvent(new MilleBridge.RecordArgs("Nessun Aggiornamento disponibile ", string.Empty, 0, 0));
                verify.ExistUpdate = false;
                verify.Message = "Nessun aggiornamento delle tabelle di sistema disponibile";
            }
            // Set only after every table has been checked without an exception.
            VersionVerified = true;

            return verify;
        }

        protected override void InputData(string regionName, DBConnectionParams dbcpDest)
        {
            // A false result from CommonPreProcessing skips the download of all tables.
            if (!CommonPreProcessing())
                return;
            SyncMLContract.UpdaterResponse response = null;

            using (MilleDbStorage storage = new MilleDbStorage(dbcpDest))
            {
                ConnectHandler(storage);
                int i = 1;
                foreach (SyncMLContract.UpdaterRequest updater_request in TableToUpdate)
                {
                    updater_request.TableName = STREAM_TYPE_PREFIX+updater_request.TableName;
                    string contents = callRest("Get", updater_request);
                    // Replace strips every occurrence of the prefix in the name, not only the
                    // leading one.
                    updater_request.TableName = updater_request.TableName.Replace(STREAM_TYPE_PREFIX, "");
                    storage.HandleEvent(null, new MilleBridge.RecordArgs("Scarico aggiornamenti tabelle di sistema (" + updater_request.TableName + ")", string.Empty, i++, TableToUpdate.Count));
                    response = JsonConvert.DeserializeObject<SyncMLContract.UpdaterResponse>(contents);
                    // A table that is no longer upgradeable at download time is skipped, and no
                    // version is recorded for it.
                    if (response.IsUpgradeable)
                    {
                        // Dictionary.Add throws if the table name is already present, for example
                        // when InputData runs again before SaveStream has cleared the list.
                        InstalledVersionList.Add(updater_request.TableName, response.Version);
                        CollectStream(response.GenerateSyncOption(), updater_request.TableName);

                    }
                }

            }

        }

        /// <summary>
        /// Stores each downloaded table's version, then clears the list so the next run starts
        /// empty.
        /// </summary>
        protected override void SaveStream(DBConnectionParams dbcpSource)
        {
            using (MilleDbStorage source = new MilleDbStorage(dbcpSource))
            {
                foreach (KeyValuePair<string, string> pair in InstalledVersionList)
                {
                    source.InsertOrUpdateVersion(pair.Key, pair.Value);
                }
                InstalledVersionList.Clear();
            }
        }

        protected override string GetResourceName()
        {
            // Resource prefix for system table calls.
            return "System/";
        }

        protected override string GetProgressKey()
        {
            // Progress key for the system table update.
            return "sys_table_lock_sync";
        }

        protected override bool UpdateTranscode()
        {
            // This updater never asks the base class to update transcodes.
            return false;
        }

        /// <summary>
        /// Version and VersionSetup are always blanked, because versions are read per table in
        /// VerifyUpdate. Only RegionCode comes from the database, and only when it is not already
        /// set; a missing region is fatal.
        /// </summary>
        protected override void DetectRegionAndVersion(DBConnectionParams dbcp)
        {
            using (MilleDbStorage source = new MilleDbStorage(dbcp))
            {
                this.Version = String.Empty;
                this.VersionSetup = String.Empty;
                if (String.IsNullOrEmpty(this.RegionCode))
                    this.RegionCode = source.GetRecuperaCodiceRegione();
            }
            if (String.IsNullOrEmpty(this.RegionCode))
            {
                logger.Debug("nessuna regione installata sul db " + dbcp.ConnectionString());
                throw new Exception("nessuna regione installata sul db ");
            }
        }

        protected override string LocalSubFolder()
        {
            // Local subfolder name for system table data.
            return "system";
        }
    }
}
