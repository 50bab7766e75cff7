/*
 * Holds one CART_INTOLL record as plain auto-properties. Every member except the three DateTime
 * ones is a string, including in_attivo and non_rilevante, so their accepted values are not
 * constrained here.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_INTOLL
	///</summary>
	public class  cart_intoll
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string in_codifa{get; set;}
		public string in_codes{get; set;}
		public string in_attivo{get; set;}
		public string in_nota{get; set;}
		public string co_atc{get; set;}
		public string non_rilevante{get; set;}
	}
}
