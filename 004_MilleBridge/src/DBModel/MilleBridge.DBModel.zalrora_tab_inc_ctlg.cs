using System.Collections.Generic;

namespace MilleBridge.DBModel
{
	/// <summary>
	/// Catalogue row for tab_inc. Both names start non-null, so readers need no null check.
	/// </summary>
	public class tab_inc_ctlg : tab_inc, ICatalogue
	{
		public string custom_cloumns
		{
			get { return _custom_cloumns; }
			set	{ _custom_cloumns = value; }
		}
		
		/// <summary>
		/// tab_inc has no custom columns to preserve, so no update condition is given.
		/// </summary>
		public Dictionary<string, string> PreserveCustomCondition { get { return null; } }
		
		public string delete_marker_cloumn
		{
			get { return _delete_marker_cloumn; }
			set	{ _delete_marker_cloumn = value; }
		}
		
		/// <summary>
		/// Empty means the row names no custom columns.
		/// </summary>
		string _custom_cloumns = "";
		/// <summary>
		/// By default, rows whose data_upd column is set are treated as deleted.
		/// </summary>
		string _delete_marker_cloumn = "data_upd";
	}
}
