/*
 * Holds one CART_ORIGINE_ACCERT record. It has no data_open or ora, and data_ricezione is a
 * non-nullable DateTime that reads DateTime.MinValue when unset.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_ORIGINE_ACCERT
	///</summary>
	public class  cart_origine_accert
	{
		public string codice{get; set;}
		public string rowid{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string userid{get; set;}
		public System.DateTime data_ricezione{get; set;}
		public string flag_modifica{get; set;}
	}
}
