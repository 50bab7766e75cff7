/*
 * Holds one CART_INCENT record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_INCENT
	///</summary>
	public class  cart_incent
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string tipo{get; set;}
		public string descriz{get; set;}
		public string diagnosi{get; set;}
		public string incent_code{get; set;}
		/// <summary>
		/// euro is a non-nullable decimal, so it defaults to 0 and cannot express a missing amount;
		/// decimal keeps base-10 values exact, unlike double.
		/// </summary>
		public decimal euro{get; set;}
		public string id_concessione{get; set;}
	}
}
