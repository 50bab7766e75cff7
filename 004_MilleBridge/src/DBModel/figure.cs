/*
 * Holds one FIGURE record. Here data_upd is nullable while time_last is not, so only data_upd can
 * be null.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///FIGURE
	///</summary>
	public class  figure
	{
		public string ut_code{get; set;}
		public string fi_medi{get; set;}
		public string fi_funz{get; set;}
		public System.DateTime? data_upd{get; set;}
		public System.DateTime time_last{get; set;}
	}
}
