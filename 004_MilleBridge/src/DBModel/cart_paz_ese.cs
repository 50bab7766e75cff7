/*
 * Holds one CART_PAZ_ESE record as plain auto-properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_PAZ_ESE
	///</summary>
	public class  cart_paz_ese
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string motese{get; set;}
		public string numese{get; set;}
		public string sigla_si{get; set;}
		/// <summary>
		/// dese and dscdese are nullable DateTime, unlike data_open, data_upd and time_last, so
		/// either may be null and callers must check HasValue before using them.
		/// </summary>
		public System.DateTime? dese{get; set;}
		public System.DateTime? dscdese{get; set;}
		public string pb_code{get; set;}
		public string cod_ese{get; set;}
		public string cp_code{get; set;}
	}
}
