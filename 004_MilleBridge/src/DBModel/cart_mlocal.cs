/*
 * Holds one CART_MLOCAL record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_MLOCAL
	///</summary>
	public class  cart_mlocal
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string padrone{get; set;}
		public string imp_code{get; set;}
		public string ext_code{get; set;}
		public string ext_code2{get; set;}
		public string ref_rowid{get; set;}
		public string descr{get; set;}
		public string tipo{get; set;}
		/// <summary>
		/// ext_data is nullable, unlike data_open and data_upd, so it can be null; the string
		/// ext_ora is independent of it, and nothing here keeps the two consistent.
		/// </summary>
		public System.DateTime? ext_data{get; set;}
		public string ext_ora{get; set;}
	}
}
