using System.Collections.Generic;

namespace MilleBridge.DBModel
{
    /// <summary>
    /// Catalogue wrapper for gru_acc with no custom columns and no preserve rules.
    /// </summary>
    public class gru_acc_ctlg : gru_acc, ICatalogue
    {
        /// <summary>
        /// Campi Custom da passare in fase di UPD
        /// </summary>
        private string _custom_cloumns = "";
        private string _delete_marker_cloumn = "data_upd";

        /// <summary>
        /// Null rather than empty; callers must check for null before reading the rules.
        /// </summary>
        public Dictionary<string, string> PreserveCustomCondition { get {  return null; } }
        public string custom_cloumns => _custom_cloumns;

        public string delete_marker_cloumn => _delete_marker_cloumn;
    }
}
