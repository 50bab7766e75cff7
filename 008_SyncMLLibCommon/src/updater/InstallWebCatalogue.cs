/*
 * Installs the regional catalogue from the web service. VerifyUpdate reads the region and setup
 * version from the local database, asks the service whether a newer version exists, and records
 * whether it may install silently. During a run, InputData fetches the table list and downloads
 * each upgradeable table into a local file through CollectStream. After the engine step,
 * PostProcessingData rebuilds TRANSCOD.DBF one folder above the application directory when
 * transcode data is present.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net;
using System.IO;
using SyncMLContract;
using MilleBridge;
using Newtonsoft.Json;
using MilleBridge.DBModel;

using log4net;

using System.IO.Compression;


namespace SyncMLLibCommon.updater
{
    public class InstallWebCatalogue : AbstractWebManager
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(InstallWebCatalogue));
        private OptionSync transcodeData = null;

        public InstallWebCatalogue(string baseUrl,System.Net.WebProxy proxy, int timeout=120000)
            : base(baseUrl,proxy,timeout)
        {

        }

       public override VerifyResponse VerifyUpdate()
        {
            VerifyResponse verify = new VerifyResponse();
            // Cleared first so that a failing call leaves the manager unverified; it becomes true
            // only after a response is parsed.
            VersionVerified = false;


            UpdaterRequest r = new UpdaterRequest();
            Utility.DBConnectionParams dbcpDest = this.DetectDatabaseInfo("");
            // DecodeRegion follows directly, so RegionCode is already in its two-character form
            // before it is sent.
            this.DetectRegionAndVersion(dbcpDest);
            this.DecodeRegion();
            // An empty setup version is sent as 0.0.0.0.
            if (string.IsNullOrEmpty(this.VersionSetup))
                this.VersionSetup = "0.0.0.0";
            r.CodiceRegione = RegionCode;
            r.Version = this.VersionSetup;

           


            string res = this.callRest("VerifyVersion", r);
            logger.Debug("Call to catalogo/VerifyVersion: " + res);
            

            CatalogoResponse response = JsonConvert.DeserializeObject<CatalogoResponse>(res);
            // IsSilent is only taken from the response when an update exists; otherwise it keeps
            // its previous value.
            if (response.IsUpgradeable)
            {
                verify.ExistUpdate = true;
                IsSilent = response.IsSilent;
                verify.SilentMode = IsSilent;
                verify.Message = "Aggiornamento catalogo prestazioni specialistiche regionale disponibile, versione (" + response.Version + ") ";
                HandleEvent(new RecordArgs("Aggiornamento catalogo prestazioni specialistiche regionale disponibile, versione (" + response.Version + ") ", "", 0, 0));
               
            }
            else
            {
                HandleEvent(new RecordArgs("Nessun Aggiornamento disponibile ", "", 0, 0));
                verify.ExistUpdate = false;
                verify.SilentMode = false;
                verify.Message = "Nessun Aggiornamento disponibile ";
            }

            VersionVerified = true;

            return verify;


        }

        protected override void InputData(string regionName, Utility.DBConnectionParams dbcpDest)
        {
            // Returns without adding tables when no update exists, and throws while the run is not
            // silent.
            if (!CommonPreProcessing())
                return;

            // Each key of the returned dictionary is a table name to request.
            Dictionary<string, string> dicts = JsonConvert.DeserializeObject<Dictionary<string, string>>(this.callRest("List", null));
            // One request object is reused, with TableName and MaxDate overwritten for each table.
            UpdaterRequest request = new UpdaterRequest();
            CatalogoResponse response = null;
            request.Version = this.VersionSetup;
            request.CodiceRegione = this.RegionCode;
             
            using (MilleDbStorage storage = new MilleDbStorage(dbcpDest))
            {

                this.ConnectHandler(storage);
                int count = 1;
                foreach (string tableName in dicts.Keys)
                {
                    request.TableName = tableName;
                    request.MaxDate = new DateTime(1900, 1, 1);
                    string result = this.callRest("Get", request);

                    // Progress is reported as count of total before each response is parsed, e.g.
                    // the second of five tables reports 2 and 5.
                    storage.HandleEvent(null, new RecordArgs("Scarico aggiornamenti di catalogo ", "", count++, dicts.Count));
                    response = JsonConvert.DeserializeObject<CatalogoResponse>(result);
                    if (response.IsUpgradeable)
                    {
                        // An empty file name makes CollectStream use the table name, so each table
                        // lands in catalogue\<table>.txt.
                        this.CollectStream(response.GenerateSyncOption(), "");
                    }

                }
            }
        }

        protected override void PostProcessingData()
        {
            // Version is cleared so the next verification reads it again from the database.
            this.Version = string.Empty;
            if(transcodeData != null && !string.IsNullOrEmpty(transcodeData.Base64Data))
            { 
            // Progress shows one step short of Tables.Count while the transcode is written, then
            // the full count on success.
            this.HandleEvent(new RecordArgs("Installazione del transcode ", "", this.Tables.Count - 1, this.Tables.Count));
            List<transcod> transcodeBeanList = this.UncompressStream();
            // A false result means the old file was put back, and this is turned into an
            // exception.
            if (!this.TranscodePut(transcodeBeanList))
            {
                this.HandleEvent(new RecordArgs("", "Fallito aggiornamento del transcod ", 0, 0));
                throw new Exception("Fallito aggiornamento del transcod");
            }

            this.HandleEvent(new RecordArgs("Transcod aggiornamento correttamente ", "", this.Tables.Count, this.Tables.Count));

            }
        }

        private List<transcod> UncompressStream()
        {

            List<transcod> lsret = new List<transcod>();
            // The payload is Base64 of raw deflate data, read as text lines with one JSON transcod
            // record per line.
            byte[] deflated = Convert.FromBase64String(transcodeData.Base64Data);
            // Cleared right after decoding, so a second PostProcessingData call fails the
            // IsNullOrEmpty check and skips the transcode step.
            this.transcodeData.Base64Data = string.Empty;

            using (MemoryStream istream = new MemoryStream(deflated))
            {

                using (DeflateStream stream = new DeflateStream(istream, CompressionMode.Decompress))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string line = null;

                        while ((line = reader.ReadLine()) != null)
                        {

                            lsret.Add(JsonConvert.DeserializeObject<transcod>(line));
                        }
                    }
                }

            }

            deflated = null;
            return lsret;
        }

       
        /// <summary>
        /// Condizioni Cautelative per il transcode 
        /// Fallisce lalibreria FASTDBF se allo'interno di una della Stringhe ci sono Caratteri non esistenti
        /// DEVONO TUTTI ESSERE RIEMPITI ANCHE A VUOTO PERCHE' IL TRANSCODE DI SYLENOR USA GLI INDICI E NON I TAG!!!
        /// </summary>
        /// <param name="transcode_dbf"></param>
        /// <returns></returns>

        private bool TranscodePut(List<transcod> transcode_dbf)
        {
            bool returnBoolean = false;


            // All three paths share the TRANSCOD base name in the parent of the application
            // directory and differ only by extension: .DBF for the data, .CDX for the index, .OLD
            // for the backup.
            string dbfTranscod = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..\\TRANSCOD.DBF"));
            string cdxTranscod = Path.ChangeExtension(System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..\\TRANSCOD.DBF")), ".CDX");
            string oldTranscod = Path.ChangeExtension(System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..\\TRANSCOD.DBF")), ".OLD");

            // A leftover backup from an earlier run is removed, because File.Move throws when its
            // destination already exists.
            if (File.Exists(oldTranscod))
                File.Delete(oldTranscod);

            // The current file is kept as .OLD until the new one has been written in full.
            if (File.Exists(dbfTranscod))
                File.Move(dbfTranscod, oldTranscod);

            if (File.Exists(dbfTranscod)) File.Delete(dbfTranscod);
            // The index is deleted and is not rebuilt here.
            if (File.Exists(cdxTranscod)) File.Delete(cdxTranscod);

            Utility.IO.FastDBF.DbfFile transcodeDBF = null;

            try
            {
                transcodeDBF = new Utility.IO.FastDBF.DbfFile(System.Text.Encoding.GetEncoding(1252));// 1252 Western Languages
                transcodeDBF.Open(dbfTranscod, FileMode.Create);

                // Columns are fixed-width character fields of 16, 16, 5, 16, 3 and 1 characters,
                // and records fill them by position 0 to 5 in this order.
                transcodeDBF.Header.AddColumn(new Utility.IO.FastDBF.DbfColumn("TIPO_COD", Utility.IO.FastDBF.DbfColumn.DbfColumnType.Character, 16, 0));
                transcodeDBF.Header.AddColumn(new Utility.IO.FastDBF.DbfColumn("CODICE_ES", Utility.IO.FastDBF.DbfColumn.DbfColumnType.Character, 16, 0));
                transcodeDBF.Header.AddColumn(new Utility.IO.FastDBF.DbfColumn("BRANCA_ES", Utility.IO.FastDBF.DbfColumn.DbfColumnType.Character, 5, 0));
                transcodeDBF.Header.AddColumn(new Utility.IO.FastDBF.DbfColumn("CODICE_MW", Utility.IO.FastDBF.DbfColumn.DbfColumnType.Character, 16, 0));
                transcodeDBF.Header.AddColumn(new Utility.IO.FastDBF.DbfColumn("BRANCA_MW", Utility.IO.FastDBF.DbfColumn.DbfColumnType.Character, 3, 0));
                transcodeDBF.Header.AddColumn(new Utility.IO.FastDBF.DbfColumn("GESTIONE", Utility.IO.FastDBF.DbfColumn.DbfColumnType.Character, 1, 0));

                // One record buffer is reused for every row, with each row overwriting all six
                // fields.
                Utility.IO.FastDBF.DbfRecord transcodeDBFDBFRecord = new Utility.IO.FastDBF.DbfRecord(transcodeDBF.Header);
                transcodeDBFDBFRecord.AllowDecimalTruncate = true;
                foreach (transcod rowTable in transcode_dbf)
                {
                    transcodeDBFDBFRecord[0] = rowTable.tipo_cod;
                    transcodeDBFDBFRecord[1] = rowTable.codice_es;
                    transcodeDBFDBFRecord[2] = rowTable.branca_es;
                    transcodeDBFDBFRecord[3] = rowTable.codice_mw;
                    transcodeDBFDBFRecord[4] = rowTable.branca_mw;
                    transcodeDBFDBFRecord[5] = rowTable.gestione;
                    transcodeDBF.Write(transcodeDBFDBFRecord, true);
                }
                transcodeDBF.Close();

                returnBoolean = true;
            }
            catch (Exception ex)
            {
                // On any error the partial file is removed and the backup is moved back, and the
                // method returns false instead of throwing.
                if (transcodeDBF != null) transcodeDBF.Close();

                if (File.Exists(dbfTranscod)) File.Delete(dbfTranscod);
                if (File.Exists(oldTranscod)) File.Move(oldTranscod, dbfTranscod);
            }

            // After a success the backup is no longer needed; after a restore it has already been
            // moved away.
            if (File.Exists(oldTranscod)) File.Delete(oldTranscod);

            return returnBoolean;

        }


        
        /// <summary>
        /// Always true, so base.Execute always calls PostProcessingData after the sources are
        /// processed.
        /// </summary>
        protected override bool UpdateTranscode()
        {
            return true;
        }

        protected override string GetResourceName()
        {
            return "Catalogo/";
        }

        /// <summary>
        /// Key of the lock that Execute checks and renews for catalogue runs.
        /// </summary>
        protected override string GetProgressKey()
        {
            return "catalogue_lock_sync";
        }

        protected override string LocalSubFolder()
        {
            return "catalogue";
        }
    }
}
