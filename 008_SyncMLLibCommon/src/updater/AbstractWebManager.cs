/*
 * Runs an update against a web service instead of a file configuration. The target is always one
 * local database found through a named DSN, and requests are JSON posts to BASE_URL. Downloaded
 * tables are written to text files before the engine applies them with the PUT method. Execute
 * guards the run with a lock kept in that database and renews it every minute while base.Execute
 * works. Subclasses provide the resource path, the lock key, the local folder name and
 * VerifyUpdate, and call CommonPreProcessing and CollectStream from InputData.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Runtime.ExceptionServices;

using System.IO;
using SyncMLContract;
using MilleBridge;
using log4net;

using Newtonsoft.Json;
using System.Threading;
using Microsoft.Win32;

namespace SyncMLLibCommon.updater
{
    public abstract class AbstractWebManager : AbstractUpdaterManager
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AbstractWebManager));

        private const string SYNC_ROOT = "SyncML/";
        private const string EXTENSION = ".do";
        private const string CONTENT_TYPE = "application/json";

        private string BASE_URL = "https://api.updates.example/";

        private System.Net.WebProxy _proxy = null;

        private Eu.Teltaza.MilleCommons.Utility.BReq client = new Eu.Teltaza.MilleCommons.Utility.BReq();

        private int HTTP_TIMEOUT = 60000;




        private Utility.DBConnectionParams LocalDB = null;

        /// <summary>
        /// Set by a subclass once VerifyUpdate has run; while it is true, CommonPreProcessing does
        /// not query the service again.
        /// </summary>
        protected bool VersionVerified = false;
        /// <summary>
        /// Must be true, from the verify response or from UnlockUpdate, before CommonPreProcessing
        /// lets an update proceed.
        /// </summary>
        protected bool IsSilent = false;

        public AbstractWebManager(string baseUrl, System.Net.WebProxy proxy, int timeout = 60000)
            : base()
        {
            // Appending the slash keeps composeBsUrl from gluing the host and the SyncML/ segment
            // together.
            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";

            this.BASE_URL = baseUrl;
            _proxy = proxy;
            this.HTTP_TIMEOUT = timeout;
        }

        public abstract VerifyResponse VerifyUpdate();
        


        public bool IsUpdateInProgress()
        {
            try
            {
                // Any source gives the same cached local connection from DetectDatabaseInfo.
                Utility.DBConnectionParams dbcpDest = this.DetectDatabaseInfo("");

                using (MilleDbStorage storage = new MilleDbStorage(dbcpDest))
                {
                    if (storage.InProgress(this.GetProgressKey()))
                        return true;
                    else
                        return false;

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }


        /// <summary>
        /// Refuses to start while the lock is held, and leaves that lock alone. The lock is renewed
        /// throughout the run, and when the run ends it is written again with 0 minutes.
        /// </summary>
        public sealed override void Execute()
        {
            Timer tmr = null;
            // Stays false if the in-progress check throws or finds the lock held, so finally then
            // leaves another run's lock and files untouched.
            bool ownsLock = false;
            try
            {
                double minutes = 5;
                if (this.IsUpdateInProgress())
                {
                    logger.Warn("Update in progress");
                    throw new Exception("Update in progress");
                }
                ownsLock = true;


                TimerCallback tmrCallback = new TimerCallback(TimerLock);
                System.TimeSpan delay = new System.TimeSpan(0, 0, 0);
                System.TimeSpan periodi = new System.TimeSpan(0, 1, 0);
                 // The timer fires at once and then every minute, each time calling
                 // LockKeyProgress with 5 minutes through TimerLock, for as long as the run lasts.
                 tmr = new Timer(tmrCallback, minutes, delay, periodi);
                logger.Debug("Check update every :" + minutes.ToString() + " minutes");
                base.Execute();
               
            }
            catch (Exception e)
            {
                logger.Error("failed to update " + e.Message);
                throw e;
            }
            finally
            {
                if (ownsLock)
                {
                    // Cleanup order: clear the state and the local files, stop the renewals, then
                    // write the lock with 0 minutes.
                    this.Reset();
                    if (tmr != null)
                        tmr.Dispose();
                    LockUpdate(0);
                }
            }
        }

        private void Reset()
        {
            Version = string.Empty;
            VersionSetup = string.Empty;
            RegionCode = string.Empty;
            Tables = new List<OptionSync>();
            // Deletes the whole downloaded-file folder that CollectStream filled, so the next run
            // starts from an empty folder.
            string directory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "files");
            directory = Path.Combine(directory, this.LocalSubFolder());
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }

        protected bool CommonPreProcessing()
        {
            VerifyResponse verify = null;
            // VerifyUpdate is called only when no verification has happened yet. A null response
            // skips the no-update exit and falls through to the silent check.
            if (!VersionVerified && ((verify = VerifyUpdate()) != null && !verify.ExistUpdate))
            {
                    HandleEvent(new RecordArgs("Nessun Aggiornamento disponibile ", "", 0, 0));
                    logger.Info("Nothing to update");
                    return false;
            }
            else
            {
                // A run that is not silent stops here with an exception until UnlockUpdate sets
                // IsSilent.
                if (!IsSilent)
                {
                    HandleEvent(new RecordArgs("Prima di procedere con l'installazione prendere visione dell'aggiornamento ", "", 0, 0));
                    logger.Info("Silente Mode unlock it");
                    throw new Exception("Prima di procedere con l'installazione prendere visione dell'aggiornamento ");
                }
                // Tables is emptied so that only tables collected by this run reach the engine.
                Tables.Clear();
                return true;
            }
            
        }

        public void UnlockUpdate()
        {
            IsSilent = true;
        }

        protected override void SaveStream(Utility.DBConnectionParams dbcpSource)
        {
            
        }

        protected override void PostProcessingData()
        {
        }

        protected sealed override Utility.DBConnectionParams DetectDatabaseInfo(string source)
        {
            // Built on the first call and reused afterwards. The timeout is 60 unless the registry
            // holds an integer value; a missing or non-numeric value is swallowed by the empty
            // catch, which leaves 60.
            if (LocalDB == null)
            {
                LocalDB = Utility.GenericUtils.GetParamsFromMillePs_dsn("milleps");
                LocalDB.TimeOut = 60;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Elvetia-Dedalus\\DrariDor"))
                {
                    try
                    {
                        if (key != null)
                        {
                            LocalDB.TimeOut = Convert.ToInt32(key.GetValue("db_timeout_pharma_book", "").ToString());
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return LocalDB;
        }

        protected sealed override int DestinationCounter()
        {
            // One destination means base.Execute calls exportFromSource once, with source "0".
            return 1;
        }

        protected sealed override SyncMethod DefineMethod()
        {
            return SyncMethod.PUT;
        }

        /// <summary>
        /// Concatenate the BASE_URL  and the action to call
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        private string composeBsUrl(string action)
        {
            // For the catalogue installer and the action VerifyVersion, this gives BASE_URL
            // followed by SyncML/Catalogo/VerifyVersion.do.
            return this.BASE_URL + AbstractWebManager.SYNC_ROOT + this.GetResourceName() + action + AbstractWebManager.EXTENSION;
        }

        /// <summary>
        /// Create a JSON request to a RESTful webservice and send it. Return the response text
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns> 
        protected string callRest(string action, Object param)
        {

            string strResponse = string.Empty;
            string sUrl = this.composeBsUrl(action);

            // The parameter is serialized by Json.NET, so a null parameter is sent as the text
            // null. The response body text is returned as is.
            return client.HttpPost(sUrl, JsonConvert.SerializeObject(param),  AbstractWebManager.CONTENT_TYPE, strResponse, null, this.HTTP_TIMEOUT, _proxy);
        }

        private void LockUpdate(double minutesToAdd)
        {
            Utility.DBConnectionParams dbcpDest = this.DetectDatabaseInfo("");
            using (MilleDbStorage storage = new MilleDbStorage(dbcpDest))
            {
                storage.LockKeyProgress(this.GetProgressKey(), minutesToAdd);
            }
        }

        private void TimerLock(object state)
        {
            // The timer state is the boxed double minutes from Execute, so the cast needs a
            // double, not an int.
            double minutesToAdd = (double)state;
            this.LockUpdate(minutesToAdd);
        }

        protected void CollectStream(OptionSync memData, string sFileTXT= "")
        {
            string directory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "files");
            directory = Path.Combine(directory, this.LocalSubFolder());
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            // Ends with a separator so the prefix check rejects siblings: with base folder
            // files\catalogue\, a resolved path files\catalogue2\x.txt does not match.
            string baseFolder = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (sFileTXT == "")
            {
                directory = Path.Combine(directory, memData.TableName + ".txt");
            }
            else
            {
                directory = Path.Combine(directory, sFileTXT + ".txt");
            }
            // Resolving the full path collapses segments such as .., so a table name like ..\x
            // would land outside the base folder and is refused below.
            directory = Path.GetFullPath(directory);
            if (!directory.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                logger.Error("Nome file non valido per la tabella " + memData.TableName);
                throw new Exception("Nome file non valido per la tabella " + memData.TableName);
            }
            // After writing, Base64Data is replaced by the file path and IsLocal is set, then the
            // option joins Tables for the engine step.
            File.WriteAllText(directory, memData.Base64Data);

            memData.IsLocal = true;
            memData.Base64Data = directory;
            this.Tables.Add(memData);
        }

       


        protected abstract string GetProgressKey();
        protected abstract string LocalSubFolder();
    }
}
