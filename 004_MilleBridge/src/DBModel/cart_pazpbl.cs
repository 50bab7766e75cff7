/*
 * Holds one CART_PAZPBL record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_PAZPBL
	///</summary>
	public class  cart_pazpbl
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pb_code{get; set;}
		public string pb_status{get; set;}
		public string nome_pbl{get; set;}
		public string pb_lnk{get; set;}
		public string cp_code{get; set;}
		public string cp_cod2{get; set;}
		/// <summary>
		/// data_registr is non-nullable and reads DateTime.MinValue when unset.
		/// </summary>
		public System.DateTime data_registr{get; set;}
		/// <summary>
		/// data_close alone among the date members can hold null, and reading .Value on it without
		/// a HasValue check throws InvalidOperationException.
		/// </summary>
		public System.DateTime? data_close{get; set;}
		public string modalita{get; set;}
		public string profondita{get; set;}
		public string cod_ese{get; set;}
		public string certezza{get; set;}
		public string pubblicabile{get; set;}
	}
}
