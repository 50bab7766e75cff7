/*
 * Drives an update run. Execute asks the subclass how many source databases to process. For each
 * index it resolves the connection, reads the region and catalogue versions, lets the subclass
 * fill Tables through InputData, and hands Tables to a SyncEngine. Version, VersionSetup and
 * RegionCode persist across calls and are only filled when empty, so a subclass can preset or
 * reset them. After all sources, PostProcessingData runs only when UpdateTranscode returns true.
 */
using System;
using System.Collections.Generic;

using SyncMLContract;
using MilleBridge;
using log4net;

namespace SyncMLLibCommon.updater
{
    public abstract class AbstractUpdaterManager
    {
        protected string Version = string.Empty;
        protected string VersionSetup = string.Empty;
        protected string RegionCode = string.Empty;
        protected List<OptionSync> Tables = new List<OptionSync>();

        /// <summary>
        /// Keys of sections reported as failed are removed from here before SaveStream is called.
        /// </summary>
        internal Dictionary<string, string> InstalledVersionList = new Dictionary<string, string>();

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected AbstractUpdaterManager()
        {

        }
       

        protected abstract string GetResourceName();

        protected abstract SyncMethod DefineMethod();

        protected abstract void InputData(string regionName, Utility.DBConnectionParams dbcpDest);

        protected abstract void SaveStream(Utility.DBConnectionParams dbcpSource);

        protected abstract void PostProcessingData();

        protected abstract bool UpdateTranscode(); // Aggiorna il Transcode 

        protected abstract Utility.DBConnectionParams DetectDatabaseInfo(string source);

        protected abstract int DestinationCounter();

        /// <summary>
        /// The current subscribers of this event are copied into each MilleDbStorage and SyncEngine
        /// when those are created, so handlers added later do not reach an instance already built.
        /// </summary>
        public event NotifyRecordAffectedEventHandler NotifyRecordAffected;

        protected virtual void DetectRegionAndVersion(Utility.DBConnectionParams dbcp)
        {


            using (MilleDbStorage storage = new MilleDbStorage(dbcp))
            {
                storage.NotifyRecordAffected += this.NotifyRecordAffected;
                // Each value is queried only while it is still empty, so values found for an
                // earlier source are kept.
                if (string.IsNullOrEmpty(Version))
                    this.Version = storage.getVersionCatalogo();

                if (string.IsNullOrEmpty(VersionSetup))
                    this.VersionSetup = storage.getVersionCatalogoSetup();

                if (string.IsNullOrEmpty(RegionCode))
                    this.RegionCode = storage.GetRecuperaCodiceRegione();

            }

            // Checked after the storage is disposed, because without a region code DecodeRegion
            // could not run.
            if (string.IsNullOrEmpty(RegionCode))
            {
                logger.Debug("nessuna regione installata sul db " + dbcp.HostName + "/" + dbcp.DataBaseName);
                throw new Exception("nessuna regione installata sul db ");

            }

        }

        public virtual void Execute()
        {
            int counterserver = this.DestinationCounter();
            // Sources are numbered from 0 and passed as text, e.g. a count of 2 processes "0" then
            // "1". A count of 0 skips straight to the transcode step.
            for (int i = 0; i < counterserver; i++)
            {
                logger.Debug(" Backend Inizio installazione " + (i + 1).ToString() + "\t di " + counterserver.ToString() + "\t");

                exportFromSource(i + "");

                logger.Debug(" Backend Fine installazione" + (i + 1).ToString() + "\t di " + counterserver.ToString() + "\t");
            }
            if (this.UpdateTranscode())
                PostProcessingData();
        }

        private void exportFromSource(string source)
        {
            Utility.DBConnectionParams dbcpSource = this.DetectDatabaseInfo(source);

            this.DetectRegionAndVersion(dbcpSource);

            this.DecodeRegion();

            using (SyncEngine engine = new SyncEngine(dbcpSource, this.NotifyRecordAffected))
            {
                this.InputData(this.RegionCode, dbcpSource);

                try
                {
                    engine.SystemTableDo(DefineMethod(), Tables);
                }
                catch (SystemTableException ex)
                {
                    // The bare rethrow keeps the original exception after the tokens that did
                    // install are saved.
                    ex.FailedSection.ForEach((i) => InstalledVersionList.Remove(i));
                    this.SaveStream(dbcpSource); //Salva tutti i token gia installati
                    throw;
                }

                this.SaveStream(dbcpSource); //Salva tutti i token gia installati
            }
        }

        protected void DecodeRegion()
        {
            // Codes 041 and 042 keep their last two digits, giving 41 and 42, while any other code
            // keeps its first two, e.g. 120 becomes 12. Applying it again to a two-character
            // result leaves it unchanged, and a code shorter than two characters makes Substring
            // throw.
            if (this.RegionCode.Equals("041") || this.RegionCode.Equals("042"))
            {
                this.RegionCode = this.RegionCode.Substring(1, 2);
            }
            else
            {
                this.RegionCode = this.RegionCode.Substring(0, 2);
            }
            logger.Debug("Region is " + this.RegionCode);
        }




        protected void HandleEvent(RecordArgs evt)
        {
            logger.Info(evt.Message);
        }

        protected void ConnectHandler(MilleDbStorage strg)
        {
            strg.NotifyRecordAffected += this.NotifyRecordAffected;
        }

    }
}
