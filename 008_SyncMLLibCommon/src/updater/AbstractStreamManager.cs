/*
 * Configures an updater from an INI file. The constructor loads the list of tables to sync from
 * the general section. The overrides read the database connection settings, the number of
 * destinations and the transcode flag from the same file. Subclasses supply the resource name that
 * prefixes each per-source section and the general key that holds the destination count.
 */
using System;
using System.Collections.Generic;

using System.IO;
using Utility.IniFiles.Light;
using SyncMLContract;
using log4net;

namespace SyncMLLibCommon.updater
{
    public abstract  class AbstractStreamManager : AbstractUpdaterManager
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected IniFileLight FileIni;
        protected abstract string GetDatabaseList();

        /// <summary>
        /// The base constructor runs first, so Tables already exists when tablesToRead fills it.
        /// </summary>
        public AbstractStreamManager(IniFileLight FileIniInstall)
            : base()
           
        {
            FileIni = FileIniInstall;
            tablesToRead();
        }

      

        protected override Utility.DBConnectionParams DetectDatabaseInfo(string source)
        {
            int PortNumber = 5432;

            // The section name is the resource name followed by the source index, so source "0"
            // reads section <resource>0. A missing section or key throws from the dictionary
            // indexer, except Provider, which is optional.
            string HostName = FileIni.Sections[GetResourceName() + source]["HostName"];
            string DatabaseName = FileIni.Sections[GetResourceName() + source]["DatabaseName"];
            string PortNumberString = FileIni.Sections[GetResourceName() + source]["PortNumber"];
            string UserName = FileIni.Sections[GetResourceName() + source]["UserName"];
            string UserPassword = FileIni.Sections[GetResourceName() + source]["UserPassword"];
            string Provider = string.Empty;
            if (FileIni.Sections[GetResourceName() + source].ContainsKey("Provider"))
               Provider = FileIni.Sections[GetResourceName() + source]["Provider"];


            Utility.DBConnectionParams dbcp = new Utility.DBConnectionParams();
            dbcp.HostName = HostName;
            dbcp.DataBaseName = DatabaseName;
            int.TryParse(PortNumberString, out PortNumber);
            dbcp.PortNumber = PortNumber;
            dbcp.UserName = UserName;
            dbcp.UserPassword = UserPassword;
            if (!string.IsNullOrEmpty(Provider))
                dbcp.Provider = Provider;


            return dbcp;
        }

        protected override int DestinationCounter()
        {
            // The key name comes from GetDatabaseList, and its value must be an integer string,
            // since Convert.ToInt32 throws otherwise.
            string counterServerStr = this.FileIni.Sections["general"][GetDatabaseList()];

            if (string.IsNullOrEmpty(counterServerStr))
            {
                logger.Error("File di properties non formattato correttamente, inserire il tag SrcName nella sezione general.");
                throw new Exception("File di properties non formattato correttamente, inserire il tag SrcName nella sezione general.");
            }



            int counterserver = Convert.ToInt32(counterServerStr);
            return counterserver;
        }

        protected override bool UpdateTranscode()
        {


            string counterServerStr = this.FileIni.Sections["general"]["UpdateTranscodeMillelight"];

            // Convert.ToBoolean accepts True or False in any letter case and throws on other text.
            return Convert.ToBoolean(counterServerStr);
        }

        private void tablesToRead()
        {
            int cnt = 0;
            Dictionary<string, string> dicts = FileIni.Sections["general"];
            string tableNameJson = "";

            // Reads table_0, table_1 and so on in order and stops at the first missing index, so a
            // gap such as table_0 and table_2 loads only table_0.
            while (dicts.TryGetValue("table_" + cnt.ToString(), out tableNameJson))
            {
                OptionSync opts = Newtonsoft.Json.JsonConvert.DeserializeObject<OptionSync>(tableNameJson);
                // Every table except tables and elenco_tabelle gets the _ctlg suffix as its type,
                // e.g. a table named foo gets type foo_ctlg.
                if (!opts.TableName.Equals("tables") && !opts.TableName.Equals("elenco_tabelle"))
                    opts.SetType(opts.TableName + "_ctlg");
                else
                    opts.SetType(opts.TableName);

                this.Tables.Add(opts);
                cnt++;
            }
        }
    }
}
