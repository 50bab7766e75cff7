/*
 * Holds one CART_VIRTUAL record as plain auto-properties. virtual_id, virtual_sub_id and item_id
 * are three separate string keys, and valore is a single string, so any typed value must be
 * converted to and from text by the caller.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_VIRTUAL
	///</summary>
	public class  cart_virtual
	{
		public string codice{get; set;}
		public System.DateTime data_open{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string rowid{get; set;}
		public string ora{get; set;}
		public string userid{get; set;}
		public string virtual_id{get; set;}
		public string virtual_sub_id{get; set;}
		public string item_id{get; set;}
		public string valore{get; set;}
	}
}
