/*
 * Holds one CART_REGISTRI record. data_scadenza is its only nullable date, and rec_attivo is a
 * string rather than a bool, so its accepted values are not enforced here.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_REGISTRI
	///</summary>
	public class  cart_registri
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string nota{get; set;}
		public System.DateTime? data_scadenza{get; set;}
		public string rec_attivo{get; set;}
	}
}
