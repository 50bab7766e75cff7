using System.Collections.Generic;

namespace MilleBridge.DBModel
{
    /// <summary>
    /// eredita da lnk_acc, sfruttata solo nella parte di Upd 
    /// </summary>
    public class lnk_acc_ctlg : lnk_acc, ICatalogue
    {
        /// <summary>
        /// Campi Custom da passare in fase di UPD
        /// </summary>
        private string _custom_cloumns = "";
        /// <summary>
        /// Same delete marker column as the other catalogue tables.
        /// </summary>
        private string _delete_marker_cloumn = "data_upd";

        /// <summary>
        /// Null rather than empty; callers must check for null before reading the rules.
        /// </summary>
        public Dictionary<string, string> PreserveCustomCondition { get { return null; } }
        public string custom_cloumns => _custom_cloumns;

        public string delete_marker_cloumn => _delete_marker_cloumn;
    }
}
