/*
 * Holds one CART_SCADENZE record as plain auto-properties. data_scad is its only nullable date,
 * and flag, record_attivo and evidenza are strings, so their allowed values are not checked here.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_SCADENZE
	///</summary>
	public class  cart_scadenze
	{
		public string codice{get; set;}
		public string rowid{get; set;}
		public string tabella{get; set;}
		public System.DateTime data_open{get; set;}
		public string ora{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string userid{get; set;}
		public System.DateTime? data_scad{get; set;}
		public string descr{get; set;}
		public string flag{get; set;}
		public string record_attivo{get; set;}
		public string evidenza{get; set;}
	}
}
