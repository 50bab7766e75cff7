/*
 * Holds one CART_VISITE record: the shared codice, date, rowid, ora and userid members plus one
 * string, tipo, and no other data.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_VISITE
	///</summary>
	public class  cart_visite
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string tipo{get; set;}
	}
}
