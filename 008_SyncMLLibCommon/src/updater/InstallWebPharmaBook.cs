/*
 * Checks a REST service for a newer pharmaceutical formulary release and installs it into the
 * local database, as a subclass of AbstractWebManager. VerifyUpdate reads the installed version
 * and region code from the database, sends the version to VerifyVersion, and remembers the offered
 * version in InstalledVersion. InputData asks List for the table names and calls Get for each
 * table with its newest local update time. Every upgradeable table must report the same version,
 * and each table's data is downloaded from the URL in the response and handed to CollectStream.
 * SaveStream then writes InstalledVersion to the database and into Version.
 */
using log4net;
using MilleBridge;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;
using Utility;
namespace SyncMLLibCommon.updater
{
    public class InstallWebPharmaBook : AbstractWebManager
    {
        private static ILog logger = LogManager.GetLogger(typeof(InstallWebPharmaBook));
        /// <summary>
        /// Release version offered by the server. VerifyUpdate or the first upgradeable table in
        /// InputData sets it, every later table is compared with it, and SaveStream stores it when
        /// it is not empty.
        /// </summary>
        private string InstalledVersion = null;
        /// <summary>
        /// Kept so _download_from_uri reaches data URLs through the same proxy that was handed to
        /// the base class.
        /// </summary>
        private WebProxy _proxy = null;
        public InstallWebPharmaBook(string baseUrl, WebProxy proxy, int timeout = 120 * 1000) : base(baseUrl, proxy, timeout)
        {
            _proxy = proxy;
        }

        public override VerifyResponse VerifyUpdate()
        {
            // VersionVerified is reset first and set to true only at the end, so it stays false if
            // any database or REST step throws.
            VersionVerified = false;
            VerifyResponse verify = new VerifyResponse();

            DBConnectionParams dbcpDest = DetectDatabaseInfo("");
            // Fills Version and RegionCode from the database only where they are still empty, and
            // throws when no region is installed.
            DetectRegionAndVersion(dbcpDest);
            DecodeRegion();

            SyncMLContract.UpdaterRequest updater_request = new SyncMLContract.UpdaterRequest();
            updater_request.Version = this.Version;
            string contents = callRest("VerifyVersion", updater_request);
            logger.Debug("Call to PharmaBook/VerifyVersion: " + contents);

            SyncMLContract.PharmaBookResponse response = JsonConvert.DeserializeObject<SyncMLContract.PharmaBookResponse>(contents);
            if (response.IsUpgradeable)
            {
                IsSilent = response.IsSilent;
                verify.SilentMode = IsSilent;
                verify.ExistUpdate = true;
                verify.Message = "Aggiornamento di prontuario disponibile, versione (" + response.Version + ") ";
                // Remembering the offered release lets InputData reject tables from a different
                // release and lets SaveStream record it.
                InstalledVersion = response.Version;
                HandleEvent(new MilleBridge.RecordArgs("Aggiornamento di prontuario disponibile, versione (" + response.Version + ") ", string.Empty, 0, 0));

            }
            else
            {
                // With no update, silent mode is forced off and InstalledVersion is left
                // unchanged.
                HandleEvent(new MilleBridge.RecordArgs("Nessun Aggiornamento disponibile ", string.Empty, 0, 0));
                verify.ExistUpdate = false;
                verify.SilentMode = false;
                verify.Message = "Nessun Aggiornamento disponibile ";
            }
            VersionVerified = true;

            return verify;
        }





        protected override void InputData(string regionName, DBConnectionParams dbcpDest)
        {
            // A false result from CommonPreProcessing skips the whole download.
            if (!CommonPreProcessing())
                return;
            String listJson = callRest("List", null);
            // List returns a map from table name to a second string, which is passed with the name
            // to GetMaxUpdDateTimeFromTable.
            Dictionary<String, String> tables = JsonConvert.DeserializeObject<Dictionary<String, String>>(listJson);
            SyncMLContract.PharmaBookResponse response = null;
            SyncMLContract.UpdaterRequest updater_request = new SyncMLContract.UpdaterRequest();
            updater_request.Version = this.Version;
            updater_request.CodiceRegione = this.RegionCode;
            using (MilleDbStorage storage = new MilleDbStorage(dbcpDest))
            {
                ConnectHandler(storage);
                int i = 1;
                foreach (string key in tables.Keys)
                {
                    // Table names are sent with a url_ prefix, so table X is requested as url_X.
                    // The response then carries a download URL in Base64Data rather than the data
                    // itself.
                    updater_request.TableName = "url_" + key;
                    // MaxDate is the newest update time already stored locally for this table, and
                    // it is sent along with the request.
                    updater_request.MaxDate = storage.GetMaxUpdDateTimeFromTable(key, tables[key]);
                    string contents = callRest("Get", updater_request);
                    // Progress counts every listed table, whether or not it is upgradeable; with 3
                    // tables it reports 1/3, 2/3 and then 3/3.
                    storage.HandleEvent(null, new MilleBridge.RecordArgs("Scarico aggiornamenti del prontuario ", string.Empty, i++, tables.Count));
                    response = JsonConvert.DeserializeObject<SyncMLContract.PharmaBookResponse>(contents);
                    if (response.IsUpgradeable)
                    {
                        // All tables must belong to one release. For example, if the first table
                        // reports version A and a later one reports B, the run aborts.
                        if (string.IsNullOrEmpty(InstalledVersion))
                        {
                            InstalledVersion = response.Version;
                        }
                        else if (!InstalledVersion.Equals(response.Version))
                        {
                            logger.Error("Error on distribuited versions previous tables is " + InstalledVersion + " while current table (" + key + ") is " + response.Version);
                            // Tables is emptied before throwing, so nothing collected from earlier
                            // tables in this run stays in it.
                            Tables.Clear();
                            throw new Exception("Could not download a consistent update, mismatching tables versions "); 
                        }
                        // Base64Data is replaced with the downloaded text before
                        // GenerateSyncOption builds the sync option from the response.
                        response.Base64Data = _download_from_uri(response.Base64Data);
                        CollectStream(response.GenerateSyncOption(), "");
                    }
                }
            }

        }

        /// <summary>
        /// Fetches the bytes at the URL through the stored proxy and decodes them as UTF-8. Any
        /// failure is logged with the URL and rethrown unchanged, which stops InputData.
        /// </summary>
        private string _download_from_uri(string sUrlToReadFileFrom)
        {
            string fileContents = string.Empty;
            try {
                using (var w = new WebClient())
                {
                    w.Proxy = this._proxy;
                    var b = w.DownloadData(sUrlToReadFileFrom);
                    fileContents = Encoding.UTF8.GetString(b, 0, b.Length);

                }
            }
            catch (Exception ex)
            {
                logger.Error("Error downloading pharma book data from " + sUrlToReadFileFrom, ex);
                throw;
            }
            return fileContents;
        }

        protected override bool UpdateTranscode()
        {
            // This updater never asks the base class to update transcodes.
            return false;
        }

        protected override string GetResourceName()
        {
            return "PharmaBook/";
        }

        /// <summary>
        /// Only empty values are filled, so a Version or RegionCode set earlier takes precedence
        /// over the database. A null VersionSetup becomes an empty string, and a missing region is
        /// fatal.
        /// </summary>
        protected override void DetectRegionAndVersion(DBConnectionParams dbcp)
        {
            using (MilleDbStorage source = new MilleDbStorage(dbcp))
            {
                if (String.IsNullOrEmpty(this.Version))
                    this.Version = source.getVersionProntuario();
                if (String.IsNullOrEmpty(this.VersionSetup))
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

        protected override void SaveStream(DBConnectionParams dbcpSource)
        {
            // Does nothing when no release was recorded. Updating Version here means a later
            // VerifyUpdate checks against the newly installed release, because
            // DetectRegionAndVersion keeps a non-empty Version.
            if (!String.IsNullOrEmpty(InstalledVersion))
            {
                HandleEvent(new MilleBridge.RecordArgs("Aggiornamento locale della versione del prontuario installata ", string.Empty, 0, 0));
                using (MilleDbStorage source = new MilleDbStorage(dbcpSource))
                {
                    source.SetVersioneProntuario(InstalledVersion);
                    this.Version = InstalledVersion;
                }
                HandleEvent(new MilleBridge.RecordArgs("Prontuario ( versione " + InstalledVersion + ") installato correttamente ", string.Empty, 0, 0));
            }
        }

        protected override string GetProgressKey()
        {
            // Progress key for the pharma book update.
            return "pharma_book_lock_sync";
        }

        protected override string LocalSubFolder()
        {
            // Local subfolder name for pharma book data.
            return "pharma";
        }
    }
}
