/*
 * Holds one DELSTORY record as plain auto-properties. ds_id and riga_id are separate string
 * identifiers, and data_upd and time_last default to DateTime.MinValue.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
namespace MilleBridge.DBModel
	{
	///<summary>
	///DELSTORY
	///</summary>
	public class  delstory
	{
		public string ds_id{get; set;}
		public string riga_id{get; set;}
		public string tabella{get; set;}
		public string codice{get; set;}
		public System.DateTime data_upd{get; set;}
		public System.DateTime time_last{get; set;}
		public string userid{get; set;}
		public string accorpato_su{get; set;}
	}
}
