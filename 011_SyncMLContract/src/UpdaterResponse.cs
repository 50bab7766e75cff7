namespace SyncMLContract
{
    /// <summary>
    /// Answer of the update server to VerifyVersion.do and Get.do for the system tables: whether
    /// an update exists, its version and, for Get.do, the table's payload with the options to
    /// install it.
    /// </summary>
    public class UpdaterResponse
    {
        /// <summary>
        /// Suffix of the DBModel row class of a system table: the "_upd" classes carry the
        /// operation (insert, update, delete) of each row.
        /// </summary>
        protected const string UPDATE_TYPE_SUFFIX = "_upd";

        public bool IsUpgradeable { get; set; }
        public string Version { get; set; }
        public string TableName { get; set; }
        public string Base64Data { get; set; }
        public bool MustTruncate { get; set; }
        public string WhereCondition { get; set; }

        /// <summary>
        /// The install options for the payload received; the row type is the table's "_upd"
        /// class (a payload in the "sql: " form needs none).
        /// </summary>
        public virtual OptionSync GenerateSyncOption()
        {
            OptionSync opts = new OptionSync();
            opts.TableName = this.TableName;
            opts.Base64Data = this.Base64Data;
            opts.MustTruncate = this.MustTruncate;
            opts.WhereCondition = this.WhereCondition;
            opts.IsLocal = false;
            opts.SetType(this.TableName + UPDATE_TYPE_SUFFIX);
            return opts;
        }
    }
}
