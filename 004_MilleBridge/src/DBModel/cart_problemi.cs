/*
 * Holds one CART_PROBLEMI record as plain auto-properties. Every member besides data_open,
 * data_upd and time_last is a string, and pb_code, cp_code and cp_cod2 share their names with
 * members of cart_pazpbl and cprobl in this namespace.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_PROBLEMI
	///</summary>
	public class  cart_problemi
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string pb_code{get; set;}
		public string pr_descr{get; set;}
		public string cp_code{get; set;}
		public string cp_cod2{get; set;}
		public string certezza{get; set;}
		public string addenda{get; set;}
		public string modo_append{get; set;}
		public string tipo_code{get; set;}
	}
}
