/*
 * Holds one CART_PRESS record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_PRESS
	///</summary>
	public class  cart_press
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pb_code{get; set;}
		/// <summary>
		/// p_min, p_max and p_terap are strings while frequenza is a nullable int, so only
		/// frequenza can be compared numerically without parsing, and it may be null.
		/// </summary>
		public string p_min{get; set;}
		public string p_max{get; set;}
		public string p_terap{get; set;}
		public int? frequenza{get; set;}
		public string ritmo{get; set;}
		public string evidenza{get; set;}
	}
}
